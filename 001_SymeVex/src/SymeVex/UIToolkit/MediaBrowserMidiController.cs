/*
 * Maps MIDI input onto one media browser: 64 grid slots (8x8) and four navigation buttons are
 * registered with MidiMappingManager under ids prefixed "mediabrowser:{browserIndex}". A grid
 * press clicks the thumbnail at that row and column, and slots without a thumbnail get placeholder
 * elements that are shown only in assign mode. Mappings created or deleted in the manager are
 * written into a serializable MediaBrowserMidiData. Whatever that data holds is pushed back into
 * the manager each time controls are registered, which happens once after a short delay and again
 * for the grid whenever the thumbnail display updates. Dispose removes the subscriptions,
 * registrations and placeholders.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// メディアブラウザのMIDI操作を担当するクラス。
    /// 8x8=64のグリッドスロットにMIDIマッピングを登録し、
    /// プレビュー選択・割り当てをMIDIから操作可能にする。
    /// </summary>
    public class MediaBrowserMidiController
    {
        private readonly MediaBrowserView view;
        /// <summary>
        /// Part of every target id, keeping several browser instances' mappings apart.
        /// </summary>
        private readonly int browserIndex;
        /// <summary>
        /// Live mapping state: the created/deleted callbacks write into it, and GetMidiData returns
        /// this same instance for saving.
        /// </summary>
        private MediaBrowserMidiData midiData;

        /// <summary>MIDIターゲットIDのプレフィックス（例: "mediabrowser:0"）</summary>
        private string TargetIdPrefix => $"mediabrowser:{browserIndex}";

        // IsAssignModeがONの時に表示するダミー要素のリスト
        private List<VisualElement> dummyElements = new List<VisualElement>();

        public MediaBrowserMidiController(MediaBrowserView view, int browserIndex)
        {
            this.view = view;
            this.browserIndex = browserIndex;
            this.midiData = new MediaBrowserMidiData();
        }

        /// <summary>
        /// 初期化: グリッドマッピングを登録し、ロード済みのマッピングを復元
        /// </summary>
        public void Initialize()
        {
            // 遅延登録（UI構築が完了するまで待つ）
            view.window.schedule.Execute(() =>
            {
                // Deferred by 100 ms so the ThumbnailArea and buttons can be found by query; if
                // the manager is missing then, both calls return early.
                RegisterGridControls();
                RegisterNavigationControls();
            }).ExecuteLater(100);

            // Without a manager at this point no manager events are subscribed, even if one
            // appears later.
            if (MidiMappingManager.instance != null)
            {
                // 順次マッピング対象を提供
                MidiMappingManager.instance.RegisterSequentialTargetProvider(OnSequentialTargetsRequested);

                // マッピング作成/削除イベントを購読
                MidiMappingManager.instance.OnMappingCreated += OnMappingCreated;
                MidiMappingManager.instance.OnMappingDeleted += OnMappingDeleted;

                // IsAssignMode変更イベントを購読
                MidiMappingManager.instance.OnAssignModeChanged += OnAssignModeChanged;
            }

            // グリッド更新イベントを購読（表示更新時にMIDI制御を再登録）
            view.ThumbnailGridController.OnDisplayUpdated += OnDisplayUpdated;
        }

        /// <summary>
        /// グリッド表示更新時のコールバック
        /// </summary>
        private void OnDisplayUpdated()
        {
            // A page or folder change replaces thumbnails, so all 64 slots are re-registered
            // against the new elements.
            RegisterGridControls();
        }

        /// <summary>
        /// IsAssignMode変更時のコールバック
        /// </summary>
        private void OnAssignModeChanged(bool isAssignMode)
        {
            // ダミー要素の表示/非表示を切り替え
            foreach (var dummy in dummyElements)
            {
                // Only visibility changes; the placeholders stay registered either way.
                dummy.style.display = isAssignMode ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        /// <summary>
        /// ナビゲーションコントロール（フォルダ上下、ページ前後）を登録
        /// GUI操作の移動幅と等しくなるように設計
        /// </summary>
        private void RegisterNavigationControls()
        {
            var manager = MidiMappingManager.instance;
            if (manager == null) return;

            // Previous Folder ボタン
            var prevFolderBtn = view.window?.Q<Button>("PrevFolderButton");
            // Only values above 0.5 trigger, so a control moving from 0 to 1 fires once as it
            // crosses 0.5 and not again at 0.
            manager.Register(
                $"{TargetIdPrefix}:prevFolder",
                (v) => { if (v > 0.5f) view.FolderController.SelectPrevFolder(); },
                prevFolderBtn,
                getCurrentMappings: () => GetNavigationMapping("prevFolder")
            );

            // Next Folder ボタン
            var nextFolderBtn = view.window?.Q<Button>("NextFolderButton");
            manager.Register(
                $"{TargetIdPrefix}:nextFolder",
                (v) => { if (v > 0.5f) view.FolderController.SelectNextFolder(); },
                nextFolderBtn,
                getCurrentMappings: () => GetNavigationMapping("nextFolder")
            );

            // Previous Page ボタン
            var prevPageBtn = view.window?.Q<Button>("PrevPageButton");
            manager.Register(
                $"{TargetIdPrefix}:prevPage",
                (v) => { if (v > 0.5f) view.ThumbnailGridController.PrevPage(); },
                prevPageBtn,
                getCurrentMappings: () => GetNavigationMapping("prevPage")
            );

            // Next Page ボタン
            var nextPageBtn = view.window?.Q<Button>("NextPageButton");
            manager.Register(
                $"{TargetIdPrefix}:nextPage",
                (v) => { if (v > 0.5f) view.ThumbnailGridController.NextPage(); },
                nextPageBtn,
                getCurrentMappings: () => GetNavigationMapping("nextPage")
            );

            // ナビゲーションマッピングを復元
            RestoreNavigationMappings(manager);

            Debug.Log($"[MediaBrowserMidi] Navigation controls registered");
        }

        /// <summary>
        /// ナビゲーションマッピングを復元
        /// </summary>
        private void RestoreNavigationMappings(MidiMappingManager manager)
        {
            // These keys must match the id suffixes above and the cases in MediaBrowserMidiData.
            string[] keys = { "prevFolder", "nextFolder", "prevPage", "nextPage" };
            foreach (var key in keys)
            {
                var mapping = midiData.GetNavigationMapping(key);
                if (mapping != null)
                {
                    // Saved mappings are added after Register so they attach to the registered
                    // targets.
                    manager.AddMapping($"{TargetIdPrefix}:{key}", mapping);
                }
            }
        }

        /// <summary>
        /// ナビゲーションマッピングリストを返す
        /// </summary>
        private List<MidiMapping> GetNavigationMapping(string key)
        {
            var mapping = midiData.GetNavigationMapping(key);
            if (mapping == null) return new List<MidiMapping>();
            // The manager expects a list, so one stored mapping becomes a one-item list and none
            // becomes an empty list.
            return new List<MidiMapping> { mapping };
        }

        /// <summary>
        /// ナビゲーションコントロールのMIDI登録を解除
        /// </summary>
        private void UnregisterNavigationControls()
        {
            var manager = MidiMappingManager.instance;
            if (manager == null) return;

            manager.Unregister($"{TargetIdPrefix}:prevFolder");
            manager.Unregister($"{TargetIdPrefix}:nextFolder");
            manager.Unregister($"{TargetIdPrefix}:prevPage");
            // Must list the same four suffixes used at registration to remove them all.
            manager.Unregister($"{TargetIdPrefix}:nextPage");
        }

        /// <summary>
        /// グリッドスロットをMIDIControllerMapで登録
        /// ThumbnailAreaの子要素を走査して、足りない分はダミー要素を生成する
        /// </summary>
        private void RegisterGridControls()
        {
            var manager = MidiMappingManager.instance;
            if (manager == null)
            {
                return;
            }

            // 既存の登録を解除
            for (int i = 0; i < MediaBrowserMidiData.GridSize; i++)
            {
                // Row-major split, e.g. i = 10 gives row 1, col 2 and id "...:grid:1:2"; all 64
                // ids are cleared before re-registering so none points at a stale element.
                int row = i / MediaBrowserMidiData.GridCols;
                int col = i % MediaBrowserMidiData.GridCols;
                manager.Unregister($"{TargetIdPrefix}:grid:{row}:{col}");
            }

            // 古いダミー要素を削除
            ClearDummyElements();

            // ThumbnailAreaの子要素（サムネイルコンテナ）を取得
            var thumbnailArea = view.window?.Q<ScrollView>("ThumbnailArea");
            // Without the area nothing is re-registered, and the slots stay unregistered after the
            // clearing above.
            if (thumbnailArea == null)
            {
                Debug.LogWarning("[MediaBrowserMidiController] ThumbnailArea not found");
                return;
            }

            var contentContainer = thumbnailArea.contentContainer;
            // Only elements with this class inside the scroll content count as slots, and the
            // query order sets the slot order.
            var thumbnailContainers = contentContainer
                .Query<VisualElement>(className: "media-thumbnail-container")
                .ToList();

            // Capped at 64; e.g. 20 thumbnails fill slots 0 to 19 and placeholders fill 20 to 63,
            // while thumbnails past 64 get no slot.
            int thumbnailCount = Mathf.Min(thumbnailContainers.Count, MediaBrowserMidiData.GridSize);

            // サムネイルサイズを取得（ダミー要素のサイズに使用）
            float thumbWidth = view.ThumbnailGridController.GetThumbnailWidth();
            // Placeholders copy the thumbnail size so the grid layout keeps the same spacing.
            float thumbHeight = view.ThumbnailGridController.GetThumbnailHeight();

            // サムネイルが存在するスロットを登録
            for (int i = 0; i < thumbnailCount; i++)
            {
                int row = i / MediaBrowserMidiData.GridCols;
                int col = i % MediaBrowserMidiData.GridCols;
                RegisterGridSlot(manager, row, col, thumbnailContainers[i]);
            }

            // 足りない分はダミー要素を生成して登録
            bool isAssignMode = manager.IsAssignMode;
            for (int i = thumbnailCount; i < MediaBrowserMidiData.GridSize; i++)
            {
                int row = i / MediaBrowserMidiData.GridCols;
                int col = i % MediaBrowserMidiData.GridCols;

                var dummy = CreateDummyElement(row, col, thumbWidth, thumbHeight, isAssignMode);
                // Appended after the thumbnails, so placeholders lay out in the positions that
                // follow them.
                contentContainer.Add(dummy);
                RegisterGridSlot(manager, row, col, dummy);
            }
        }

        /// <summary>
        /// グリッドスロットを登録
        /// </summary>
        private void RegisterGridSlot(MidiMappingManager manager, int row, int col, VisualElement element)
        {
            string targetId = $"{TargetIdPrefix}:grid:{row}:{col}";

            // row and col are fresh parameters per call, so each lambda keeps its own slot.
            manager.Register(
                targetId,
                (v) => { if (v > 0.5f) OnGridPressed(row, col); },
                element,
                getCurrentMappings: () => GetGridMappings(row, col)
            );

            // ロード済みマッピングがあれば復元
            var mapping = midiData.GetGridMapping(row, col);
            // Restores a saved mapping onto the newly registered slot, so mappings survive page
            // changes and re-registration.
            if (mapping != null)
            {
                manager.AddMapping(targetId, mapping);
            }
        }

        /// <summary>
        /// ダミー要素を生成（サムネイルが存在しないスロット用）
        /// </summary>
        private VisualElement CreateDummyElement(int row, int col, float width, float height, bool visible)
        {
            var dummy = new VisualElement();
            // The name carries the slot coordinates so each placeholder is distinct in the tree.
            dummy.name = $"MidiDummy_{row}_{col}";
            dummy.AddToClassList("midi-dummy-slot");

            // サムネイルコンテナと同じサイズ
            dummy.style.width = width;
            dummy.style.height = height;
            dummy.style.marginLeft = 4;
            dummy.style.marginRight = 4;
            dummy.style.marginTop = 4;
            // Same 4px margin on every side, matching the spacing applied to thumbnails only if
            // their style matches.
            dummy.style.marginBottom = 4;

            // MIDI割り当てモード時のみ表示する視覚的なスタイル
            dummy.style.backgroundColor = new Color(0.3f, 0.3f, 0.5f, 0.3f);
            // A translucent rounded tile marks the empty slot while assign mode is on.
            dummy.style.borderTopLeftRadius = 4;
            dummy.style.borderTopRightRadius = 4;
            dummy.style.borderBottomLeftRadius = 4;
            dummy.style.borderBottomRightRadius = 4;

            // 中央にグリッド座標ラベルを表示（デバッグ用）
            dummy.style.justifyContent = Justify.Center;
            dummy.style.alignItems = Align.Center;

            // 表示/非表示を設定
            dummy.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;

            var label = new Label($"[{row},{col}]");
            label.style.color = new Color(1f, 1f, 1f, 0.5f);
            label.style.fontSize = 10;
            // Ignoring pointer picking lets clicks land on the placeholder itself rather than the
            // label.
            label.pickingMode = PickingMode.Ignore;
            dummy.Add(label);

            // Tracked so OnAssignModeChanged can toggle them and ClearDummyElements can remove
            // them.
            dummyElements.Add(dummy);
            return dummy;
        }

        /// <summary>
        /// 生成済みダミー要素を削除
        /// </summary>
        private void ClearDummyElements()
        {
            foreach (var dummy in dummyElements)
            {
                dummy.RemoveFromHierarchy();
            }
            // The list is emptied so later toggles do not touch removed elements.
            dummyElements.Clear();
        }

        /// <summary>
        /// グリッドスロットが押されたときの処理
        /// </summary>
        private void OnGridPressed(int row, int col)
        {
            Debug.Log($"[MediaBrowserMidi] Grid pressed: [{row}, {col}]");
            // Routes through the grid controller, so a MIDI press acts like clicking the thumbnail
            // at that position.
            view.ThumbnailGridController.ClickAt(row, col);
        }

        /// <summary>
        /// 指定位置のマッピングリストを返す
        /// </summary>
        private List<MidiMapping> GetGridMappings(int row, int col)
        {
            var mapping = midiData.GetGridMapping(row, col);
            if (mapping == null) return new List<MidiMapping>();
            return new List<MidiMapping> { mapping };
        }

        /// <summary>
        /// クリーンアップ
        /// </summary>
        public void Dispose()
        {
            // OnDisplayUpdatedイベントを解除
            view.ThumbnailGridController.OnDisplayUpdated -= OnDisplayUpdated;

            // Manager-side cleanup is skipped when no manager exists; placeholders are still
            // removed below.
            if (MidiMappingManager.instance != null)
            {
                MidiMappingManager.instance.UnregisterSequentialTargetProvider(OnSequentialTargetsRequested);

                // イベント解除
                MidiMappingManager.instance.OnMappingCreated -= OnMappingCreated;
                MidiMappingManager.instance.OnMappingDeleted -= OnMappingDeleted;
                MidiMappingManager.instance.OnAssignModeChanged -= OnAssignModeChanged;

                // グリッドスロットの登録解除
                for (int i = 0; i < MediaBrowserMidiData.GridSize; i++)
                {
                    int row = i / MediaBrowserMidiData.GridCols;
                    int col = i % MediaBrowserMidiData.GridCols;
                    MidiMappingManager.instance.Unregister($"{TargetIdPrefix}:grid:{row}:{col}");
                }

                // ナビゲーションコントロールの登録解除
                UnregisterNavigationControls();
            }

            // ダミー要素を削除
            ClearDummyElements();
        }

        /// <summary>
        /// 保存データからマッピングを復元
        /// </summary>
        public void SetMidiData(MediaBrowserMidiData data)
        {
            // Null is replaced with empty data so the getters never run on a null object.
            midiData = data ?? new MediaBrowserMidiData();
        }

        /// <summary>
        /// 現在のマッピングデータを取得（保存用）
        /// </summary>
        public MediaBrowserMidiData GetMidiData()
        {
            return midiData;
        }

        /// <summary>
        /// マッピング作成時のコールバック（リアルタイムキャプチャ）
        /// </summary>
        private void OnMappingCreated(string targetId, MidiMapping mapping)
        {
            // Events for other browsers or controls are ignored.
            if (!targetId.StartsWith(TargetIdPrefix))
            {
                return;
            }

            // グリッドスロットのターゲットかチェック
            string[] parts = targetId.Split(':');
            // Grid ids have five parts, e.g. "mediabrowser:0:grid:2:5" gives parts[3] = "2" and
            // parts[4] = "5", stored at index 2*8+5 = 21.
            if (parts.Length >= 5 && parts[2] == "grid")
            {
                int row = int.Parse(parts[3]);
                int col = int.Parse(parts[4]);
                midiData.SetGridMapping(row, col, mapping);
                Debug.Log($"[MediaBrowserMidi] Grid[{row},{col}] mapped to {mapping.messageType} {mapping.number}");
                return;
            }

            // ナビゲーションコントロールのターゲットかチェック
            if (parts.Length >= 3)
            {
                // Navigation ids have three parts, with the action name at index 2.
                string action = parts[2];
                if (action == "prevFolder" || action == "nextFolder" || action == "prevPage" || action == "nextPage")
                {
                    midiData.SetNavigationMapping(action, mapping);
                    Debug.Log($"[MediaBrowserMidi] {action} mapped to {mapping.messageType} {mapping.number}");
                }
            }
        }

        /// <summary>
        /// マッピング削除時のコールバック
        /// </summary>
        private void OnMappingDeleted(string targetId, MidiMapping mapping)
        {
            if (!targetId.StartsWith(TargetIdPrefix))
            {
                return;
            }

            // Uses the same id layout as OnMappingCreated.
            string[] parts = targetId.Split(':');

            // グリッドスロットのターゲットかチェック
            if (parts.Length >= 5 && parts[2] == "grid")
            {
                int row = int.Parse(parts[3]);
                int col = int.Parse(parts[4]);
                // Storing null clears the slot, so GetGridMapping then returns null and nothing is
                // restored for it.
                midiData.SetGridMapping(row, col, null);
                return;
            }

            // ナビゲーションコントロールのターゲットかチェック
            if (parts.Length >= 3)
            {
                string action = parts[2];
                if (action == "prevFolder" || action == "nextFolder" || action == "prevPage" || action == "nextPage")
                {
                    midiData.SetNavigationMapping(action, null);
                }
            }
        }

        /// <summary>
        /// 順次マッピング開始時に、このインスタンスのグリッド全スロットのIDを提供する。
        /// targetIdがグリッドスロット(0,0)に一致する場合のみ対応。
        /// </summary>
        private List<string> OnSequentialTargetsRequested(string targetId)
        {
            // Only a sequence starting at this browser's slot (0,0) is answered; null tells the
            // manager this instance has no sequence for that id.
            if (targetId != $"{TargetIdPrefix}:grid:0:0")
            {
                return null;
            }
            // All 64 ids in row-major order, matching the registration order.
            return MediaBrowserMidiData.GenerateGridTargetIds(browserIndex);
        }
    }

    /// <summary>
    /// メディアブラウザMIDIマッピングの保存データ
    /// </summary>
    [System.Serializable]
    public class MediaBrowserMidiData
    {
        public const int GridRows = 8;
        public const int GridCols = 8;
        /// <summary>
        /// 8 x 8 = 64 slots, shared by registration, id generation and the array below.
        /// </summary>
        public const int GridSize = GridRows * GridCols;

        /// <summary>
        /// Flat row-major array: slot (row, col) lives at row*8+col.
        /// </summary>
        [SerializeField] private MidiMapping[] gridMappings = new MidiMapping[GridSize];

        // ナビゲーションコントロールのマッピング
        [SerializeField] private MidiMapping prevFolderMapping;
        [SerializeField] private MidiMapping nextFolderMapping;
        [SerializeField] private MidiMapping prevPageMapping;
        [SerializeField] private MidiMapping nextPageMapping;

        /// <summary>
        /// マッピングが有効かどうかを判定する
        /// controlName（コントローラーIDや数値）がnullまたは空の場合は無効
        /// </summary>
        private bool IsValidMapping(MidiMapping mapping)
        {
            // A stored entry with no controlName reads as no mapping, so getters return null
            // instead of a blank mapping.
            return mapping != null && !string.IsNullOrEmpty(mapping.controlName);
        }

        /// <summary>
        /// 指定位置のグリッドマッピングを取得
        /// </summary>
        public MidiMapping GetGridMapping(int row, int col)
        {
            int index = row * GridCols + col;
            // Indexes outside 0..63 return null instead of throwing.
            if (index < 0 || index >= GridSize) return null;
            var mapping = gridMappings[index];
            return IsValidMapping(mapping) ? mapping : null;
        }

        /// <summary>
        /// 指定位置のグリッドマッピングを設定
        /// </summary>
        public void SetGridMapping(int row, int col, MidiMapping mapping)
        {
            int index = row * GridCols + col;
            // Out-of-range indexes are ignored rather than written.
            if (index < 0 || index >= GridSize) return;
            gridMappings[index] = mapping;
        }

        /// <summary>
        /// ナビゲーションコントロールのマッピングを取得（空の場合はnullを返す）
        /// </summary>
        public MidiMapping GetNavigationMapping(string key)
        {
            MidiMapping mapping = key switch
            {
                "prevFolder" => prevFolderMapping,
                "nextFolder" => nextFolderMapping,
                "prevPage" => prevPageMapping,
                "nextPage" => nextPageMapping,
                _ => null
            };
            // Unknown keys fall through to null, as do blank mappings.
            return IsValidMapping(mapping) ? mapping : null;
        }

        /// <summary>
        /// ナビゲーションコントロールのマッピングを設定
        /// </summary>
        public void SetNavigationMapping(string key, MidiMapping mapping)
        {
            // Unknown keys are ignored without error.
            switch (key)
            {
                case "prevFolder": prevFolderMapping = mapping; break;
                case "nextFolder": nextFolderMapping = mapping; break;
                case "prevPage": prevPageMapping = mapping; break;
                case "nextPage": nextPageMapping = mapping; break;
            }
        }

        /// <summary>
        /// 指定ブラウザのグリッド全スロットのターゲットIDを生成する。
        /// </summary>
        public static List<string> GenerateGridTargetIds(int browserIndex)
        {
            var ids = new List<string>();
            for (int row = 0; row < GridRows; row++)
            {
                for (int col = 0; col < GridCols; col++)
                {
                    // Builds the same id format that RegisterGridSlot uses, so the sequence lines
                    // up with the registered slots.
                    ids.Add($"mediabrowser:{browserIndex}:grid:{row}:{col}");
                }
            }
            return ids;
        }
    }
}
