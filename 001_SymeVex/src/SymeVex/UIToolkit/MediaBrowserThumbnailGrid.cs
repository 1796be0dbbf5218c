/*
 * Shows content items as a paged grid of thumbnails, 64 per page, and owns the selection, hover
 * tooltip, drag-start detection and in-grid reorder indicator for that grid. UpdateDisplay is the
 * central redraw: it destroys textures loaded for the previous draw, rebuilds one container per
 * item on the current page through CreateThumbnail, and refreshes the page controls. Scale
 * changes, page changes and thumbnail refreshes all route back through UpdateDisplay. Selection is
 * kept as a set of uniqueName strings, so it survives redraws and page changes, and border colours
 * are recomputed from that set and UsedContentIds. All thumbnail containers share one pointer-down
 * state to tell a click from a drag, while drag handling and reorder drops are handed to the
 * owning view. Initialize must run before thumbnails are hovered, because it creates the tooltip
 * label that the hover callbacks write to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using Cysharp.Threading.Tasks;
using SymeVex.Content;
using SymeVex.VirtualFileSystem;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// サムネイルグリッド表示処理
    /// </summary>
    public class MediaBrowserThumbnailGrid
    {
        /// <summary>
        /// Owning view, asked whether a content drag is in progress, which folder can be reordered
        /// and which items are being dragged, and given the final reorder drop.
        /// </summary>
        private readonly MediaBrowserView view;
        private readonly VisualElement root;
        /// <summary>
        /// Thumbnails go into the scroll view's content container, which UpdateDisplay clears on
        /// every redraw. The tooltip and reorder indicator are added to root instead, so clearing
        /// does not remove them.
        /// </summary>
        private readonly ScrollView thumbnailGrid;
        private readonly VisualElement thumbnailContainer;
        private readonly HapThumbnailFactory hapThumbnailFactory;
        private readonly VideoThumbnailFactory videoThumbnailFactory;
        private readonly ShaderThumbnailFactory shaderThumbnailFactory;

        // グリッド・スケール設定
        private int currentPage = 0;
        /// <summary>
        /// ItemsPerPage is 8 × 8 = 64 and fixes how many items one page holds. ClickAt also maps a
        /// row and column with GridColumns, while the visible number of columns comes from flex
        /// wrapping at the current width.
        /// </summary>
        private const int GridColumns = 8;
        private const int GridRows = 8;
        private const int ItemsPerPage = GridColumns * GridRows;
        private Button prevPageButton;
        private Button nextPageButton;
        private Label pageLabel;

        // スケール設定 (20% per step)
        private const float ScaleStep = 0.2f;
        /// <summary>
        /// The scale multiplies DefaultThumbnailSize. At the minimum of 0.4 a thumbnail is 40 px
        /// square, and at the maximum of 2.0 it is 200 px, with LabelHeight added below for the
        /// name.
        /// </summary>
        private const float MinScale = 0.4f;
        private const float MaxScale = 2.0f;
        private float thumbnailScale = 1.0f;
        public float ThumbnailScale => thumbnailScale;
        private const float DefaultThumbnailSize = 100f;
        private const float LabelHeight = 20f;

        // ツールチップ
        private Label tooltipLabel;

        // ドラッグ並び替えインジケータ
        private VisualElement reorderIndicator;

        // 表示対象コンテンツのリスト
        private List<PolymorphicContentData> currentContents = new List<PolymorphicContentData>();

        // サムネイル用Texture（破棄管理）
        private readonly List<Texture2D> activeThumbnailTextures = new List<Texture2D>();

        // Mixer登録済みコンテンツ名の参照
        public HashSet<string> UsedContentIds { get; } = new HashSet<string>();

        // 選択状態管理（uniqueName ベース）
        private HashSet<string> selectedContentIds = new HashSet<string>();
        /// <summary>
        /// Returns the live set, not a copy. Changes made through it skip UpdateSelectionVisuals
        /// and OnSelectionChanged until the next redraw or selection call.
        /// </summary>
        public HashSet<string> SelectedContentIds => selectedContentIds;
        /// <summary>
        /// Walks currentContents in list order, so the result follows grid order rather than click
        /// order. Ids still in the set whose items were filtered out of the current list are left
        /// out.
        /// </summary>
        public List<PolymorphicContentData> SelectedContents
        {
            get
            {
                var selected = new List<PolymorphicContentData>();
                foreach (var content in currentContents)
                {
                    if (selectedContentIds.Contains(content.uniqueName))
                    {
                        selected.Add(content);
                    }
                }
                return selected;
            }
        }
        /// <summary>
        /// Anchor for Shift range selection, as an index into currentContents, where -1 means no
        /// anchor. It is a position, so after the list changes it can point at a different item;
        /// SelectContent bounds-checks it before use.
        /// </summary>
        private int lastClickedIndex = -1;

        // AI検索スコアの取得関数（uniqueName → スコア、スコアがなければ null）
        public Func<string, float?> GetSemanticScore { get; set; }

        // ポインタイベントドラッグ検出状態
        private bool isPointerDown;
        /// <summary>
        /// The press state is shared by every container. pointerDownContent records which container
        /// the left press began on, so move and up events from other containers are ignored.
        /// DragThreshold is in panel pixels.
        /// </summary>
        private Vector2 pointerDownPos;
        private PolymorphicContentData pointerDownContent;
        private Texture2D pointerDownTexture;
        private const float DragThreshold = 8f;

        /// <summary>
        /// OnThumbnailClicked fires for an unmodified left click and from ClickAt. The right-click
        /// and drag events pass the pointer position in panel coordinates.
        /// </summary>
        public event Action<PolymorphicContentData> OnThumbnailClicked;
        public event Action<PolymorphicContentData, Vector2> OnThumbnailRightClicked;
        public event Action<PolymorphicContentData, Vector2, Texture2D> OnThumbnailDragStarted;
        public event Action OnDisplayUpdated;
        public event Action OnSelectionChanged;

        /// <summary>
        /// 現在のサムネイルサイズを取得
        /// </summary>
        public float GetThumbnailWidth() => DefaultThumbnailSize * thumbnailScale;

        /// <summary>
        /// 現在のサムネイルの高さ（ラベル含む）を取得
        /// </summary>
        public float GetThumbnailHeight() => (DefaultThumbnailSize * thumbnailScale) + LabelHeight;

        /// <summary>
        /// Only stores references. Layout, tooltip and event registration happen later in
        /// Initialize.
        /// </summary>
        public MediaBrowserThumbnailGrid(
            MediaBrowserView view,
            VisualElement root,
            ScrollView thumbnailGrid,
            HapThumbnailFactory hapThumbnailFactory,
            VideoThumbnailFactory videoThumbnailFactory,
            ShaderThumbnailFactory shaderThumbnailFactory)
        {
            this.view = view;
            this.root = root;
            this.thumbnailGrid = thumbnailGrid;
            this.thumbnailContainer = thumbnailGrid.contentContainer;
            this.hapThumbnailFactory = hapThumbnailFactory;
            this.videoThumbnailFactory = videoThumbnailFactory;
            this.shaderThumbnailFactory = shaderThumbnailFactory;
        }

        /// <summary>
        /// Takes the optional page controls and registers the grid-level callbacks. The buttons and
        /// label may be null, and each use of them is null-checked.
        /// </summary>
        public void Initialize(Button prevButton, Button nextButton, Label pageLbl)
        {
            this.prevPageButton = prevButton;
            this.nextPageButton = nextButton;
            this.pageLabel = pageLbl;

            // サムネイルコンテナのレイアウト設定
            thumbnailContainer.style.flexDirection = FlexDirection.Row;
            // Row direction with wrapping makes the fixed-size containers flow left to right and
            // break into new rows at the scroll view's width.
            thumbnailContainer.style.flexWrap = Wrap.Wrap;

            // スクロールビューの設定
            thumbnailGrid.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;

            // ツールチップラベル作成
            CreateTooltip();

            // ページネーションイベント登録
            prevPageButton?.RegisterCallback<ClickEvent>(evt => ChangePage(-1));
            // Both buttons go through ChangePage, which clamps the page and does nothing at either
            // end.
            nextPageButton?.RegisterCallback<ClickEvent>(evt => ChangePage(1));

            // グリッド内ドラッグ並び替え（PointerMove → 挿入位置インジケータ / PointerUp → 確定）
            thumbnailGrid.RegisterCallback<PointerMoveEvent>(OnGridPointerMoveForReorder);
            // The reorder handlers sit on the scroll view rather than on each thumbnail, so the
            // gaps between thumbnails still update and drop. Leaving the grid hides the indicator,
            // so a stale line does not stay visible.
            thumbnailGrid.RegisterCallback<PointerUpEvent>(OnGridPointerUpForReorder);
            thumbnailGrid.RegisterCallback<PointerLeaveEvent>(e => HideReorderIndicator());
        }

        /// <summary>
        /// Builds one shared, absolutely positioned tooltip on root, hidden until a thumbnail is
        /// entered. PickingMode.Ignore keeps the label from taking pointer hits, which would
        /// otherwise fire MouseLeave on the thumbnail underneath it.
        /// </summary>
        private void CreateTooltip()
        {
            tooltipLabel = new Label();
            tooltipLabel.style.position = Position.Absolute;
            tooltipLabel.style.backgroundColor = new Color(0.1f, 0.1f, 0.1f, 0.9f);
            tooltipLabel.style.color = Color.white;
            tooltipLabel.style.paddingLeft = 8;
            tooltipLabel.style.paddingRight = 8;
            tooltipLabel.style.paddingTop = 4;
            tooltipLabel.style.paddingBottom = 4;
            tooltipLabel.style.borderTopLeftRadius = 4;
            tooltipLabel.style.borderTopRightRadius = 4;
            tooltipLabel.style.borderBottomLeftRadius = 4;
            tooltipLabel.style.borderBottomRightRadius = 4;
            tooltipLabel.style.display = DisplayStyle.None;
            tooltipLabel.pickingMode = PickingMode.Ignore;
            root.Add(tooltipLabel);
        }

        // ===== 選択管理 =====

        /// <summary>
        /// 全選択解除
        /// </summary>
        public void ClearSelection()
        {
            // Also drops the Shift anchor, so the next Shift+click without an anchor falls through
            // to a plain or Ctrl click.
            selectedContentIds.Clear();
            lastClickedIndex = -1;
            UpdateSelectionVisuals();
            OnSelectionChanged?.Invoke();
        }

        /// <summary>
        /// 指定コンテンツの選択処理（通常クリック/Ctrl/Shift）
        /// </summary>
        public void SelectContent(PolymorphicContentData content, bool ctrlHeld, bool shiftHeld)
        {
            // Items not in the current list are ignored, and the selection stays unchanged.
            int currentIndex = currentContents.IndexOf(content);
            if (currentIndex < 0) return;

            // Shift needs a valid anchor, otherwise handling falls through to Ctrl or a plain
            // click. The anchor is not moved here, so repeated Shift+clicks extend from the same
            // item. Example: with anchor 2, Shift+click 5 selects 2–5; a following Shift+click 0
            // clears and selects 0–2. With Ctrl also held, the range is added to the existing
            // selection.
            if (shiftHeld && lastClickedIndex >= 0 && lastClickedIndex < currentContents.Count)
            {
                // Shift+クリック: 範囲選択
                int start = Mathf.Min(lastClickedIndex, currentIndex);
                int end = Mathf.Max(lastClickedIndex, currentIndex);
                if (!ctrlHeld)
                {
                    selectedContentIds.Clear();
                }
                // The range is inclusive at both ends and spans whole-list indices, so it can
                // select items on pages that are not shown.
                for (int i = start; i <= end; i++)
                {
                    selectedContentIds.Add(currentContents[i].uniqueName);
                }
            }
            else if (ctrlHeld)
            {
                // Ctrl+クリック: トグル追加
                if (selectedContentIds.Contains(content.uniqueName))
                {
                    selectedContentIds.Remove(content.uniqueName);
                }
                else
                {
                    selectedContentIds.Add(content.uniqueName);
                }
                // The anchor moves even when the click deselects the item.
                lastClickedIndex = currentIndex;
            }
            else
            {
                // 通常クリック: 単一選択（選択済みでも1つだけ選択に戻す）
                selectedContentIds.Clear();
                // A plain click replaces the whole selection with this item and makes it the new
                // anchor.
                selectedContentIds.Add(content.uniqueName);
                lastClickedIndex = currentIndex;
            }

            UpdateSelectionVisuals();
            OnSelectionChanged?.Invoke();
        }

        /// <summary>
        /// Recolours existing containers in place instead of rebuilding the page. The colour
        /// precedence must match CreateThumbnail: selected is blue, otherwise in use is red,
        /// otherwise the border is clear.
        /// </summary>
        private void UpdateSelectionVisuals()
        {
            // The class name is the only way thumbnail containers are told apart here. Only the
            // current page's containers exist, so only they are recoloured.
            var containers = thumbnailContainer.Query<VisualElement>(className: "media-thumbnail-container").ToList();
            foreach (var wrapper in containers)
            {
                if (wrapper.userData is PolymorphicContentData wrapperContent)
                {
                    bool isSelected = selectedContentIds.Contains(wrapperContent.uniqueName);
                    bool isInUse = UsedContentIds.Contains(wrapperContent.uniqueName);

                    // Selection takes precedence over the in-use marker, so a selected item in use
                    // shows blue until it is deselected.
                    if (isSelected)
                    {
                        wrapper.style.borderBottomColor = new Color(0.3f, 0.6f, 1.0f, 1.0f);
                        wrapper.style.borderTopColor = new Color(0.3f, 0.6f, 1.0f, 1.0f);
                        wrapper.style.borderLeftColor = new Color(0.3f, 0.6f, 1.0f, 1.0f);
                        wrapper.style.borderRightColor = new Color(0.3f, 0.6f, 1.0f, 1.0f);
                    }
                    else if (isInUse)
                    {
                        wrapper.style.borderBottomColor = Color.red;
                        wrapper.style.borderTopColor = Color.red;
                        wrapper.style.borderLeftColor = Color.red;
                        wrapper.style.borderRightColor = Color.red;
                    }
                    else
                    {
                        wrapper.style.borderBottomColor = Color.clear;
                        wrapper.style.borderTopColor = Color.clear;
                        wrapper.style.borderLeftColor = Color.clear;
                        wrapper.style.borderRightColor = Color.clear;
                    }
                }
            }
        }

        /// <summary>
        /// 選択中コンテンツのサムネイルテクスチャを取得（ドラッグ用、最大3枚）
        /// </summary>
        public List<Texture2D> GetSelectedThumbnailTextures(int maxCount = 3)
        {
            // Each texture is read from disk anew and is not added to activeThumbnailTextures, so
            // UpdateDisplay never destroys these and they stay with the caller. Items without a
            // thumbnail file are skipped, so fewer than maxCount may come back.
            List<Texture2D> result = new List<Texture2D>();
            List<PolymorphicContentData> selected = SelectedContents;
            // Takes the first maxCount selected items in grid order, for example the first 3 of
            // 10.
            for (int i = 0; i < Mathf.Min(selected.Count, maxCount); i++)
            {
                Texture2D tex = LoadThumbnailTexture(selected[i]);
                if (tex != null) result.Add(tex);
            }
            return result;
        }

        /// <summary>
        /// サムネイルサイズ変更 (UI Buttonから)
        /// </summary>
        public void ChangeScale(float delta)
        {
            // Clamped to the 0.4–2.0 range. For example, 1.8 + 0.4 gives 2.0, and 0.4 − 0.2 stays
            // at 0.4.
            thumbnailScale = Mathf.Clamp(thumbnailScale + delta, MinScale, MaxScale);
            ApplyScale();
        }

        /// <summary>
        /// サムネイルサイズリセット
        /// </summary>
        public void ResetScale()
        {
            thumbnailScale = 1.0f;
            ApplyScale();
        }

        /// <summary>
        /// No layout-only resize is done. The whole page is rebuilt with the new size, and every
        /// file thumbnail is reloaded.
        /// </summary>
        private void ApplyScale()
        {
            UpdateDisplay(currentContents);
        }

        /// <summary>
        /// グリッド表示を更新（全項目を保持し、現在ページの分だけ描画する）
        /// </summary>
        public void UpdateDisplay(List<PolymorphicContentData> filteredContents)
        {
            // Keeps the caller's list object itself, and ChangePage, ApplyScale, UpdateThumbnail
            // and the selection code all read it later. Changes the caller makes to that list show
            // on the next redraw.
            currentContents = filteredContents;

            // サムネイルTextureを破棄
            foreach (var tex in activeThumbnailTextures)
            {
                // Only textures loaded by CreateThumbnail for the previous draw are tracked here.
                // Render textures of node items and those from GetSelectedThumbnailTextures are
                // not in this list.
                if (tex != null)
                {
                    UnityEngine.Object.Destroy(tex);
                }
            }
            // Emptied before the rebuild so the new draw tracks only its own textures.
            activeThumbnailTextures.Clear();

            // 既存のサムネイルをクリア
            thumbnailContainer.Clear();

            // 現在ページが総ページ数を超えた場合は補正
            int totalPages = Mathf.Max(1, Mathf.CeilToInt(filteredContents.Count / (float)ItemsPerPage));
            // At least one page, so an empty list shows "1 / 1" and the clamp's upper bound never
            // goes below 0. Example: 130 items give ceil(130 / 64) = 3 pages; if a filter cuts
            // that to 70 items, 2 pages remain, and page index 2 is clamped to 1.
            currentPage = Mathf.Clamp(currentPage, 0, totalPages - 1);

            // 現在のページに表示するコンテンツの範囲を計算
            int startIndex = currentPage * ItemsPerPage;
            // Example: page index 2 of 130 items starts at 128 and ends at min(192, 130) = 130, so
            // only two thumbnails are drawn.
            int endIndex = Mathf.Min(startIndex + ItemsPerPage, filteredContents.Count);

            // スケール適用
            float currentSize = DefaultThumbnailSize * thumbnailScale;

            // 新規描画
            for (int i = startIndex; i < endIndex; i++)
            {
                PolymorphicContentData content = filteredContents[i];
                VisualElement thumbnail = CreateThumbnail(content, currentSize);
                thumbnailContainer.Add(thumbnail);
            }

            // ページネーションのUI更新
            if (pageLabel != null)
            {
                // The label is 1-based, while currentPage is 0-based.
                pageLabel.text = $"{currentPage + 1} / {totalPages}";
            }

            if (prevPageButton != null)
            {
                prevPageButton.SetEnabled(currentPage > 0);
            }

            if (nextPageButton != null)
            {
                nextPageButton.SetEnabled(currentPage < totalPages - 1);
            }

            // Fires after every redraw, including scale changes, page changes and thumbnail
            // refreshes, not only after filtering.
            OnDisplayUpdated?.Invoke();
        }

        /// <summary>
        /// ページを先頭に戻す（フィルタ条件変更時に呼ぶ）
        /// </summary>
        public void ResetPage()
        {
            // Only resets the index and does not redraw. The caller must follow it with
            // UpdateDisplay.
            currentPage = 0;
        }

        private void ChangePage(int delta)
        {
            // Total pages are computed the same way as in UpdateDisplay, with a minimum of 1.
            int totalPages = Mathf.Max(1, Mathf.CeilToInt(currentContents.Count / (float)ItemsPerPage));
            int newPage = Mathf.Clamp(currentPage + delta, 0, totalPages - 1);
            // At the first or last page the clamp returns the same page, and no redraw or scroll
            // happens.
            if (newPage == currentPage) return;

            currentPage = newPage;
            UpdateDisplay(currentContents);

            // スクロール位置をリセット（delta > 0 つまり NextPage の場合は一番上に、
            // delta < 0 つまり PrevPage の場合は一番下に移動）
            if (delta > 0)
            {
                // Moving forward starts the new page at the top.
                thumbnailGrid.scrollOffset = Vector2.zero;
            }
            else
            {
                // Moving back starts at the bottom, using the container's resolved height as the
                // vertical offset, so reading continues from where the earlier page ends.
                thumbnailGrid.scrollOffset = new Vector2(0, thumbnailContainer.resolvedStyle.height);
            }
        }

        /// <summary>
        /// サムネイル要素を作成
        /// </summary>
        private VisualElement CreateThumbnail(PolymorphicContentData content, float size)
        {
            // コンテナ作成
            var container = new VisualElement();
            // This class name is how UpdateSelectionVisuals and GetDisplayedThumbnailContainers
            // find thumbnails, so renaming it breaks both.
            container.AddToClassList("media-thumbnail-container");
            container.style.width = size;
            // Total height is the square image area plus LabelHeight for the name line, matching
            // GetThumbnailHeight.
            container.style.height = size + LabelHeight;
            container.style.marginBottom = 4;
            container.style.marginLeft = 4;
            container.style.marginRight = 4;
            container.style.marginTop = 4;
            // The 3 px border is always present and only its colour changes, so selecting an item
            // does not shift the layout.
            container.style.borderBottomWidth = 3;
            container.style.borderTopWidth = 3;
            container.style.borderLeftWidth = 3;
            container.style.borderRightWidth = 3;
            container.style.flexDirection = FlexDirection.Column;
            container.style.alignItems = Align.FlexStart;

            // 枠線の設定（選択中なら青、Mixer使用中なら赤）
            bool isSelected = selectedContentIds.Contains(content.uniqueName);
            bool isInUse = UsedContentIds.Contains(content.uniqueName);

            // Same colour precedence as UpdateSelectionVisuals, applied when the container is
            // built.
            if (isSelected)
            {
                container.style.borderBottomColor = new Color(0.3f, 0.6f, 1.0f, 1.0f);
                container.style.borderTopColor = new Color(0.3f, 0.6f, 1.0f, 1.0f);
                container.style.borderLeftColor = new Color(0.3f, 0.6f, 1.0f, 1.0f);
                container.style.borderRightColor = new Color(0.3f, 0.6f, 1.0f, 1.0f);
            }
            else if (isInUse)
            {
                container.style.borderBottomColor = Color.red;
                container.style.borderTopColor = Color.red;
                container.style.borderLeftColor = Color.red;
                container.style.borderRightColor = Color.red;
            }
            else
            {
                container.style.borderBottomColor = Color.clear;
                container.style.borderTopColor = Color.clear;
                container.style.borderLeftColor = Color.clear;
                container.style.borderRightColor = Color.clear;
            }

            // サムネイル画像エリア
            var thumb = new VisualElement();
            thumb.AddToClassList("media-thumbnail");
            // Evaluates to 100 percent width only because DefaultThumbnailSize is 100. The image
            // width follows the container, and the height is the scaled size.
            thumb.style.width = Length.Percent(DefaultThumbnailSize);
            thumb.style.height = size;
            thumb.style.flexShrink = 0;

            // Stays null for missing, Spout, NDI and node items, so a drag started on them passes
            // a null texture to OnThumbnailDragStarted.
            Texture2D texture = null;

            // サムネイル読み込み
            if (content.isMissing)
            {
                // The missing check comes first, so a missing item of any type shows the warning
                // and loads no thumbnail.
                thumb.style.backgroundColor = new Color(0.5f, 0, 0, 0.8f);
                var label = new Label("⚠ MISSING");
                label.style.position = Position.Absolute;
                label.style.alignSelf = Align.Center;
                label.style.color = Color.white;
                label.style.fontSize = 14;
                label.style.unityFontStyleAndWeight = FontStyle.Bold;
                label.pickingMode = PickingMode.Ignore;
                thumb.Add(label);
            }
            else if (content.contentType == ContentType.Spout)
            {
                thumb.style.backgroundColor = new Color(0.2f, 0.5f, 0.3f, 1.0f);
                thumb.style.alignItems = Align.Center;
                thumb.style.justifyContent = Justify.Center;
                var label = new Label("SPOUT");
                label.style.color = Color.white;
                label.style.fontSize = 12;
                label.style.unityFontStyleAndWeight = FontStyle.Bold;
                label.pickingMode = PickingMode.Ignore;
                thumb.Add(label);
            }
            else if (content.contentType == ContentType.NDI)
            {
                thumb.style.backgroundColor = new Color(0.3f, 0.2f, 0.5f, 1.0f);
                thumb.style.alignItems = Align.Center;
                thumb.style.justifyContent = Justify.Center;
                var label = new Label("NDI");
                label.style.color = Color.white;
                label.style.fontSize = 12;
                label.style.unityFontStyleAndWeight = FontStyle.Bold;
                label.pickingMode = PickingMode.Ignore;
                thumb.Add(label);
            }
            else if (content is NodeContent nodeContent && nodeContent.renderTexture != null)
            {
                // Uses the preview texture when present and otherwise the render texture. The
                // choice is made once, when the container is built.
                RenderTexture rt = nodeContent.previewTexture != null ? nodeContent.previewTexture : nodeContent.renderTexture;
                thumb.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(rt));
                // Node は連続更新のため、定期的に再代入して最新フレームを反映
                thumb.schedule.Execute(() =>
                {
                    // Re-assigned every 100 ms so the UI shows the current frame of the
                    // continuously updated render texture.
                    if (rt != null)
                    {
                        thumb.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(rt));
                    }
                }).Every(100);
            }
            else
            {
                // サムネイルファイル読み込み
                texture = LoadThumbnailTexture(content);
                // Only file-loaded textures are tracked, so the next UpdateDisplay destroys them.
                if (texture != null)
                {
                    thumb.style.backgroundImage = new StyleBackground(texture);
                    activeThumbnailTextures.Add(texture);
                }
            }

            // コーデック判定バッジ（右上）
            if (!content.isMissing && ContentClassifier.IsVideoFamily(content.contentType))
            {
                // The badge appears only for video-family items that are not missing, and only
                // when the codec description asks for one.
                var codecInfo = ContentClassifier.DescribeCodecSupport(content.CodecName, content.SourceFilePath);
                if (codecInfo.HasBadge)
                {
                    thumb.Add(CreateCodecBadge(codecInfo.Tier));
                }
            }

            // ファイル名ラベル
            string fileName = GetFileName(content);
            // The same name is reused as the first line of the tooltip.
            var nameLabel = new Label(fileName);
            nameLabel.AddToClassList("media-thumbnail-label");
            nameLabel.style.width = Length.Percent(DefaultThumbnailSize);
            nameLabel.style.overflow = Overflow.Hidden;
            nameLabel.style.textOverflow = TextOverflow.Ellipsis;
            nameLabel.style.whiteSpace = WhiteSpace.NoWrap;
            nameLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            nameLabel.style.fontSize = 12;
            nameLabel.style.color = Color.white;

            container.Add(thumb);
            container.Add(nameLabel);
            // userData links the container back to its content. Selection recolouring, reorder
            // anchor resolution and GetDisplayedThumbnailContainers all depend on it.
            container.userData = content;

            // ツールチップイベント
            RegisterTooltipEvents(container, content, fileName);

            // ポインタイベント: ドラッグ検出と選択処理

            container.RegisterCallback<PointerDownEvent>(evt =>
            {
                // A left press only records state, and selection waits for release. Pressing an
                // already selected item and dragging therefore keeps the whole multi-selection
                // instead of collapsing it to one item.
                if (evt.button == 0) // 左クリック
                {
                    // The texture recorded here is the one handed to OnThumbnailDragStarted if the
                    // press turns into a drag.
                    isPointerDown = true;
                    pointerDownPos = evt.position;
                    pointerDownContent = content;
                    pointerDownTexture = texture;

                    // 親のスクロールビューにドラッグを奪われないよう、自身でポインタをキャプチャする
                    PointerCaptureHelper.CapturePointer(container, evt.pointerId);

                    // スクロールビュー等の親へバブリングさせない
                    evt.StopPropagation();
                }
                else if (evt.button == 1) // 右クリック
                {
                    // A right press reports at once and does not touch selection or the shared
                    // press state.
                    OnThumbnailRightClicked?.Invoke(content, evt.position);
                    evt.StopPropagation();
                }
            });

            // Moves count only while a left press that started on this same container is active.
            container.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (!isPointerDown || pointerDownContent != content) return;

                // 左ボタンが押されていなければリセット
                if ((evt.pressedButtons & 1) == 0)
                {
                    // The left button is already up without a matching up event on this container,
                    // so the press is abandoned and capture released.
                    ClearPointerDown();
                    if (PointerCaptureHelper.HasPointerCapture(container, evt.pointerId))
                    {
                        PointerCaptureHelper.ReleasePointer(container, evt.pointerId);
                    }
                    return;
                }

                // 移動距離がしきい値を超えたらドラッグ開始
                Vector2 delta = (Vector2)evt.position - pointerDownPos;
                // Euclidean distance from the press point. A move of (6, 6) is about 8.49 px and
                // starts a drag, while (5, 6) is about 7.81 px and does not.
                if (delta.magnitude > DragThreshold)
                {
                    // Clearing the flag makes the later up event count as no click.
                    // pointerDownContent stays set until the next press.
                    isPointerDown = false;

                    if (PointerCaptureHelper.HasPointerCapture(container, evt.pointerId))
                    {
                        PointerCaptureHelper.ReleasePointer(container, evt.pointerId);
                    }

                    // ドラッグ開始時にこのコンテンツが未選択なら選択する
                    if (!selectedContentIds.Contains(content.uniqueName))
                    {
                        // Dragging an unselected item replaces the selection with it, while
                        // dragging a selected item keeps the current multi-selection.
                        selectedContentIds.Clear();
                        selectedContentIds.Add(content.uniqueName);
                        lastClickedIndex = currentContents.IndexOf(content);
                        UpdateSelectionVisuals();
                    }

                    // Hands the drag to subscribers with the current pointer position and the
                    // texture recorded at press time.
                    OnThumbnailDragStarted?.Invoke(content, evt.position, pointerDownTexture);
                }
            });

            container.RegisterCallback<PointerUpEvent>(evt =>
            {
                // Up events from other buttons are ignored, so right-click handling stays in the
                // down callback.
                if (evt.button != 0) return; // 左クリックのみ判定

                // 押下直後に離された場合は単一クリック
                bool wasClick = isPointerDown && pointerDownContent == content;
                // The Command key counts as Ctrl.
                bool ctrl = evt.ctrlKey || evt.commandKey;
                bool shift = evt.shiftKey;

                // Reset before the click is handled, so a later move cannot start a drag from this
                // press.
                isPointerDown = false;
                if (PointerCaptureHelper.HasPointerCapture(container, evt.pointerId))
                {
                    PointerCaptureHelper.ReleasePointer(container, evt.pointerId);
                }

                // True only when the press began on this container and no drag started since then.
                if (wasClick)
                {
                    SelectContent(content, ctrl, shift);

                    // 修飾キーなしのクリック時はプレビュー用シグナルを発行する
                    if (!ctrl && !shift)
                    {
                        // Only an unmodified click fires this event. Ctrl and Shift clicks change
                        // the selection only.
                        OnThumbnailClicked?.Invoke(content);
                    }
                }
            });

            // ポインタキャプチャが失われた場合でも、ドラッグ状態を確実にリセットする
            container.RegisterCallback<PointerCaptureOutEvent>(evt =>
            {
                // Checked against this container's content, so capture lost by another container
                // cannot clear an unrelated press.
                if (isPointerDown && pointerDownContent == content)
                {
                    ClearPointerDown();
                }
            });

            return container;
        }

        /// <summary>
        /// Clears all three parts of the press state together, so a stale content or texture cannot
        /// leak into the next drag.
        /// </summary>
        private void ClearPointerDown()
        {
            isPointerDown = false;
            pointerDownContent = null;
            pointerDownTexture = null;
        }

        /// <summary>
        /// コーデック判定バッジ（右上の小さな色付き記号ラベル）を作成
        /// </summary>
        private VisualElement CreateCodecBadge(CodecSupportTier tier)
        {
            // Unsupported shows ✕ on red, and any other tier that has a badge shows ⚠ on yellow.
            bool isUnsupported = tier == CodecSupportTier.Unsupported;
            var badge = new Label(isUnsupported ? "✕" : "⚠");
            badge.pickingMode = PickingMode.Ignore;
            badge.style.position = Position.Absolute;
            badge.style.top = 2;
            badge.style.right = 2;
            badge.style.color = Color.white;
            badge.style.fontSize = 11;
            badge.style.unityFontStyleAndWeight = FontStyle.Bold;
            badge.style.unityTextAlign = TextAnchor.MiddleCenter;
            badge.style.paddingLeft = 3;
            badge.style.paddingRight = 3;
            badge.style.backgroundColor = isUnsupported ? UnsupportedBadgeColor : CautionBadgeColor;
            badge.style.borderTopLeftRadius = 3;
            badge.style.borderTopRightRadius = 3;
            badge.style.borderBottomLeftRadius = 3;
            badge.style.borderBottomRightRadius = 3;
            return badge;
        }

        /// <summary>
        /// All containers share the one tooltip label, so only the last entered thumbnail's text is
        /// ever visible.
        /// </summary>
        private void RegisterTooltipEvents(VisualElement container, PolymorphicContentData content, string fileName)
        {
            container.RegisterCallback<MouseEnterEvent>(evt =>
            {
                // The text is rebuilt on each enter, so a semantic score or metadata that changed
                // since the redraw is picked up.
                tooltipLabel.text = BuildTooltipText(content, fileName);
                tooltipLabel.style.display = DisplayStyle.Flex;
            });

            container.RegisterCallback<MouseMoveEvent>(evt =>
            {
                // 要素の上端中央に表示
                var rect = (evt.currentTarget as VisualElement).worldBound;
                var viewportRect = root.worldBound;

                // Converts panel coordinates to root-local ones by subtracting root's origin.
                // Example: a container at x 300, width 100, with root at x 50, gives left 300 − 50
                // + 50 = 300. The tooltip's left edge, not its centre, sits at the container's
                // centre.
                tooltipLabel.style.left = rect.x - viewportRect.x + rect.width / 2;
                tooltipLabel.style.top = rect.y - viewportRect.y;
            });

            container.RegisterCallback<MouseLeaveEvent>(evt =>
            {
                tooltipLabel.style.display = DisplayStyle.None;
            });
        }

        /// <summary>
        /// ツールチップ本文を構築（ファイル名＋動画コンテンツならコーデック判定・メタ情報＋AIスコア）
        /// </summary>
        private string BuildTooltipText(PolymorphicContentData content, string fileName)
        {
            // The file name is always the first line, and each optional part adds its own line.
            var sb = new StringBuilder();
            sb.Append(fileName);

            if (!content.isMissing && ContentClassifier.IsVideoFamily(content.contentType))
            {
                // コーデック判定
                var codecInfo = ContentClassifier.DescribeCodecSupport(content.CodecName, content.SourceFilePath);
                // For non-missing video items the codec line is always added, while the metadata
                // and reason lines appear only when non-empty.
                sb.Append('\n').Append(codecInfo.DisplayName);

                // 解像度 / FPS / 再生時間（あるものだけ）
                string meta = BuildVideoMetaLine(content);
                if (!string.IsNullOrEmpty(meta))
                {
                    sb.Append('\n').Append(meta);
                }

                if (!string.IsNullOrEmpty(codecInfo.Reason))
                {
                    sb.Append('\n').Append(codecInfo.Reason);
                }
            }

            // AI検索スコア表示（スコアがある時だけ）
            var score = GetSemanticScore?.Invoke(content.uniqueName);
            // The score line is added only when GetSemanticScore is set and returns a value. F2
            // formatting turns 0.8765 into "0.88".
            if (score.HasValue)
            {
                sb.Append('\n').Append($"sim: {score.Value:F2}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// 動画メタ情報（WxH / FPS / 再生時間）を構築（取得済みの項目のみ連結）
        /// </summary>
        private static string BuildVideoMetaLine(PolymorphicContentData content)
        {
            // Each part is added only when its value is positive, and the parts are joined with "
            // · ". With no known values the result is empty and the tooltip skips the line.
            var parts = new List<string>();
            if (content.VideoWidth > 0 && content.VideoHeight > 0)
            {
                parts.Add($"{content.VideoWidth}x{content.VideoHeight}");
            }
            if (content.VideoFps > 0f)
            {
                // The "0.##" format drops trailing zeros, so 30 becomes "30fps" and 29.97 becomes
                // "29.97fps".
                parts.Add($"{content.VideoFps:0.##}fps");
            }
            if (content.VideoDurationMs > 0)
            {
                // Example: 3 909 000 ms is 1 h 5 min 9 s and shows as "1:05:09", while 65 000 ms
                // shows as "1:05". Whole hours are taken from TotalHours, so durations over a day
                // still count up in hours.
                var ts = TimeSpan.FromMilliseconds(content.VideoDurationMs);
                // 1 時間以上なら H:MM:SS、未満なら M:SS で表示する
                parts.Add(ts.TotalHours >= 1d
                    ? $"{(int)ts.TotalHours}:{ts.Minutes:00}:{ts.Seconds:00}"
                    : $"{ts.Minutes}:{ts.Seconds:00}");
            }
            // Example result: "1920x1080 · 29.97fps · 1:05:09".
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// サムネイル更新
        /// </summary>
        public async void UpdateThumbnail(PolymorphicContentData content)
        {
            // The caller does not await this method. The redraw happens after the factory
            // finishes, on whichever page is current at that point.
            Debug.Log($"Updating thumbnail: {content.uniqueName}");

            if (content.contentType == ContentType.Hap)
            {
                var hapContent = content as HapContent;
                // Hap and video items move their thumbnail frame forward by 5 before regenerating,
                // so each call captures a later frame. Shader items are regenerated without a
                // frame change.
                hapContent.thumFrame += 5;
                await hapThumbnailFactory.Create(hapContent);
            }
            else if (content.contentType == ContentType.Video)
            {
                var videoContent = content as VideoContent;
                videoContent.thumFrame += 5;
                await videoThumbnailFactory.Create(videoContent);
            }
            else if (content.contentType == ContentType.Shader)
            {
                var shaderContent = content as ShaderContent;
                await shaderThumbnailFactory.Create(shaderContent);
            }
            else
            {
                // Other content types return without a redraw.
                Debug.Log("This content type doesn't support thumbnail update");
                return;
            }

            // サムネイル更新後に再表示
            UpdateDisplay(currentContents);
        }

        /// <summary>
        /// サムネイルテクスチャをファイルから読み込む
        /// </summary>
        private Texture2D LoadThumbnailTexture(PolymorphicContentData content)
        {
            // Spout/NDIはサムネイル不要
            if (content.contentType == ContentType.Spout || content.contentType == ContentType.NDI)
            {
                // Spout and NDI have no thumbnail file, and CreateThumbnail draws a coloured label
                // for them instead.
                return null;
            }

            string thumbnailPath = GetThumbnailPath(content);

            // A missing file gives null, and the item is drawn without a background image.
            if (File.Exists(thumbnailPath))
            {
                // The 2×2 size is only a placeholder, because LoadImage resizes the texture to the
                // decoded image. The caller owns the returned texture and must destroy it.
                var thumbnailTexture = new Texture2D(2, 2);
                var thumbnailBytes = File.ReadAllBytes(thumbnailPath);
                thumbnailTexture.LoadImage(thumbnailBytes);

                return thumbnailTexture;
            }

            return null;
        }

        /// <summary>
        /// サムネイルパスを取得
        /// </summary>
        private string GetThumbnailPath(PolymorphicContentData content)
        {
            // Falls back to the item's uniqueName plus ".jpg" when no thumbnail path is stored.
            string path = content.thumbnailPath;
            if (string.IsNullOrEmpty(path))
            {
                path = content.uniqueName + ".jpg"; // デフォルトファイル名
            }

            // Absolute paths are used unchanged.
            if (Path.IsPathRooted(path))
            {
                return path;
            }

            // Relative paths are joined by plain string concatenation, so the folder value must
            // already end with a separator. Example: "abc" becomes "abc.jpg", and then the
            // thumbnail folder followed by "abc.jpg".
            return ContentPathManager.thumbnailFolder + path;
        }

        /// <summary>
        /// コンテンツからファイル名を取得
        /// </summary>
        private string GetFileName(PolymorphicContentData contentData)
        {
            // Arms are tested top to bottom and the first matching type wins. File-based types
            // show the file name without its extension, so "clips/intro.mov" shows "intro".
            // Unlisted types fall back to uniqueName, or to "Unknown" when that is null.
            return contentData switch
            {
                ExternalVideoContent content => content.sourceName,
                NDIContent content => content.ndiName,
                NodeContent content => content.displayName ?? content.uniqueName,
                HapContent content => Path.GetFileNameWithoutExtension(content.filePath),
                VideoContent content => Path.GetFileNameWithoutExtension(content.filePath),
                VLCContent content => Path.GetFileNameWithoutExtension(content.filePath),
                ImageContent content => Path.GetFileNameWithoutExtension(content.filePath),
                ShaderContent content => Path.GetFileNameWithoutExtension(content.filePath),
                TempContent content => Path.GetFileNameWithoutExtension(content.filePath),
                _ => contentData.uniqueName ?? "Unknown"
            };
        }

        // ===== グリッド内ドラッグ並び替え =====

        /// <summary>
        /// グリッド上の PointerMove: 並び替えドラッグ中のみ挿入位置インジケータを更新する
        /// </summary>
        private void OnGridPointerMoveForReorder(PointerMoveEvent evt)
        {
            // The indicator is shown only while the view reports a content drag and a folder that
            // can be reordered, and it is hidden on every other move.
            if (!view.IsContentDragging || !view.TryGetReorderableFolder(out _))
            {
                HideReorderIndicator();
                return;
            }

            ShowReorderIndicatorAt(evt.position);
        }

        /// <summary>
        /// グリッド上の PointerUp: 並び替えドラッグなら、挿入位置を確定してドロップを処理する
        /// </summary>
        private void OnGridPointerUpForReorder(PointerUpEvent evt)
        {
            // Pointer-ups that are not content drags are left alone, and the indicator is not
            // touched.
            if (!view.IsContentDragging) return;

            if (!view.TryGetReorderableFolder(out VirtualFolder destFolder))
            {
                HideReorderIndicator();
                return;
            }

            // The anchor is resolved from the drop position before the indicator is hidden. A null
            // anchor means the dropped items go at the end.
            PolymorphicContentData targetContent = ResolveInsertAnchor(evt.position);
            HideReorderIndicator();

            view.HandleGridReorderDrop(destFolder, targetContent);
        }

        /// <summary>
        /// 表示中のサムネイルコンテナ一覧を取得する
        /// </summary>
        private List<VisualElement> GetDisplayedThumbnailContainers()
        {
            // Only direct children of the content container count, so labels and images inside a
            // thumbnail are never picked.
            var result = new List<VisualElement>();
            foreach (var child in thumbnailContainer.Children())
            {
                // Both the class and content in userData are required, matching what
                // ResolveInsertAnchor later reads back.
                if (child.ClassListContains("media-thumbnail-container") && child.userData is PolymorphicContentData)
                {
                    result.Add(child);
                }
            }
            return result;
        }

        /// <summary>
        /// パネル座標から最も近いコンテナと「後ろか前か」を解決する
        /// </summary>
        private bool ResolveNearest(Vector2 panelPos, List<VisualElement> containers, out VisualElement nearest, out bool after)
        {
            // Picks the container whose centre is closest to the pointer, by squared distance,
            // since only comparisons are needed and no square root is taken.
            nearest = null;
            after = false;
            float minDistanceSqr = float.MaxValue;

            foreach (var container in containers)
            {
                Rect rect = container.worldBound;
                float centerX = rect.x + rect.width / 2f;
                float centerY = rect.y + rect.height / 2f;
                float dx = centerX - panelPos.x;
                float dy = centerY - panelPos.y;
                float distSqr = dx * dx + dy * dy;

                // Strictly less, so on a tie the earlier container in child order wins.
                if (distSqr < minDistanceSqr)
                {
                    minDistanceSqr = distSqr;
                    nearest = container;
                    // Before or after is decided only by the horizontal side of the nearest
                    // centre. A pointer right of the centre inserts after that item, even when it
                    // is slightly above or below it.
                    after = panelPos.x > centerX;
                }
            }

            // False only when no containers were given.
            return nearest != null;
        }

        /// <summary>
        /// パネル座標（ポインタ位置）から挿入アンカーのコンテンツを解決する
        /// （最も近い項目の前/後を判定し、挿入先インデックスに来る実在項目を返す）
        /// </summary>
        private PolymorphicContentData ResolveInsertAnchor(Vector2 panelPos)
        {
            // With no thumbnails on the page there is no anchor, and the drop appends.
            var containers = GetDisplayedThumbnailContainers();
            if (containers.Count == 0) return null;

            if (!ResolveNearest(panelPos, containers, out VisualElement nearest, out bool after)) return null;

            // The nearest container's position is looked up in the whole list, so the insert index
            // is global across pages, not page-relative.
            var nearestContent = nearest.userData as PolymorphicContentData;
            int nearestIndex = currentContents.IndexOf(nearestContent);
            if (nearestIndex < 0) return null;

            // 挿入先インデックス = 後ろなら +1 / 前ならそのまま
            int insertIndex = after ? nearestIndex + 1 : nearestIndex;

            // 挿入位置以降で、ドラッグ中でない実在項目（＝挿入後の挿入先インデックスに来る項目）を返す
            var draggingIds = new HashSet<string>();
            // Dragged items are skipped because they leave their old positions. The anchor is the
            // first non-dragged item at or after the insert index, which is the item the drop
            // should land before. Example with A B C D and B dragged: right of B gives index 2, so
            // C; left of B gives index 1, skips B, so C; right of D gives index 4, so null and an
            // append.
            foreach (var content in view.DraggingContents)
            {
                draggingIds.Add(content.uniqueName);
            }
            for (int i = insertIndex; i < currentContents.Count; i++)
            {
                if (!draggingIds.Contains(currentContents[i].uniqueName))
                {
                    return currentContents[i];
                }
            }

            // 末尾側が全てドラッグ中のみ → 末尾追加
            return null;
        }

        /// <summary>
        /// 挿入位置インジケータ（細い青線）を確保する
        /// </summary>
        private void EnsureReorderIndicator()
        {
            // Created lazily on the first show and then reused, so repeated moves do not add new
            // elements.
            if (reorderIndicator != null) return;

            reorderIndicator = new VisualElement();
            reorderIndicator.style.position = Position.Absolute;
            reorderIndicator.style.width = 2;
            reorderIndicator.style.backgroundColor = new Color(0.3f, 0.6f, 1.0f, 1.0f);
            // ヒットテストから除外する
            reorderIndicator.pickingMode = PickingMode.Ignore;
            reorderIndicator.style.display = DisplayStyle.None;
            // Added to root rather than the content container, so page redraws do not remove it.
            // PickingMode.Ignore keeps it from taking the pointer events the grid handlers need.
            root.Add(reorderIndicator);
        }

        /// <summary>
        /// パネル座標（ポインタ位置）から最も近いサムネイルの前/後にインジケータを表示する
        /// </summary>
        private void ShowReorderIndicatorAt(Vector2 panelPos)
        {
            // An empty page has nothing to point at, so the indicator is hidden.
            var containers = GetDisplayedThumbnailContainers();
            if (containers.Count == 0)
            {
                HideReorderIndicator();
                return;
            }

            if (!ResolveNearest(panelPos, containers, out VisualElement nearest, out bool after))
            {
                HideReorderIndicator();
                return;
            }
            // Created here rather than in Initialize, so the first valid move adds it.
            EnsureReorderIndicator();

            Rect rect = nearest.worldBound;
            Rect rootRect = root.worldBound;

            // パネル座標 → root ローカル座標への変換（左辺 or 右辺）
            float localX = (after ? rect.xMax : rect.xMin) - rootRect.x;

            // Placed on the nearest container's right edge when inserting after it, otherwise on
            // its left edge. The −1 centres the 2 px line on that edge, and its height matches the
            // container.
            reorderIndicator.style.left = localX - 1;
            reorderIndicator.style.top = rect.y - rootRect.y;
            reorderIndicator.style.height = rect.height;
            reorderIndicator.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// 挿入位置インジケータを非表示にする
        /// </summary>
        private void HideReorderIndicator()
        {
            // Safe to call before the indicator exists, since it only hides an existing one.
            if (reorderIndicator != null)
            {
                reorderIndicator.style.display = DisplayStyle.None;
            }
        }

        // ========================================
        // グリッドナビゲーション
        // ========================================

        /// <summary>
        /// グリッド上の指定位置にあるサムネイルをクリックする
        /// </summary>
        public void ClickAt(int row, int col)
        {
            // Maps a row and column onto the current page using GridColumns. Example: page index
            // 1, row 2, column 3 gives 64 + 2 × 8 + 3 = 83. It fires OnThumbnailClicked only and
            // leaves the selection unchanged.
            int linearPos = row * GridColumns + col;

            // 現在ページ内の位置からコンテンツのインデックスを計算する
            int globalIndex = currentPage * ItemsPerPage + linearPos;
            // Positions beyond the list, such as empty cells on the last page, only log.
            if (globalIndex >= 0 && globalIndex < currentContents.Count)
            {
                var content = currentContents[globalIndex];
                OnThumbnailClicked?.Invoke(content);
                UnityEngine.Debug.Log($"[ThumbnailGrid] ClickAt({row}, {col}) → {content.uniqueName}");
            }
            else
            {
                UnityEngine.Debug.Log($"[ThumbnailGrid] ClickAt({row}, {col}) → No content at this position");
            }
        }

        /// <summary>
        /// 前のページへ移動
        /// </summary>
        public void PrevPage()
        {
            // Same path as the previous and next buttons, including the clamp and the scroll
            // reset.
            ChangePage(-1);
        }

        /// <summary>
        /// 次のページへ移動
        /// </summary>
        public void NextPage()
        {
            ChangePage(1);
        }

        // コーデックバッジの背景色（警告: 黄 / 非対応: 赤、視認性優先で不透明気味）
        private static readonly Color CautionBadgeColor = new Color(0.85f, 0.6f, 0.1f, 0.95f);
        /// <summary>
        /// Badge background colours for CreateCodecBadge: yellow for caution and red for
        /// unsupported, both nearly opaque.
        /// </summary>
        private static readonly Color UnsupportedBadgeColor = new Color(0.75f, 0.15f, 0.15f, 0.95f);
    }
}
