/*
 * Builds and runs the global settings panel from a UI Toolkit layout. Init clones the layout under
 * a full-screen container. It binds the project-level fields (output size, UI scale, OSC) to UniRx
 * reactive properties. It then adds code-built sections to category containers named "cat-<id>". A
 * left-hand nav shows one category at a time, and a scope note says whether that category is saved
 * in the project file or on this machine. Most machine-level controls write into
 * SystemSettings.Values and save on every change; the output size goes through GetSettingsData and
 * SetSettingsData. Other code opens the panel on a category through the static RequestOpen, which
 * only reaches instances that have run Init; OnDestroy removes that subscription.
 */
using System;
using System.Collections.Generic;
using UniRx;
using SymeVex.ModularSystemV2;
using static SymeVex.ModularSystemV2.BundledFontDatabase;
using SymeVex.Layer;
using SymeVex.Localization;
using SymeVex.Serialize;
using SymeVex.SemanticSearch;
using SymeVex.Utility;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// MonoBehaviour that owns the settings overlay. Init must run before Show, Hide,
    /// GetSettingsData or OnApply are used, because overlay and every ReactiveProperty below are
    /// only assigned there and are dereferenced without null checks.
    /// </summary>
    public class GlobalSettingViewUIToolkit : MonoBehaviour
    {
        /// <summary>
        /// Its rootVisualElement is the parent of the cloned layout and the scope of every Q lookup
        /// in Init and the Build methods.
        /// </summary>
        [SerializeField] private UIDocument uiDocument;
        /// <summary>
        /// Layout asset cloned once in Init. Init uses the elements it queries ("overlay",
        /// "ui-scale-dropdown", "width-field" and the OSC fields) without null checks. Only the
        /// nav, the scope note and the cat-&lt;id&gt; containers may be missing.
        /// </summary>
        [SerializeField] private VisualTreeAsset globalSetting;

        // Categories addressable from outside via RequestOpen("fonts") etc.
        public const string FontsCategory = "fonts";
        /// <summary>
        /// Both constants are also ids in the nav list of BuildCategoryNav, so RequestOpen with
        /// either one shows the matching cat-&lt;id&gt; container.
        /// </summary>
        public const string McpCategory = "mcp";

        /// <summary>
        /// Full-screen backdrop from the cloned layout. Show and Hide only change its display
        /// style, and a click whose target is the backdrop itself closes the panel.
        /// </summary>
        private VisualElement overlay;
        /// <summary>
        /// Parent of the address text field. The whole row is hidden, so the label and the field
        /// disappear together when the output mode is not Custom.
        /// </summary>
        private VisualElement outputAddressRow;
        /// <summary>
        /// Null when the layout has no "settings-scope-note" element; SelectCategory checks for
        /// that before writing to it.
        /// </summary>
        private Label scopeNoteLabel;

        /// <summary>
        /// Reactive mirrors of the layout's fields, created in Init and null until then. width and
        /// height are the two values that GetSettingsData reads and SetSettingsData writes.
        /// </summary>
        public ReactiveProperty<int> width;
        public ReactiveProperty<int> height;
        public ReactiveProperty<int> inputPort;
        public ReactiveProperty<int> outputPort;
        public ReactiveProperty<bool> oscInputEnabled;
        public ReactiveProperty<bool> oscOutputEnabled;
        public ReactiveProperty<OutputMode> outputMode;
        public ReactiveProperty<string> outputAddress;
        /// <summary>
        /// Selected index of the UI scale dropdown, read by OnApply as an index into ScalePresets.
        /// InitUIScaleDropdown assigns a new property here, and anything subscribed to the previous
        /// object keeps that object.
        /// </summary>
        public ReactiveProperty<int> uiScaleIndex;
        /// <summary>
        /// Emits on each click of the layout's apply button. Init subscribes OnApply to it, and
        /// because the field is public other components can subscribe as well.
        /// </summary>
        public Subject<Unit> applyClicked;

        /// <summary>
        /// Created by BuildStartupSection. This stays null when cat-general is missing, which is
        /// why Show and RefreshStartupSection check before using it.
        /// </summary>
        private DropdownField startupModeDropdown;
        private Button startupPickButton;
        private Label startupPathLabel;
        /// <summary>
        /// Created by BuildLanguageSection. It is only read inside its own change callback, so it
        /// needs no null check elsewhere.
        /// </summary>
        private DropdownField languageDropdown;
        /// <summary>
        /// Set only by BuildMediaBrowserSection. RefreshSemanticStats does nothing while this is
        /// null.
        /// </summary>
        private Label semanticStatsLabel;

        /// <summary>
        /// Static, so RequestOpen can reach every instance that has run Init without holding a
        /// reference. Each instance adds OpenCategory once in Init and removes it in OnDestroy.
        /// </summary>
        private static event Action<string> OpenRequested;

        // Opens the settings view on the given category.
        public static void RequestOpen(string category)
        {
            // With no subscriber the event is null. The request is logged as a warning and
            // dropped; it is not queued for a later Init.
            if (OpenRequested == null)
            {
                Debug.LogWarning($"[GlobalSetting] 設定画面が未初期化のため開けない: category={category}");
                return;
            }
            // Every subscribed instance shows itself and selects the category. An unknown id hides
            // every category container, highlights no nav item and shows the machine-scope note.
            OpenRequested(category);
        }

        // Order in the dropdown AND its index = LanguagePreference value:
        // index 0 = "system", 1 = "en", 2 = "ja". Both sides reference this so
        // the mapping can't drift out of sync.
        private static string IndexToLanguageValue(int i) => i switch
        {
            1 => "en",
            2 => "ja",
            _ => "system",
        };

        /// <summary>
        /// Any other preference, including null, falls to the default arm and returns 0, so the
        /// dropdown shows System instead of an invalid index.
        /// </summary>
        private static int LanguageValueToIndex(string value) => value switch
        {
            "en" => 1,
            "ja" => 2,
            _ => 0,
        };

        /// <summary>
        /// Localized label for each mode. These same strings are the dropdown choices, and Show
        /// depends on that when it selects a mode by setting its label as the dropdown value. Any
        /// undefined enum value gets the LastOpened label.
        /// </summary>
        private static string StartupModeLabel(StartupMode mode) => mode switch
        {
            StartupMode.LastOpened => Loc.T("Last opened project"),
            StartupMode.Template => Loc.T("Template"),
            StartupMode.Empty => Loc.T("Empty project"),
            StartupMode.SpecificFile => Loc.T("Specific file"),
            StartupMode.AutosaveLatest => Loc.T("Latest autosave"),
            _ => Loc.T("Last opened project"),
        };

        // Order of the startup-mode DropdownField choices; the dropdown's `index`
        // maps directly onto this and `StartupConfig.Mode`.
        private static readonly StartupMode[] StartupModeOrder = new StartupMode[]
        {
            StartupMode.LastOpened,
            StartupMode.Template,
            StartupMode.Empty,
            StartupMode.SpecificFile,
            StartupMode.AutosaveLatest,
        };

        /// <summary>
        /// Produces the choices in StartupModeOrder order, so choice i is the label of
        /// StartupModeOrder[i]. The labels are localized when this list is built, which happens
        /// once, in BuildStartupSection.
        /// </summary>
        private static List<string> BuildStartupModeChoices()
        {
            var choices = new List<string>(StartupModeOrder.Length);
            foreach (var m in StartupModeOrder)
            {
                choices.Add(StartupModeLabel(m));
            }
            return choices;
        }

        /// <summary>
        /// Snapshot of the project-level values. Only width and height are copied; every other
        /// field of the new SettingsData keeps its initializer or default value.
        /// </summary>
        public SettingsData GetSettingsData()
        {
            return new SettingsData {
                width = width.Value, height = height.Value
            };
        }

        /// <summary>
        /// A null argument is ignored. A width or height of zero or less leaves the current field
        /// value. For example, {width = 1920, height = 0} changes only width to 1920 and keeps the
        /// previous height.
        /// </summary>
        public void SetSettingsData(SettingsData data)
        {
            if (data == null) return;

            if (data.width > 0) width.Value = data.width;
            if (data.height > 0) height.Value = data.height;
        }

        /// <summary>
        /// Each call clones another copy of the layout and adds another OpenCategory subscription
        /// to the static event, so this runs once per instance.
        /// </summary>
        public void Init()
        {
            var root = uiDocument.rootVisualElement;

            // The container is stretched over the whole root with PickingMode.Ignore, so the
            // container itself never receives pointer events. Clicks reach the cloned elements
            // inside it or pass through to whatever lies beneath.
            var container = new VisualElement();
            container.name = "global-setting-container";
            container.style.position = Position.Absolute;
            container.style.left = container.style.right = 0;
            container.style.top = container.style.bottom = 0;
            container.pickingMode = PickingMode.Ignore;
            root.Add(container);

            // The clone must happen before any Q lookup, because every element queried below comes
            // from this tree.
            globalSetting.CloneTree(container);

            // Searched from the document root, so the first element named "overlay" anywhere in
            // the document is used.
            overlay = root.Q<VisualElement>("overlay");

            // UI Scale ドロップダウン
            var scaleDropdown = root.Q<DropdownField>("ui-scale-dropdown");
            // These six labels must stay in the same order as ScalePresets, because OnApply reads
            // ScalePresets by this dropdown's index. Index 1 is "100%", and ScalePresets[1] is 1f.
            scaleDropdown.choices = new List<string> { "75%", "100%", "125%", "150%", "175%", "200%" };
            scaleDropdown.index = 1; // 100%
            uiScaleIndex = scaleDropdown.ToIndexReactiveProperty();

            // The layout's integer fields become the width and height that GetSettingsData reports
            // and SetSettingsData updates.
            width = root.Q<IntegerField>("width-field").ToReactiveProperty();
            height = root.Q<IntegerField>("height-field").ToReactiveProperty();

            // OSC input
            oscInputEnabled = root.Q<Toggle>("osc-input-toggle").ToReactiveProperty();
            inputPort = root.Q<IntegerField>("input-port-field").ToReactiveProperty();

            // OSC output
            oscOutputEnabled = root.Q<Toggle>("osc-output-toggle").ToReactiveProperty();
            // The dropdown is bound as an OutputMode. Its value drives the address row's
            // visibility through the subscription below.
            outputMode = root.Q<DropdownField>("output-mode-dropdown").ToEnumReactiveProperty<OutputMode>();

            var addressField = root.Q<TextField>("output-address-field");
            outputAddressRow = addressField.parent;   // the FlexRow containing the field
            outputAddress = addressField.ToReactiveProperty();
            outputPort = root.Q<IntegerField>("output-port-field").ToReactiveProperty();

            // Created before the Subscribe calls below, since both outputMode and applyClicked
            // must already be assigned when those calls run.
            applyClicked = root.Q<Button>("apply-button").ToSubject();

            // Custom モードのときだけアドレス欄を表示。
            outputMode.Subscribe(mode =>
            {
                // Any mode other than Custom hides the whole address row. AddTo(this) ties the
                // subscription to this component, so it is disposed when the component is
                // destroyed.
                outputAddressRow.style.display = mode == OutputMode.Custom
                    ? DisplayStyle.Flex
                    : DisplayStyle.None;
            }).AddTo(this);

            // オーバーレイの黒部分をクリックしたら閉じる（パネル内クリックは届かない）
            overlay.RegisterCallback<ClickEvent>(evt =>
            {
                // Comparing the target, not currentTarget, is what keeps clicks inside the panel
                // from closing it. Those clicks can bubble up to overlay, but their target is a
                // child element.
                if (evt.target == overlay) Hide();
            });

            // Tied to this component's lifetime like the outputMode subscription. OnApply logs the
            // current values and then hides the panel.
            applyClicked.Subscribe(_ => OnApply()).AddTo(this);

            // Call order decides section order inside a category. In cat-general, Language is
            // inserted ahead of the layout's own content, and then Startup, Rendering and Display
            // Output are appended in that order. In cat-library, App SDK is inserted at the top
            // and Legacy Effects is appended.
            BuildCategoryNav(root);
            BuildLanguageSection(root);
            BuildStartupSection(root);
            BuildAppSdkModuleSection(root);
            BuildLegacyEffectsSection(root);
            BuildMediaBrowserSection(root);
            BuildInterfaceExtras(root);
            BuildRenderingSection(root);
            BuildDisplayOutputSection(root);

            BuildFontsSection(root);

            // BuildMcpSection calls AppMcpServer.Ensure and starts a 500 ms schedule on cat-mcp.
            // It does this here, while the panel is being built.
            BuildMcpSection(root);

            // Subscribed only after every section exists, so a request that arrives from now on
            // finds the category containers already registered.
            OpenRequested += OpenCategory;

            // Project is preselected and then the overlay is hidden. The panel therefore starts
            // closed and opens on the output size unless a category is requested.
            SelectCategory("project");
            Hide();
        }

        /// <summary>
        /// Maps each category id to its cat-&lt;id&gt; element. A value is null when the layout has
        /// no such container, and SelectCategory skips those entries.
        /// </summary>
        private readonly Dictionary<string, VisualElement> categoryContainers = new Dictionary<string, VisualElement>();
        /// <summary>
        /// Nav labels keyed by category id, used by SelectCategory to restyle the selected and
        /// unselected items.
        /// </summary>
        private readonly Dictionary<string, Label> navItems = new Dictionary<string, Label>();

        private void BuildCategoryNav(VisualElement root)
        {
            var nav = root.Q<VisualElement>("settings-nav");
            // Fetched before the nav check, so the scope note still works in a layout that has no
            // nav.
            scopeNoteLabel = root.Q<Label>("settings-scope-note");
            // The panel still works without the nav (older layouts); sections then
            // simply stay hidden, so bail rather than half-build.
            if (nav == null) return;

            // These ids must match the nav items added below and the cat-<id> names in the layout.
            // A container whose id is not listed here is never shown or hidden by SelectCategory.
            foreach (var id in new[] { "project", "general", "interface", "osc", "midi", "mediabrowser", "library", FontsCategory, McpCategory })
            {
                categoryContainers[id] = root.Q<VisualElement>($"cat-{id}");
            }

            // Project comes first; it holds the output size.
            AddNavCaption(nav, Loc.T("Project"));
            AddNavItem(nav, "project", Loc.T("Output"));

            // Captions are plain labels with no click handler and are not added to navItems, so
            // selection never restyles them.
            AddNavCaption(nav, Loc.T("System"));
            AddNavItem(nav, "general", Loc.T("General"));
            AddNavItem(nav, "interface", Loc.T("Interface"));
            AddNavItem(nav, "osc", "OSC");
            AddNavItem(nav, "midi", "MIDI");
            AddNavItem(nav, "mediabrowser", "MediaBrowser");
            AddNavItem(nav, "library", Loc.T("Node Library"));
            AddNavItem(nav, FontsCategory, Loc.T("Fonts"));
            AddNavItem(nav, McpCategory, "MCP");
        }

        /// <summary>
        /// Small grey heading that groups the nav items added after it.
        /// </summary>
        private static void AddNavCaption(VisualElement nav, string text)
        {
            var caption = new Label(text);
            caption.style.fontSize = 11;
            caption.style.color = new Color(0.5f, 0.5f, 0.5f);
            caption.style.marginTop = 12;
            caption.style.marginBottom = 4;
            caption.style.marginLeft = 16;
            nav.Add(caption);
        }

        // Categories whose settings are saved in the project file.
        private static readonly HashSet<string> ProjectCategories = new HashSet<string> { "project" };

        /// <summary>
        /// Creates a clickable nav label with a 2 px transparent left border, so the selected
        /// item's accent border appears without moving the text. The hover handlers compare against
        /// currentCategory so they never overwrite the selected item's highlight.
        /// </summary>
        private void AddNavItem(VisualElement nav, string id, string label)
        {
            var item = new Label(label);
            item.style.fontSize = 13;
            item.style.color = new Color(0.72f, 0.72f, 0.72f);
            item.style.paddingTop = 6;
            item.style.paddingBottom = 6;
            item.style.paddingLeft = 16;
            item.style.borderLeftWidth = 2;
            item.style.borderLeftColor = Color.clear;

            // The id is captured per item, so each label selects its own category.
            item.RegisterCallback<ClickEvent>(_ => SelectCategory(id));
            item.RegisterCallback<PointerEnterEvent>(_ =>
            {
                // Hover uses alpha 0.04, slightly fainter than the 0.05 background of the selected
                // item.
                if (currentCategory != id) item.style.backgroundColor = new Color(1f, 1f, 1f, 0.04f);
            });
            item.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                if (currentCategory != id) item.style.backgroundColor = Color.clear;
            });

            // Adding the same id twice would replace the dictionary entry, while both labels would
            // stay in the nav.
            navItems[id] = item;
            nav.Add(item);
        }

        /// <summary>
        /// Null until the first SelectCategory call. The hover handlers read it to leave the
        /// selected item alone.
        /// </summary>
        private string currentCategory;

        /// <summary>
        /// Shows only the container whose key equals id and restyles every nav item. All of its
        /// state lives in the two dictionaries and currentCategory, so it works the same whether
        /// the overlay is visible or hidden.
        /// </summary>
        private void SelectCategory(string id)
        {
            currentCategory = id;

            foreach (var kv in categoryContainers)
            {
                // Null entries come from categories the layout does not define.
                if (kv.Value == null) continue;
                kv.Value.style.display = kv.Key == id ? DisplayStyle.Flex : DisplayStyle.None;
            }

            foreach (var kv in navItems)
            {
                bool selected = kv.Key == id;
                kv.Value.style.color = selected ? Color.white : new Color(0.72f, 0.72f, 0.72f);
                kv.Value.style.backgroundColor = selected ? new Color(1f, 1f, 1f, 0.05f) : Color.clear;
                // NavAccent is a static readonly field declared near the end of the class. Static
                // initializers run before any instance method, so it is already set here.
                kv.Value.style.borderLeftColor = selected ? NavAccent : Color.clear;
            }

            // The scope line answers the thing everyone wants to know about this
            // window: is this saved with my project or just on this machine?
            if (scopeNoteLabel != null)
            {
                // Only ids in ProjectCategories get the project-file text. Every other id,
                // including an unknown one, gets the machine text.
                scopeNoteLabel.text = ProjectCategories.Contains(id)
                    ? Loc.T("Saved in the project file (.synapse)")
                    : Loc.T("Saved on this machine, not in the project file");
            }
        }

        // Language comes first among General's content.
        private void BuildLanguageSection(VisualElement root)
        {
            // Returns without building anything when cat-general is missing, which leaves
            // languageDropdown null.
            var container = root.Q<VisualElement>("cat-general");
            if (container == null) return;

            var wrapper = new VisualElement();
            wrapper.style.marginBottom = 16;

            var header = new Label(Loc.T("Language"));
            header.style.fontSize = 18;
            header.style.unityFontStyleAndWeight = FontStyle.Bold;
            header.style.marginBottom = 4;
            header.style.color = new Color(0.86f, 0.86f, 0.86f);
            wrapper.Add(header);

            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;

            languageDropdown = new DropdownField();
            // The choice order must match IndexToLanguageValue and LanguageValueToIndex: System,
            // then English, then Japanese.
            languageDropdown.choices = new List<string>
            {
                Loc.T("System"),
                "English",
                "日本語",
            };
            // The index is set before the change callback is registered, so this initial selection
            // does not write the preference back.
            languageDropdown.index = LanguageValueToIndex(Loc.LanguagePreference);
            languageDropdown.style.width = 150;
            row.Add(languageDropdown);

            wrapper.Add(row);

            var note = new Label(Loc.T("Restart to apply"));
            note.style.fontSize = 11;
            note.style.color = new Color(0.55f, 0.55f, 0.55f);
            note.style.marginTop = 4;
            note.style.whiteSpace = WhiteSpace.Normal;
            wrapper.Add(note);

            languageDropdown.RegisterValueChangedCallback(_ =>
            {
                // Reads the index rather than the event value, because the value is display text
                // and the System entry is localized. The preference is stored immediately; the
                // note shown under it asks for a restart.
                Loc.LanguagePreference = IndexToLanguageValue(languageDropdown.index);
            });

            // Insert at the top of the General section.
            container.Insert(0, wrapper);
        }

        // 起動時の設定はプロジェクトではなくこのマシンに保存する。
        private void BuildStartupSection(VisualElement root)
        {
            // The startup block is appended after the layout's own cat-general content, below the
            // Language block inserted at index 0.
            var container = root.Q<VisualElement>("cat-general");
            if (container == null) return;

            var wrapper = new VisualElement();
            wrapper.style.marginBottom = 16;

            var header = new Label("Startup");
            header.style.fontSize = 18;
            header.style.unityFontStyleAndWeight = FontStyle.Bold;
            header.style.marginBottom = 4;
            header.style.color = new Color(0.86f, 0.86f, 0.86f);
            wrapper.Add(header);

            var note = new Label(Loc.T("Project to open at startup (not saved with the project)"));
            note.style.fontSize = 11;
            note.style.color = new Color(0.55f, 0.55f, 0.55f);
            note.style.marginBottom = 8;
            note.style.whiteSpace = WhiteSpace.Normal;
            wrapper.Add(note);

            var modeRow = new VisualElement();
            modeRow.style.flexDirection = FlexDirection.Row;
            modeRow.style.alignItems = Align.Center;

            startupModeDropdown = new DropdownField();
            startupModeDropdown.choices = BuildStartupModeChoices();
            // ModeToIndex turns a stored mode that is not in StartupModeOrder into 0, which is
            // LastOpened.
            startupModeDropdown.index = ModeToIndex(StartupConfig.Mode);
            startupModeDropdown.style.width = 220;
            startupModeDropdown.style.marginRight = 8;
            modeRow.Add(startupModeDropdown);

            // The pick button is shown only in SpecificFile mode; RefreshStartupSection toggles
            // it.
            startupPickButton = new Button(PickStartupFile);
            startupPickButton.text = Loc.T("Choose file…");
            startupPickButton.style.paddingLeft = 12;
            startupPickButton.style.paddingRight = 12;
            modeRow.Add(startupPickButton);
            wrapper.Add(modeRow);

            startupPathLabel = new Label();
            startupPathLabel.style.fontSize = 11;
            startupPathLabel.style.color = new Color(0.6f, 0.6f, 0.6f);
            startupPathLabel.style.marginTop = 4;
            startupPathLabel.style.whiteSpace = WhiteSpace.Normal;
            wrapper.Add(startupPathLabel);

            startupModeDropdown.RegisterValueChangedCallback(_ =>
            {
                // IndexToMode turns an out-of-range index, such as -1 for no selection, into
                // LastOpened. The mode is stored as soon as it is chosen, and then the path line
                // is redrawn for it.
                StartupConfig.Mode = IndexToMode(startupModeDropdown.index);
                RefreshStartupSection();
            });

            // Autosave settings also live on this machine.
            var autosaveHeader = MakeSectionHeader(Loc.T("Autosave"));
            autosaveHeader.style.marginTop = 14;
            wrapper.Add(autosaveHeader);
            // sys only supplies initial values. The callbacks write through SystemSettings.Values
            // each time instead of through this local.
            var sys = SystemSettings.Values;
            // MakeIntRow clamps the interval to 30..3600 seconds. Entering 10, for example, shows
            // and stores 30.
            var intervalRow = MakeIntRow(Loc.T("Interval (seconds)"), sys.autoSaveIntervalSec, 30, 3600,
                v => { SystemSettings.Values.autoSaveIntervalSec = v; SystemSettings.Save(); });
            // The number of kept generations is clamped to 1..50.
            var generationsRow = MakeIntRow(Loc.T("Generations to keep"), sys.autoSaveMaxGenerations, 1, 50,
                v => { SystemSettings.Values.autoSaveMaxGenerations = v; SystemSettings.Save(); });
            // The toggle saves the flag and shows or hides the two rows below it. The rows are
            // built before this call so the callback can refer to them.
            wrapper.Add(MakeToggleRow(Loc.T("Autosave"), sys.autoSaveEnabled, v =>
            {
                SystemSettings.Values.autoSaveEnabled = v;
                SystemSettings.Save();
                intervalRow.style.display = v ? DisplayStyle.Flex : DisplayStyle.None;
                generationsRow.style.display = v ? DisplayStyle.Flex : DisplayStyle.None;
            }));
            wrapper.Add(intervalRow);
            wrapper.Add(generationsRow);
            // Initial visibility copies the stored flag, because MakeToggleRow sets the toggle
            // without notification and so never runs this callback at build time.
            intervalRow.style.display = sys.autoSaveEnabled ? DisplayStyle.Flex : DisplayStyle.None;
            generationsRow.style.display = sys.autoSaveEnabled ? DisplayStyle.Flex : DisplayStyle.None;
            wrapper.Add(MakeNote(Loc.T("Saves a recovery copy to this machine on a timer (never touches your .synapse). Used by the restore prompt after a crash. Applies immediately")));

            container.Add(wrapper);

            // Fills the picker button and path line for the stored mode right away.
            RefreshStartupSection();
        }

        // Toggles whether the low-level App SDK modules appear in the add-node menu.
        private void BuildAppSdkModuleSection(VisualElement root)
        {
            // Builds nothing when the layout has no cat-library container.
            var container = root.Q<VisualElement>("cat-library");
            if (container == null) return;

            var wrapper = new VisualElement();
            wrapper.style.marginBottom = 16;

            var header = new Label("App SDK Modules");
            header.style.fontSize = 18;
            header.style.unityFontStyleAndWeight = FontStyle.Bold;
            header.style.marginBottom = 4;
            header.style.color = new Color(0.86f, 0.86f, 0.86f);
            wrapper.Add(header);

            var toggleRow = new VisualElement();
            toggleRow.style.flexDirection = FlexDirection.Row;
            toggleRow.style.alignItems = Align.Center;

            var toggle = new Toggle();
            // Set without notification so the initial state is not written back into
            // AppSdkModuleVisibility.
            toggle.SetValueWithoutNotify(AppSdkModuleVisibility.ShowLowLayerModules);
            toggle.RegisterValueChangedCallback(evt =>
            {
                // The flag is assigned directly on each change; this method makes no
                // SystemSettings.Save call.
                AppSdkModuleVisibility.ShowLowLayerModules = evt.newValue;
            });
            toggleRow.Add(toggle);

            var label = new Label(Loc.T("Show App SDK modules"));
            label.style.color = new Color(0.85f, 0.85f, 0.85f);
            label.style.fontSize = 12;
            label.style.marginLeft = 6;
            toggleRow.Add(label);

            wrapper.Add(toggleRow);

            var note = new Label(Loc.T("Show App* low-level modules in the add-node menu (not saved with the project)"));
            note.style.fontSize = 11;
            note.style.color = new Color(0.55f, 0.55f, 0.55f);
            note.style.marginTop = 4;
            note.style.whiteSpace = WhiteSpace.Normal;
            wrapper.Add(note);

            // Insert at the top of the Library section.
            container.Insert(0, wrapper);
        }

        private void BuildLegacyEffectsSection(VisualElement root)
        {
            // Appended to cat-library, so it follows the App SDK block inserted at index 0 and the
            // layout's own content.
            var container = root.Q<VisualElement>("cat-library");
            if (container == null) return;

            var wrapper = new VisualElement();
            wrapper.style.marginBottom = 16;

            var header = new Label("Legacy Effects");
            header.style.fontSize = 18;
            header.style.unityFontStyleAndWeight = FontStyle.Bold;
            header.style.marginBottom = 4;
            header.style.color = new Color(0.86f, 0.86f, 0.86f);
            wrapper.Add(header);

            var toggleRow = new VisualElement();
            toggleRow.style.flexDirection = FlexDirection.Row;
            toggleRow.style.alignItems = Align.Center;

            var toggle = new Toggle();
            // Set without notification for the same reason as the App SDK toggle above.
            toggle.SetValueWithoutNotify(LegacyEffectVisibility.ShowLegacyEffects);
            toggle.RegisterValueChangedCallback(evt =>
            {
                LegacyEffectVisibility.ShowLegacyEffects = evt.newValue;
            });
            toggleRow.Add(toggle);

            var label = new Label(Loc.T("Show legacy effects"));
            label.style.color = new Color(0.85f, 0.85f, 0.85f);
            label.style.fontSize = 12;
            label.style.marginLeft = 6;
            toggleRow.Add(label);

            wrapper.Add(toggleRow);

            var note = new Label(Loc.T("Show retired effects in the add-node menu. Saved projects using them always load (not saved with the project)"));
            note.style.fontSize = 11;
            note.style.color = new Color(0.55f, 0.55f, 0.55f);
            note.style.marginTop = 4;
            note.style.whiteSpace = WhiteSpace.Normal;
            wrapper.Add(note);

            container.Add(wrapper);
        }

        private void BuildMediaBrowserSection(VisualElement root)
        {
            var container = root.Q<VisualElement>("cat-mediabrowser");
            if (container == null) return;

            // Initial values only; every callback below writes through SystemSettings.Values and
            // saves immediately.
            var sys = SystemSettings.Values;

            container.Add(MakeSectionHeader("Semantic Search"));

            container.Add(MakeToggleRow(Loc.T("Enable semantic features"), sys.semanticEnabled, v =>
            {
                SystemSettings.Values.semanticEnabled = v;
                SystemSettings.Save();
            }));

            container.Add(MakeNote(Loc.T("Natural-language search, auto tags and recommendations. Restart to apply")));

            // The index interval is clamped to 10..3600 seconds.
            container.Add(MakeIntRow(Loc.T("Index interval (sec)"), sys.semanticIndexIntervalSec, 10, 3600, v =>
            {
                SystemSettings.Values.semanticIndexIntervalSec = v;
                SystemSettings.Save();
            }));

            var statsRow = new VisualElement();
            statsRow.style.flexDirection = FlexDirection.Row;
            statsRow.style.alignItems = Align.Center;
            statsRow.style.marginTop = 4;

            semanticStatsLabel = new Label();
            semanticStatsLabel.style.fontSize = 12;
            semanticStatsLabel.style.color = new Color(0.85f, 0.85f, 0.85f);
            semanticStatsLabel.style.marginRight = 12;
            statsRow.Add(semanticStatsLabel);

            var rebuildButton = new Button(() =>
            {
                // Instance can be null. In that case nothing is cleared and the label then reads
                // "Index unavailable".
                SemanticIndexManager.Instance?.ClearIndex();
                // Refreshed right after clearing, so the label shows whatever counts the manager
                // reports at that moment.
                RefreshSemanticStats();
            });
            rebuildButton.text = Loc.T("Rebuild Index");
            rebuildButton.style.paddingLeft = 12;
            rebuildButton.style.paddingRight = 12;
            statsRow.Add(rebuildButton);

            container.Add(statsRow);

            container.Add(MakeNote(Loc.T("Clears the embedding index. It rebuilds automatically in the background")));

            // Recommendations
            var recHeader = MakeSectionHeader("Recommendations");
            recHeader.style.marginTop = 16;
            container.Add(recHeader);

            // Each recommendation toggle saves and then notifies the manager, when one exists,
            // that the recommendation flags changed.
            container.Add(MakeToggleRow("For You", sys.semanticForYouEnabled, v =>
            {
                SystemSettings.Values.semanticForYouEnabled = v;
                SystemSettings.Save();
                SemanticIndexManager.Instance?.NotifyRecommendationSettingsChanged();
            }));
            container.Add(MakeToggleRow("Discover", sys.semanticDiscoverEnabled, v =>
            {
                SystemSettings.Values.semanticDiscoverEnabled = v;
                SystemSettings.Save();
                SemanticIndexManager.Instance?.NotifyRecommendationSettingsChanged();
            }));
            container.Add(MakeToggleRow("Match Live", sys.semanticMatchLiveEnabled, v =>
            {
                SystemSettings.Values.semanticMatchLiveEnabled = v;
                SystemSettings.Save();
                SemanticIndexManager.Instance?.NotifyRecommendationSettingsChanged();
            }));
            // The Match Live interval is clamped to 1..60 seconds; it saves without notifying the
            // manager.
            container.Add(MakeIntRow(Loc.T("Match Live interval (sec)"), sys.semanticMatchLiveIntervalSec, 1, 60, v =>
            {
                SystemSettings.Values.semanticMatchLiveIntervalSec = v;
                SystemSettings.Save();
            }));
            container.Add(MakeNote(Loc.T("Match Live runs the live output through the ML model at each interval, which spikes GPU load. Keep it off during performances")));
            container.Add(MakeNote(Loc.T("Folder visibility applies to newly opened browsers; contents update immediately")));

            // Fills the stats label now; Show refreshes it again each time the panel opens.
            RefreshSemanticStats();
        }

        private void BuildInterfaceExtras(VisualElement root)
        {
            // These rows are appended after the layout's own cat-interface content.
            var container = root.Q<VisualElement>("cat-interface");
            if (container == null) return;

            var sys = SystemSettings.Values;
            container.Add(MakeToggleRow(Loc.T("Battery indicator"), sys.batteryIndicatorEnabled, v =>
            {
                SystemSettings.Values.batteryIndicatorEnabled = v;
                SystemSettings.Save();
            }));
            container.Add(MakeNote(Loc.T("Show power state next to the FPS display (laptops only)")));

            container.Add(MakeToggleRow(Loc.T("Keep layer selection after assigning"), sys.keepLayerSelectionAfterAssign, v =>
            {
                SystemSettings.Values.keepLayerSelectionAfterAssign = v;
                SystemSettings.Save();
            }));
            container.Add(MakeNote(Loc.T("Keep the selected layer armed after dropping a clip, until you pick another or clear it")));

            container.Add(MakeToggleRow(Loc.T("Node live preview"), sys.nodePreviewEnabled, v =>
            {
                SystemSettings.Values.nodePreviewEnabled = v;
                SystemSettings.Save();
                // Besides saving, this sets the shared GlobalPreviewEnabled property immediately.
                // The two toggles above only save.
                SymeVex.ModularSystemV2.FxShaderModule.GlobalPreviewEnabled.Value = v;
            }));
            container.Add(MakeNote(Loc.T("Live thumbnails on nodes. Turn off to save GPU on large projects")));
        }

        private void BuildRenderingSection(VisualElement root)
        {
            var container = root.Q<VisualElement>("cat-general");
            if (container == null) return;

            var sys = SystemSettings.Values;
            container.Add(MakeSectionHeader(Loc.T("Rendering")));

            // The toggle is the inverse of the compositor's enabled state: turning legacy
            // rendering on passes false to the compositor.
            container.Add(MakeToggleRow(Loc.T("Legacy layer rendering"), sys.legacyLayerRenderEnabled, v =>
            {
                var compositor = LayerCompositor.instance;
                if (compositor != null)
                {
                    // With a live compositor the change goes through SetCompositorEnabled; without
                    // one only the EnabledPref setting is assigned. This callback writes nothing
                    // to SystemSettings.
                    compositor.SetCompositorEnabled(!v);
                }
                else
                {
                    LayerCompositor.EnabledPref = !v;
                }
            }));
            container.Add(MakeNote(Loc.T("Use the previous camera-based layer compositor. Turn on only if layer output looks wrong. Applies immediately")));

            // Frame rate ceiling; falls back to 60 when the stored value isn't
            // on the menu. 0 = no cap.
            var fpsChoices = new List<string>(MaxFrameRateOrder.Length);
            foreach (var fps in MaxFrameRateOrder) fpsChoices.Add(MaxFrameRateLabel(fps));
            // Example: a stored 144 gives index 6. A stored 100 is not in the list, so IndexOf
            // returns -1 and the 60 entry at index 2 is used.
            int fpsIndex = Array.IndexOf(MaxFrameRateOrder, sys.maxFrameRate);
            if (fpsIndex < 0) fpsIndex = Array.IndexOf(MaxFrameRateOrder, 60);
            container.Add(MakeDropdownRow(Loc.T("Max frame rate"), fpsChoices, fpsIndex, index =>
            {
                // The index is in range, because MakeDropdownRow drops -1 and the choices were
                // built one per entry of MaxFrameRateOrder.
                SystemSettings.Values.maxFrameRate = MaxFrameRateOrder[index];
                SystemSettings.Save();
                // Called after the value is stored and saved.
                LockFrameRate.Apply();
            }));
            container.Add(MakeNote(Loc.T("Upper limit of the app's frame rate. Match it to the output display (e.g. 50 for 50Hz venues) or lower it to leave headroom. Applies immediately")));

            // Built before the dropdown so the dropdown's callback can show or hide it. It is
            // added to the container after the dropdown so it sits below it.
            var sharpnessRow = MakeSliderRow(Loc.T("Sharpness"), sys.layerUpscaleSharpness, 0f, 1f, v =>
            {
                SystemSettings.Values.layerUpscaleSharpness = v;
                SystemSettings.Save();
            });
            var upscaleChoices = new List<string>(UpscaleMethodOrder.Length);
            foreach (var m in UpscaleMethodOrder) upscaleChoices.Add(UpscaleMethodLabel(m));
            // The stored int is cast to the enum. A value not in UpscaleMethodOrder gives -1, and
            // Mathf.Max turns that into 0, which is Bilinear.
            int upscaleIndex = Array.IndexOf(UpscaleMethodOrder, (LayerUpscaleMethod)sys.layerUpscaleMethod);
            container.Add(MakeDropdownRow(Loc.T("Upscaling"), upscaleChoices, Mathf.Max(upscaleIndex, 0), index =>
            {
                var method = UpscaleMethodOrder[index];
                SystemSettings.Values.layerUpscaleMethod = (int)method;
                SystemSettings.Save();
                // The sharpness row is redrawn on each method change, because only Fsr uses it.
                SetSharpnessRowVisible(sharpnessRow, method);
            }));
            container.Add(sharpnessRow);
            // Initial visibility comes from the stored method, with the same fallback to Bilinear
            // as the dropdown index.
            SetSharpnessRowVisible(sharpnessRow, UpscaleMethodOrder[Mathf.Max(upscaleIndex, 0)]);
            container.Add(MakeNote(Loc.T("How layers are enlarged when the content is smaller than the canvas. Lanczos is sharp and natural, FSR is crisper on CG and line art. Applies immediately")));
        }

        private static string MaxFrameRateLabel(int fps)
        {
            // 0, or any negative value, reads as Unlimited. 60 is marked as the default, which
            // matches the fallback index used in BuildRenderingSection.
            if (fps <= 0) return Loc.T("Unlimited");
            if (fps == 60) return $"{fps} fps ({Loc.T("default")})";
            return $"{fps} fps";
        }

        private static void SetSharpnessRowVisible(VisualElement row, LayerUpscaleMethod method)
        {
            row.style.display = method == LayerUpscaleMethod.Fsr ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Bilinear and any value outside the three listed methods share the default label.
        /// </summary>
        private static string UpscaleMethodLabel(LayerUpscaleMethod method) => method switch
        {
            LayerUpscaleMethod.Lanczos => Loc.T("Lanczos"),
            LayerUpscaleMethod.Fsr => Loc.T("FSR 1"),
            _ => Loc.T("Bilinear (default)"),
        };

        private void BuildDisplayOutputSection(VisualElement root)
        {
            // Appended last to cat-general, after the Rendering block.
            var container = root.Q<VisualElement>("cat-general");
            if (container == null) return;

            var sys = SystemSettings.Values;
            container.Add(MakeSectionHeader(Loc.T("Display Output")));

            container.Add(MakeToggleRow(Loc.T("Restore fullscreen output on startup"), sys.displayOutAutoRestoreEnabled, v =>
            {
                SystemSettings.Values.displayOutAutoRestoreEnabled = v;
                SystemSettings.Save();
            }));
            container.Add(MakeNote(Loc.T("Reopen the last fullscreen output at launch if that display is connected. For permanent installations")));
        }

        /// <summary>
        /// Called when the media browser section is built, after Rebuild Index, and on each Show.
        /// With a manager that reports 120 of 300 clips, the English label reads "Indexed clips:
        /// 120 / 300".
        /// </summary>
        private void RefreshSemanticStats()
        {
            if (semanticStatsLabel == null) return;

            var manager = SemanticIndexManager.Instance;
            if (manager == null)
            {
                semanticStatsLabel.text = Loc.T("Index unavailable");
                return;
            }
            semanticStatsLabel.text = $"{Loc.T("Indexed clips")}: {manager.IndexedCount} / {manager.TotalCount}";
        }

        private void BuildMcpSection(VisualElement root)
        {
            var container = root.Q<VisualElement>("cat-mcp");
            if (container == null) return;

            // Ensure runs while the panel is being built, before it is ever shown. Every callback
            // below captures this server instance.
            var server = SynapseApps.DevTools.AppMcpServer.Ensure();
            var sys = SystemSettings.Values;

            container.Add(MakeSectionHeader(Loc.T("MCP Server")));
            container.Add(MakeNote(Loc.T("Lets an AI assistant (Claude Code etc.) read and edit this project through a local port. Requests from web pages are always refused")));

            // Enabled is the live switch; "Enable on launch" is a separate setting.
            Toggle enabledToggle = null;
            // The switch starts from the server's running state, not from a stored setting.
            var enabledRow = MakeToggleRow(Loc.T("Enabled"), server.IsRunning, v =>
            {
                if (v)
                {
                    // If the server fails to start, snap the switch back.
                    if (!server.EnableAndStart())
                    {
                        enabledToggle?.SetValueWithoutNotify(false);
                    }
                }
                else
                {
                    server.StopAndDisable();
                }
            });
            // Declared before the row so the callback can reset it, and assigned here right after
            // the row exists. It works because the callback only runs on user changes, which come
            // after this line.
            enabledToggle = enabledRow.Q<Toggle>();
            container.Add(enabledRow);

            // This is only stored for the next launch; it does not start or stop the server now.
            container.Add(MakeToggleRow(Loc.T("Enable on launch"), sys.mcpStartOnLaunch, v =>
            {
                SystemSettings.Values.mcpStartOnLaunch = v;
                SystemSettings.Save();
            }));
            container.Add(MakeNote(Loc.T("Off: you turn it on each time you use it. On: it starts with the app")));

            var portRow = new VisualElement();
            portRow.style.flexDirection = FlexDirection.Row;
            portRow.style.alignItems = Align.Center;
            portRow.style.marginBottom = 6;

            var portLabel = new Label(Loc.T("Port"));
            portLabel.style.color = new Color(0.85f, 0.85f, 0.85f);
            portLabel.style.fontSize = 12;
            portLabel.style.width = 180;
            portRow.Add(portLabel);

            // Delayed so the port isn't changed on every keystroke; disabled
            // while running.
            var portField = new IntegerField();
            portField.isDelayed = true;
            portField.SetValueWithoutNotify(server.Port);
            portField.style.width = 60;
            portField.RegisterValueChangedCallback(evt =>
            {
                // Out-of-range ports are clamped to 1024..65535. The field is then rewritten,
                // without notification, with whatever Port holds after the assignment. Typing 80,
                // for example, leads to 1024.
                server.Port = Mathf.Clamp(evt.newValue, 1024, 65535);
                portField.SetValueWithoutNotify(server.Port);
            });
            portRow.Add(portField);
            container.Add(portRow);

            var statusLabel = new Label();
            statusLabel.style.fontSize = 12;
            statusLabel.style.marginTop = 4;
            container.Add(statusLabel);

            var lastRequestLabel = new Label();
            lastRequestLabel.style.fontSize = 12;
            lastRequestLabel.style.color = new Color(0.55f, 0.55f, 0.55f);
            lastRequestLabel.style.marginBottom = 6;
            container.Add(lastRequestLabel);

            var permHeader = MakeSectionHeader(Loc.T("Permission"));
            permHeader.style.marginTop = 16;
            container.Add(permHeader);

            var accessChoices = new List<string>();
            // Choices follow the enum's declaration order. The initial index is the int value of
            // CurrentAccess, and the chosen index is stored as mcpAccessLevel, so both use the
            // enum's numeric values as dropdown positions.
            foreach (SynapseApps.DevTools.AppMcpServer.AccessLevel level in Enum.GetValues(typeof(SynapseApps.DevTools.AppMcpServer.AccessLevel)))
            {
                accessChoices.Add(Loc.T(SynapseApps.DevTools.AppMcpServer.AccessLabel(level)));
            }
            container.Add(MakeDropdownRow(Loc.T("Allow"), accessChoices, (int)SynapseApps.DevTools.AppMcpServer.CurrentAccess, v =>
            {
                SystemSettings.Values.mcpAccessLevel = v;
                SystemSettings.Save();
            }));
            container.Add(MakeNote(Loc.T("Read only: look at the graph, the node catalog and the console")));
            container.Add(MakeNote(Loc.T("Edit graph: also create, delete, connect nodes and set values")));
            container.Add(MakeNote(Loc.T("Write files: also save and update Custom Nodes")));
            container.Add(MakeNote(Loc.T("Takes effect immediately. Reconnect the assistant to refresh its tool list")));

            var connectHeader = MakeSectionHeader(Loc.T("Connect"));
            connectHeader.style.marginTop = 16;
            container.Add(connectHeader);

            var buttonRow = new VisualElement();
            buttonRow.style.flexDirection = FlexDirection.Row;
            buttonRow.style.alignItems = Align.Center;

            // Hidden rather than removed, so showing it does not shift the buttons in the row.
            var copiedLabel = new Label(Loc.T("Copied"));
            copiedLabel.style.fontSize = 12;
            copiedLabel.style.marginLeft = 8;
            copiedLabel.style.visibility = Visibility.Hidden;

            // Puts the text on the system clipboard, shows the Copied label and schedules it to
            // hide 1500 ms later.
            void Copy(string text)
            {
                GUIUtility.systemCopyBuffer = text;
                copiedLabel.style.visibility = Visibility.Visible;
                copiedLabel.schedule.Execute(() => copiedLabel.style.visibility = Visibility.Hidden).ExecuteLater(1500);
            }

            // The JSON is read when the button is clicked, not when it is built.
            var copyJsonButton = new Button(() => Copy(server.McpServersJson));
            copyJsonButton.text = Loc.T("Copy config JSON");
            buttonRow.Add(copyJsonButton);

            var docsButton = new Button(() =>
            {
                // Languages other than ja and ko fall back to English docs.
                var lang = Loc.CurrentLanguage;
                if (lang != "ja" && lang != "ko") lang = "en";
                Application.OpenURL($"https://symevex.com/{lang}/docs/mcp");
            });
            docsButton.text = Loc.T("Docs");
            buttonRow.Add(docsButton);

            buttonRow.Add(copiedLabel);
            container.Add(buttonRow);

            // Tick the status readout and keep the toggle and port field in
            // step with the server's actual state.
            container.schedule.Execute(() =>
            {
                // Runs every 500 ms on the cat-mcp container's scheduler. It brings the switch
                // back in line with IsRunning whatever changed it.
                bool running = server.IsRunning;

                // Setting the switch without notification keeps this sync from calling
                // EnableAndStart or StopAndDisable.
                enabledToggle?.SetValueWithoutNotify(running);
                if (portField != null)
                {
                    // The port can be edited only while the server is stopped.
                    portField.SetEnabled(!running);
                    // The field is overwritten only when it differs from Port and does not have
                    // keyboard focus, so an edit in progress is not replaced.
                    if (portField.value != server.Port
                        && !SynapseApps.SynapseAppHubWindow.HasKeyboardFocus(portField))
                    {
                        portField.SetValueWithoutNotify(server.Port);
                    }
                }

                // While running, the status text includes the server's endpoint; otherwise it
                // reads Stopped in grey.
                statusLabel.text = running
                    ? Loc.T("Running at {0}", server.Endpoint)
                    : Loc.T("Stopped");
                statusLabel.style.color = running
                    ? new Color(0.886f, 0.165f, 0.518f)
                    : new Color(0.55f, 0.55f, 0.55f);

                var lastRequest = server.LastRequestSummary;
                // A null summary is shown as a dash.
                lastRequestLabel.text = Loc.T("Last request: {0}", lastRequest ?? "—");
            }).Every(500);
        }

        /// <summary>
        /// Bold 18-point heading with an 8 px bottom margin. Callers that need space above set
        /// marginTop on the returned label.
        /// </summary>
        private static Label MakeSectionHeader(string text)
        {
            return new Label(text)
            {
                style =
                {
                    fontSize = 18,
                    unityFontStyleAndWeight = FontStyle.Bold,
                    marginBottom = 8,
                    color = new Color(0.86f, 0.86f, 0.86f),
                }
            };
        }

        /// <summary>
        /// A row holding a toggle followed by its label. The initial value is set without
        /// notification, so onChanged runs only on user changes and callers apply any initial side
        /// effects themselves. The toggle is the row's only Toggle, which BuildMcpSection depends
        /// on when it finds it with Q&lt;Toggle&gt;().
        /// </summary>
        private static VisualElement MakeToggleRow(string label, bool initial, Action<bool> onChanged)
        {
            var row = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center,
                    marginBottom = 6,
                }
            };

            var toggle = new Toggle();
            toggle.SetValueWithoutNotify(initial);
            toggle.RegisterValueChangedCallback(evt => onChanged(evt.newValue));
            row.Add(toggle);

            var text = new Label(label);
            text.style.color = new Color(0.85f, 0.85f, 0.85f);
            text.style.fontSize = 12;
            text.style.marginLeft = 6;
            row.Add(text);

            return row;
        }

        /// <summary>
        /// A labelled integer field that clamps each new value into [min, max] before passing it
        /// on. With 30..3600, entering 5000 rewrites the field to 3600 and calls onChanged(3600).
        /// </summary>
        private static VisualElement MakeIntRow(string label, int initial, int min, int max, Action<int> onChanged)
        {
            var row = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center,
                    marginBottom = 6,
                }
            };

            var text = new Label(label);
            text.style.color = new Color(0.85f, 0.85f, 0.85f);
            text.style.fontSize = 12;
            text.style.width = 180;
            row.Add(text);

            var field = new IntegerField();
            // The initial value is shown as given and is not clamped.
            field.SetValueWithoutNotify(initial);
            field.style.width = 60;
            field.RegisterValueChangedCallback(evt =>
            {
                var clamped = Mathf.Clamp(evt.newValue, min, max);
                // The field is rewritten only when the value was out of range, and without
                // notification so this callback does not run again.
                if (clamped != evt.newValue) field.SetValueWithoutNotify(clamped);
                onChanged(clamped);
            });
            row.Add(field);

            return row;
        }

        /// <summary>
        /// Passes the selected index, not the text. A change that leaves no selection (index -1) is
        /// ignored.
        /// </summary>
        private static VisualElement MakeDropdownRow(string label, List<string> choices, int initialIndex, Action<int> onChanged)
        {
            var row = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center,
                    marginBottom = 6,
                }
            };

            var text = new Label(label);
            text.style.color = new Color(0.85f, 0.85f, 0.85f);
            text.style.fontSize = 12;
            text.style.width = 180;
            row.Add(text);

            var dropdown = new DropdownField();
            dropdown.choices = choices;
            dropdown.index = initialIndex;
            dropdown.style.width = 160;
            dropdown.RegisterValueChangedCallback(evt =>
            {
                if (dropdown.index >= 0) onChanged(dropdown.index);
            });
            row.Add(dropdown);

            return row;
        }

        /// <summary>
        /// The initial value is clamped into the slider range, so 1.7 with 0..1 shows 1.00. The
        /// readout is updated before onChanged, so it always matches the value being passed on.
        /// </summary>
        private static VisualElement MakeSliderRow(string label, float initial, float min, float max, Action<float> onChanged)
        {
            var row = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center,
                    marginBottom = 6,
                }
            };

            var text = new Label(label);
            text.style.color = new Color(0.85f, 0.85f, 0.85f);
            text.style.fontSize = 12;
            text.style.width = 180;
            row.Add(text);

            var slider = new Slider(min, max);
            slider.SetValueWithoutNotify(Mathf.Clamp(initial, min, max));
            slider.style.width = 160;
            row.Add(slider);

            var valueLabel = new Label(slider.value.ToString("0.00"));
            valueLabel.style.color = new Color(0.6f, 0.6f, 0.6f);
            valueLabel.style.fontSize = 11;
            valueLabel.style.marginLeft = 6;
            row.Add(valueLabel);

            slider.RegisterValueChangedCallback(evt =>
            {
                valueLabel.text = evt.newValue.ToString("0.00");
                onChanged(evt.newValue);
            });

            return row;
        }

        // Dim note under a lone control that needs more context than its label.
        private static Label MakeNote(string text)
        {
            return new Label(text)
            {
                style =
                {
                    fontSize = 11,
                    color = new Color(0.55f, 0.55f, 0.55f),
                    marginBottom = 8,
                    whiteSpace = WhiteSpace.Normal,
                }
            };
        }

        /// <summary>
        /// Opens an asynchronous file dialog filtered to the two project extensions. The result is
        /// handled in a local function that unsubscribes itself first, so each pick is handled once
        /// and handlers do not pile up over repeated picks.
        /// </summary>
        private void PickStartupFile()
        {
            void OnComplete(bool selected, string singleFile, string[] files)
            {
                Crosstales.FB.FileBrowser.Instance.OnOpenFilesComplete -= OnComplete;
                // The path is read from the browser's CurrentOpenSingleFile rather than from the
                // handler arguments. A cancelled or empty pick leaves the startup settings
                // unchanged.
                var path = Crosstales.FB.FileBrowser.Instance.CurrentOpenSingleFile;
                if (string.IsNullOrEmpty(path)) return;

                StartupConfig.PinnedPath = path;
                StartupConfig.Mode = StartupMode.SpecificFile;
                // Setting the index fires the dropdown callback when the index actually changes,
                // which stores SpecificFile again and refreshes. The explicit refresh below covers
                // the case where the mode was already SpecificFile and no event fires.
                startupModeDropdown.index = ModeToIndex(StartupMode.SpecificFile);
                RefreshStartupSection();
            }

            Crosstales.FB.FileBrowser.Instance.OnOpenFilesComplete += OnComplete;
            Crosstales.FB.FileBrowser.Instance.OpenSingleFileAsync(
                "Select startup project",
                "",
                "",
                new[] { "synapse", "synapseWithoutNode" });
        }

        // Refreshes the picker button and path label for the current startup mode.
        private void RefreshStartupSection()
        {
            // Returns quietly when the startup section was never built.
            if (startupPickButton == null || startupPathLabel == null) return;

            var mode = StartupConfig.Mode;
            bool showPicker = mode == StartupMode.SpecificFile;
            startupPickButton.style.display = showPicker ? DisplayStyle.Flex : DisplayStyle.None;

            // Picker mode shows the pinned path, or a placeholder when none is set.
            if (showPicker)
            {
                var path = StartupConfig.PinnedPath;
                startupPathLabel.text = string.IsNullOrEmpty(path) ? Loc.T("(no file selected)") : path;
                startupPathLabel.style.display = DisplayStyle.Flex;
            }
            else if (mode == StartupMode.LastOpened)
            {
                // LastOpened shows the remembered path, or a placeholder that names the template.
                var path = StartupConfig.LastOpenedPath;
                startupPathLabel.text = string.IsNullOrEmpty(path)
                    ? Loc.T("(no history — template will be used)")
                    : path;
                startupPathLabel.style.display = DisplayStyle.Flex;
            }
            else if (mode == StartupMode.AutosaveLatest)
            {
                // LatestAutosavePath is called on every refresh and not cached here.
                var path = StartupConfig.LatestAutosavePath();
                startupPathLabel.text = string.IsNullOrEmpty(path)
                    ? Loc.T("(no autosave yet — template will be used)")
                    : path;
                startupPathLabel.style.display = DisplayStyle.Flex;
            }
            else
            {
                // Template and Empty modes hide the path line entirely.
                startupPathLabel.style.display = DisplayStyle.None;
            }
        }

        private static StartupMode IndexToMode(int i)
        {
            // The bounds check handles -1, which the dropdown reports when it has no selection.
            if (i < 0 || i >= StartupModeOrder.Length) return StartupMode.LastOpened;
            return StartupModeOrder[i];
        }

        private static int ModeToIndex(StartupMode m)
        {
            int i = Array.IndexOf(StartupModeOrder, m);
            // Inverse of IndexToMode; a mode missing from the order array maps to 0.
            return i < 0 ? 0 : i;
        }

        /// <summary>
        /// 別の dropdown で UI Scale の監視をやり直したいときに呼ぶ。
        /// </summary>
        public void InitUIScaleDropdown(DropdownField dropdown)
        {
            // Only the uiScaleIndex reference is replaced. OnApply then reads ScalePresets by the
            // new dropdown's index, so its choices need the same order.
            uiScaleIndex = dropdown.ToIndexReactiveProperty();
        }

        public void Show()
        {
            // Refreshes the things that can change while the panel is hidden (semantic counts,
            // startup mode and path) before the overlay is made visible.
            RefreshSemanticStats();
            if (startupModeDropdown != null)
            {
                // Selects by label without notification. The label equals the choice at
                // ModeToIndex(mode), so the shown mode matches the stored one without storing it
                // again.
                startupModeDropdown.SetValueWithoutNotify(StartupModeLabel(StartupConfig.Mode));
                RefreshStartupSection();
            }
            // Settings must sit above the other panels and windows.
            overlay.style.display = DisplayStyle.Flex;
            overlay.BringToFront();
        }

        public void Hide()
        {
            // Only hides the overlay. Every control and subscription stays alive for the next
            // Show.
            overlay.style.display = DisplayStyle.None;
        }

        private void OpenCategory(string id)
        {
            // Target of OpenRequested. Show runs first, so the refreshed controls are in place
            // when the category switches.
            Show();
            SelectCategory(id);
        }

        private void OnDestroy()
        {
            // Without this, the static event would keep a reference to the destroyed component and
            // RequestOpen would still call into it.
            OpenRequested -= OpenCategory;
        }

        /// <summary>
        /// Colours shared by the collab font sections and by the nav's selected-item border.
        /// </summary>
        private static readonly Color CollabWarningColor = new Color(1f, 0.3f, 0.3f);
        private static readonly Color CollabLinkColor = new Color(0.45f, 0.7f, 1f);
        private static readonly Color NavAccent = new Color(0.89f, 0.3f, 0.6f);

        private void BuildFontsSection(VisualElement root)
        {
            var container = root.Q<VisualElement>("cat-fonts");
            // Builds nothing when the layout has no cat-fonts container.
            if (container == null) return;

            var header = new Label(Loc.T("Collab Fonts"));
            header.style.fontSize = 18;
            header.style.unityFontStyleAndWeight = FontStyle.Bold;
            header.style.marginBottom = 8;
            header.style.color = new Color(0.86f, 0.86f, 0.86f);
            container.Add(header);

            // Each entry pairs a creator with its font count. An empty list shows a single note
            // and stops.
            var collabs = AppTextRenderFontLibrary.CollabCreators();
            if (collabs.Count == 0)
            {
                var note = new Label(Loc.T("No collab fonts are bundled."));
                note.style.fontSize = 12;
                note.style.color = new Color(0.55f, 0.55f, 0.55f);
                container.Add(note);
                return;
            }

            // One section per creator, in the order CollabCreators returns them.
            foreach (var (creator, fontCount) in collabs)
            {
                container.Add(CreateCollabCreatorSection(creator, fontCount));
            }
        }

        // Only collab fonts are bundled now, so every section here is warning-gated.
        private VisualElement CreateCollabCreatorSection(BundledFontCreator creator, int fontCount)
        {
            // termsUrl is both the link target and the key stored in acknowledgedFontTerms, so
            // acknowledgement is tracked per terms URL rather than per creator.
            string termsUrl = creator.termsUrl;
            // `name` stays plain; the product name is used for display text.
            string rawDisplayName = string.IsNullOrEmpty(creator.productName) ? creator.name : creator.productName;
            // Trailing trademark and registered signs are stripped for the heading and warning
            // text; the enable label keeps the unstripped name. For example, "Foo™" appears as
            // "Foo" in the heading.
            string displayName = rawDisplayName.TrimEnd('™', '®');

            var wrapper = new VisualElement();
            wrapper.style.marginBottom = 20;

            // Logo + names
            var nameRow = new VisualElement();
            nameRow.style.flexDirection = FlexDirection.Row;
            nameRow.style.alignItems = Align.Center;
            nameRow.style.marginBottom = 8;

            // The logo box is added only when a logo asset exists; otherwise the names start at
            // the row's left edge.
            if (creator.logo != null)
            {
                var logoBox = new VisualElement();
                logoBox.style.width = 56;
                logoBox.style.height = 56;
                logoBox.style.marginRight = 12;
                logoBox.style.borderTopLeftRadius = logoBox.style.borderTopRightRadius =
                    logoBox.style.borderBottomLeftRadius = logoBox.style.borderBottomRightRadius = 8;
                logoBox.style.backgroundImage = new StyleBackground(creator.logo);
                nameRow.Add(logoBox);
            }

            var nameColumn = new VisualElement();
            // The heading combines the display name and the font count, for example "Foo | 12
            // fonts" with the English text.
            var productLabel = new Label(Loc.T("{0} | {1} fonts", displayName, fontCount));
            productLabel.style.fontSize = 14;
            productLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            productLabel.style.color = new Color(0.86f, 0.86f, 0.86f);
            nameColumn.Add(productLabel);

            // `name` is the internal assembly identifier; only surface it when it
            // differs from the product name so ordinary fonts stay uncluttered.
            if (rawDisplayName != creator.name)
            {
                var assemblyLabel = new Label(creator.name);
                assemblyLabel.style.fontSize = 11;
                assemblyLabel.style.color = new Color(0.55f, 0.55f, 0.55f);
                nameColumn.Add(assemblyLabel);
            }
            nameRow.Add(nameColumn);
            wrapper.Add(nameRow);

            var warning = new Label(Loc.T("To enable {0}, please read the terms of use below and follow the creator on social media.", displayName));
            warning.style.fontSize = 12;
            warning.style.color = CollabWarningColor;
            warning.style.whiteSpace = WhiteSpace.Normal;
            wrapper.Add(warning);

            var link = new Label(Loc.T("Open the terms of use"));
            link.style.fontSize = 12;
            link.style.color = CollabLinkColor;
            link.style.unityFontStyleAndWeight = FontStyle.Bold;
            link.style.marginTop = 4;
            link.style.marginBottom = 4;
            link.tooltip = termsUrl;
            // Each section captures its own termsUrl, so every link opens its own creator's terms;
            // the tooltip shows the same URL.
            link.RegisterCallback<ClickEvent>(_ => Application.OpenURL(termsUrl));
            wrapper.Add(link);

            var checkboxRow = new VisualElement();
            checkboxRow.style.flexDirection = FlexDirection.Row;
            checkboxRow.style.alignItems = Align.Center;

            var checkbox = new Toggle();
            // The initial state is read from SystemSettings directly, while changes go through
            // SetTermsAcknowledged.
            checkbox.SetValueWithoutNotify(SystemSettings.Values.acknowledgedFontTerms.Contains(termsUrl));
            checkbox.RegisterValueChangedCallback(evt =>
                AppTextRenderFontLibrary.SetTermsAcknowledged(termsUrl, evt.newValue));
            checkboxRow.Add(checkbox);

            var toggleLabel = new Label(Loc.T("Enable {0}", rawDisplayName));
            toggleLabel.style.fontSize = 12;
            toggleLabel.style.color = new Color(0.85f, 0.85f, 0.85f);
            toggleLabel.style.marginLeft = 6;
            checkboxRow.Add(toggleLabel);

            wrapper.Add(checkboxRow);

            return wrapper;
        }

        // Apply ボタン: 現在の設定値をログに出して閉じる。
        private void OnApply()
        {
            Debug.Log($"Resolution: {width.Value}x{height.Value}");
            // uiScaleIndex.Value indexes ScalePresets: index 1 logs 100% and index 5 logs 200%.
            Debug.Log($"UI Scale: {ScalePresets[uiScaleIndex.Value] * 100f}%");
            Debug.Log($"OSC Input: {oscInputEnabled.Value}, Port: {inputPort.Value}");
            Debug.Log($"OSC Output: {oscOutputEnabled.Value}, Mode: {outputMode.Value}, Address: {outputAddress.Value}, Port: {outputPort.Value}");
            // Hides the panel after logging, as a click on the backdrop does.
            Hide();
        }

        // UI Scale presets, in the order of the ui-scale dropdown choices.
        public static readonly float[] ScalePresets = { 0.75f, 1f, 1.25f, 1.5f, 1.75f, 2f };

        // Presentation FPS menu. Order matches the dropdown choices so the index
        // drives the value directly; 0 = unlimited.
        private static readonly int[] MaxFrameRateOrder = { 30, 50, 60, 75, 90, 120, 144, 0 };

        // Menu order of the layer upscaling methods.
        private static readonly LayerUpscaleMethod[] UpscaleMethodOrder =
        {
            LayerUpscaleMethod.Bilinear,
            LayerUpscaleMethod.Lanczos,
            LayerUpscaleMethod.Fsr,
        };

        /// <summary>
        /// Serializable holder for the project-level settings. SetSettingsData reads only width and
        /// height from it.
        /// </summary>
        [System.Serializable]
        public class SettingsData
        {
            /// <summary>
            /// A width or height of zero or less is ignored by SetSettingsData.
            /// </summary>
            public int width;
            public int height;
            public int uiScaleIndex;

            // OSC input（受信）
            public int inputPort;

            // OSC output（送信）
            public int outputPort;
            public bool oscInputEnabled;
            public bool oscOutputEnabled;
            public OutputMode oscOutputMode;
            public string outputAddress;

            /// <summary>
            /// Initialized so that a new instance holds an empty list, not null.
            /// </summary>
            public List<string> disabledMidiInputs = new List<string>();
        }

        /// <summary>
        /// Values of the output-mode dropdown. Only Custom shows the address row.
        /// </summary>
        public enum OutputMode
        {
            Localhost,
            Custom,
        }
    }
}
