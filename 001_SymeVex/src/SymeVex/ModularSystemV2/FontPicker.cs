/*
 * Builds the font selection control: a searchable dropdown bound to fontName, a warning area for
 * collab fonts, and a refresh button. Options, display names, collab state and a catalog version
 * number all come from AppTextRenderFontLibrary. The control learns of catalog changes by
 * comparing that version number every VersionPollMs. When the selected font changes or the catalog
 * version moves, RefreshPrompt updates what the warning area shows.
 */
using SymeVex.Localization;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Font 選択（ドロップダウンとコラボ書体の無効案内）。
    /// </summary>
    internal sealed class FontPicker : VisualElement
    {
        private const long VersionPollMs = 250L;

        private static readonly Color WarningColor = new Color(1f, 0.3f, 0.3f);

        private readonly ReactiveProperty<string> fontName;
        private readonly VisualElement collabPrompt;
        private readonly Label disabledLabel;
        private int seenCatalogVersion;

        public SearchableDropdown Dropdown { get; }

        /// <summary>
        /// Read-only views of the current prompt state; DisabledNotice is null whenever the warning
        /// label is hidden.
        /// </summary>
        public bool CollabPromptVisible
            => collabPrompt.style.display == DisplayStyle.Flex;

        public string DisabledNotice
            => disabledLabel.style.display == DisplayStyle.Flex
                ? disabledLabel.text
                : null;

        public FontPicker(ReactiveProperty<string> fontName, MonoBehaviour owner)
        {
            this.fontName = fontName;

            style.flexDirection = FlexDirection.Column;
            AddToClassList("non-draggable-node-ui");

            Dropdown = ModuleUIHelper.CreateSearchableDropdown(
                "Font",
                fontName,
                () => AppTextRenderFontLibrary.Options(fontName.Value),
                owner,
                "font");
            Add(Dropdown);

            collabPrompt = new VisualElement();
            collabPrompt.style.flexDirection = FlexDirection.Column;
            collabPrompt.style.marginTop = 2;

            disabledLabel = new Label();
            disabledLabel.style.color = WarningColor;
            disabledLabel.style.whiteSpace = WhiteSpace.Normal;
            disabledLabel.style.marginBottom = 2;
            collabPrompt.Add(disabledLabel);
            collabPrompt.Add(ModuleUIHelper.CreateButton(
                Loc.T("Enable collab fonts"),
                () => SymeVex.UIToolkit.GlobalSettingViewUIToolkit.RequestOpen("fonts")));
            Add(collabPrompt);

            Add(ModuleUIHelper.CreateButton(
                "Refresh Fonts",
                AppTextRenderFontLibrary.Refresh));

            // A UniRx ReactiveProperty emits its current value on subscribe, so the prompt is set
            // once right away and again on each later change.
            fontName.Subscribe(_ => RefreshPrompt()).AddTo(owner);
            seenCatalogVersion = AppTextRenderFontLibrary.CatalogVersion;
            schedule.Execute(PollCatalogVersion).Every(VersionPollMs);
        }

        // 外部からのカタログ更新を拾う
        private void PollCatalogVersion()
        {
            if (seenCatalogVersion == AppTextRenderFontLibrary.CatalogVersion) return;

            seenCatalogVersion = AppTextRenderFontLibrary.CatalogVersion;
            Dropdown.Refresh();
            RefreshPrompt();
        }

        private void RefreshPrompt()
        {
            // Two separate conditions apply here. The red label appears only when the selected
            // font is a disabled collab font. The prompt container, which holds the enable button,
            // appears whenever any collab font is disabled, so the button can show with an empty
            // label hidden.
            bool disabled = AppTextRenderFontLibrary.IsDisabledCollab(fontName.Value);

            disabledLabel.text = disabled
                ? Loc.T(
                    "This project uses the collab font \"{0}\". Enable collab fonts to display it.",
                    AppTextRenderFontLibrary.DisplayName(fontName.Value))
                : string.Empty;
            disabledLabel.style.display = disabled ? DisplayStyle.Flex : DisplayStyle.None;

            bool anyDisabled = AppTextRenderFontLibrary.AnyCollabDisabled();
            collabPrompt.style.display = anyDisabled ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
