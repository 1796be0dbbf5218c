/*
 * Builds the mapper editor UI on the first Open and only shows it again on later calls. The
 * selection lives in two strings, screenGuid and selectedQuadGuid, which are looked up through
 * SynapseMapperManager each time they are needed, so no screen or quad object is kept here. Edits
 * from the views and buttons change the manager's data and call NotifyDataChanged. The
 * OnDataChanged subscription then runs RefreshChoices, which rechecks the selection and redraws
 * both views. GetWindowDataForSave and ApplyWindowData form a save and restore pair in which an
 * empty size means closed.
 */
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.Mapper
{
    /// <summary>
    /// マッパーの編集ウィンドウ。マッピングするスクリーンとクアッドを選び、
    /// 入力側（MapperInputView: ソースの切り出し範囲）と出力側（MapperOutputView: コーナー・メッシュ変形）を編集する。
    /// 開閉状態と位置はプロジェクトに保存される（閉じていれば空の WindowData）。
    /// </summary>
    public class SynapseMapperWindow : MonoBehaviour
    {
        /// <summary>
        /// The first instance to wake keeps the slot, and OnDestroy clears it only for that same
        /// instance.
        /// </summary>
        public static SynapseMapperWindow instance;

        private const string WindowId = "synapse-mapper";
        private const int GridDivisions = 4;

        private Window window;
        private MapperInputView inputView;
        private MapperOutputView outputView;
        private DropdownField screenDropdown;
        private DropdownField quadDropdown;
        private readonly List<ScreenData> screenChoices = new List<ScreenData>();
        /// <summary>
        /// If this screen is not a mapped one, RefreshChoices replaces it with the first mapped
        /// screen.
        /// </summary>
        private string screenGuid = ScreenData.MappingScreenId;
        /// <summary>
        /// Null means no quad is selected; it is cleared when the screen changes or the quad
        /// disappears.
        /// </summary>
        private string selectedQuadGuid;

        private void Awake()
        {
            if (instance == null) instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        /// <summary>
        /// A window that was built but is now hidden counts as closed, so GetWindowDataForSave
        /// saves it as closed.
        /// </summary>
        private bool IsOpen => window != null && window.parent != null && window.parent.resolvedStyle.display != DisplayStyle.None;

        private static SynapseMapperManager Manager => SynapseMapperManager.instance;

        /// <summary>
        /// Looked up by guid on every read, so this is null when the manager is missing or the
        /// screen is gone.
        /// </summary>
        private ScreenData CurrentScreen => Manager != null ? Manager.FindScreen(screenGuid) : null;

        private MapQuadData SelectedQuad()
        {
            var screen = CurrentScreen;
            return screen?.quads.Find(q => q.guid == selectedQuadGuid);
        }

        /// <summary>ウィンドウを開く（作ってあれば表示する）。</summary>
        public void Open()
        {
            // The UI is built only once; reopening reuses the same views and dropdowns and only
            // refreshes the choices.
            if (window != null)
            {
                window.Show();
                RefreshChoices();
                return;
            }
            // Returns without building anything, leaving window null, so a later call can try
            // again.
            if (UIManager.instance == null || Manager == null) return;

            var (win, _, content) = UIManager.instance.ShowEmptyWindow("Mapper", new Vector2(200, 120), new Vector2(640, 520), WindowId, false, true, true, this);
            window = win;
            content.style.flexDirection = FlexDirection.Column;

            var toolRow = new VisualElement();
            toolRow.style.flexDirection = FlexDirection.Row;
            content.Add(toolRow);
            screenDropdown = new DropdownField();
            screenDropdown.RegisterValueChangedCallback(_ =>
            {
                // The index maps into screenChoices because the choices were built from that list
                // in the same order; screens with the same name still resolve correctly.
                int i = screenDropdown.index;
                if (i < 0 || i >= screenChoices.Count) return;
                screenGuid = screenChoices[i].guid;
                // Quad guids belong to the previous screen, so the quad selection is dropped.
                selectedQuadGuid = null;
                RefreshChoices();
            });
            toolRow.Add(screenDropdown);
            quadDropdown = new DropdownField();
            quadDropdown.RegisterValueChangedCallback(_ =>
            {
                var screen = CurrentScreen;
                int i = quadDropdown.index;
                // The dropdown order matches screen.quads because RefreshChoices builds the
                // choices from that list.
                if (screen == null || i < 0 || i >= screen.quads.Count) return;
                SetSelectedQuad(screen.quads[i].guid);
            });
            toolRow.Add(quadDropdown);
            toolRow.Add(new Button(AddQuad) { text = "Add Quad" });
            toolRow.Add(new Button(RemoveQuad) { text = "Remove" });
            toolRow.Add(new Button(() => EditSelected(q => Manager.GenerateGrid(q, GridDivisions, GridDivisions))) { text = "Grid" });
            toolRow.Add(new Button(() => EditSelected(q => Manager.ResetMesh(q))) { text = "Reset Mesh" });

            inputView = new MapperInputView(Manager, SelectedQuad, Edit, Manager.NotifyDataChanged, new Color(1f, 0.6f, 0.1f));
            content.Add(inputView);
            outputView = new MapperOutputView(Manager, () => CurrentScreen, () => selectedQuadGuid, SetSelectedQuad,
                Edit, Manager.NotifyDataChanged, new Color(0.4f, 0.8f, 1f), new Color(1f, 0.8f, 0.2f));
            content.Add(outputView);

            // AddTo ties the subscription to this component's lifetime; it sits in the build
            // branch, so it is made only once.
            Manager.OnDataChanged.Subscribe(_ => RefreshChoices()).AddTo(this);
            RefreshChoices();
        }

        public Window.WindowData GetWindowDataForSave()
        {
            // ApplyWindowData treats null or a zero size as closed.
            return IsOpen ? window.GetWindowData() : new Window.WindowData();
        }

        /// <summary>null または空（閉じて保存された）なら閉じる。それ以外は開いて位置と大きさを戻す。</summary>
        public void ApplyWindowData(Window.WindowData data)
        {
            if (data == null || data.size == Vector2.zero)
            {
                if (window != null) window.Close();
                return;
            }
            // Open comes first because the window may not exist yet; if Open bailed out, window is
            // null and the data is skipped.
            Open();
            window?.SetWindowData(data);
        }

        /// <summary>
        /// Running the change and then notifying makes the subscription refresh the dropdowns and
        /// both views.
        /// </summary>
        private void Edit(System.Action edit)
        {
            edit();
            Manager.NotifyDataChanged();
        }

        private void EditSelected(System.Action<MapQuadData> edit)
        {
            var quad = SelectedQuad();
            if (quad != null) edit(quad);
        }

        private void SetSelectedQuad(string guid)
        {
            selectedQuadGuid = guid;
            // SetValueWithoutNotify keeps the dropdown's own callback from firing again.
            quadDropdown?.SetValueWithoutNotify(SelectedQuad()?.quadName ?? "");
            RefreshViews();
        }

        private void AddQuad()
        {
            var quad = Manager.CreateQuad(CurrentScreen, SynapseMapperManager.MasterSourceId);
            if (quad != null) SetSelectedQuad(quad.guid);
        }

        private void RemoveQuad()
        {
            // The selection is cleared only when the manager reports that the quad was removed.
            if (selectedQuadGuid != null && Manager.RemoveQuad(CurrentScreen, selectedQuadGuid)) SetSelectedQuad(null);
        }

        private void RefreshChoices()
        {
            // Before Open has built the UI, the dropdowns are null and there is nothing to
            // refresh.
            if (window == null || Manager == null) return;
            screenChoices.Clear();
            foreach (var screen in Manager.Screens)
            {
                if (screen.IsMapped) screenChoices.Add(screen);
            }
            // For example, with screens A (mapped) and B (unmapped) and screenGuid set to B, the
            // choices are [A] and screenGuid becomes A; with no mapped screens, the guid is left
            // as it was.
            if (screenChoices.Count > 0 && !screenChoices.Exists(s => s.guid == screenGuid)) screenGuid = screenChoices[0].guid;
            screenDropdown.choices = screenChoices.ConvertAll(s => s.screenName);
            screenDropdown.SetValueWithoutNotify(CurrentScreen?.screenName ?? "");

            var quads = CurrentScreen?.quads ?? new List<MapQuadData>();
            // Drops a selection whose quad was removed elsewhere, for example through another view
            // or an undo.
            if (selectedQuadGuid != null && !quads.Exists(q => q.guid == selectedQuadGuid)) selectedQuadGuid = null;
            quadDropdown.choices = quads.ConvertAll(q => q.quadName);
            quadDropdown.SetValueWithoutNotify(SelectedQuad()?.quadName ?? "");
            RefreshViews();
        }

        private void RefreshViews()
        {
            // The null checks are needed because the views exist only after Open has built them.
            inputView?.Refresh();
            outputView?.Refresh();
        }
    }
}
