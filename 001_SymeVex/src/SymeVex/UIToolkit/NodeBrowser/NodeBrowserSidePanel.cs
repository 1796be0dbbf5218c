/*
 * Builds a right-side panel with a collapse header, a search field, a hint label, category chip
 * buttons and a scrolling grid of node tiles. The chips come from NodeLibrary.OrderedCategories.
 * Clicking a chip clears the search and shows that category's visible nodes. Typing a query
 * deselects the category, remembers it in lastCategory, and lists matches from all categories.
 * While attached to a panel, it listens to NodeLibrary.OnLibraryChanged and merges bursts of
 * changes into one scheduled chip rebuild. Collapsing shrinks the panel to a thin strip and moves
 * the editor's pannable area and minimap to match.
 */
using System.Collections.Generic;
using SymeVex.UIToolkit.NodeThumbnail;
using SymeVex.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit.NodeBrowser
{
    /// <summary>
    /// 右に常駐するノードブラウザ本体（サムネイル付きタイル）。
    /// </summary>
    public class NodeBrowserSidePanel : VisualElement
    {
        public const int Width = 300;
        public const int MinimapMargin = 10;
        private const int CollapsedWidth = 26; // 折りたたみ時の幅（矢印ボタンが見える幅）
        private const int TileHeight = 96;
        private const int CaptionFont = 14;
        /// <summary>
        /// Caps the tiles listed for a search; per-word existence checks use a limit of 1 instead.
        /// </summary>
        private const int MaxSearchResults = 200; // 全カテゴリ横断検索の上限

        /// <summary>
        /// May be null; it is passed unchanged to NodeTile.Create for every tile.
        /// </summary>
        private readonly NodeThumbnailDatabase db;
        private VisualElement content;
        private VisualElement chips;
        private ScrollView grid;
        private TextField searchField;
        private Label searchHint;
        private Button collapseBtn;
        private bool collapsed;

        /// <summary>
        /// HighlightCategories colours the chip whose key equals this, so null leaves every chip
        /// unselected.
        /// </summary>
        private string activeCategory; // null=検索結果表示中
        private string lastCategory;   // 検索解除時に戻す
        private bool categoriesDirty;  // 登録のたびの全チップ再構築を集約（次フレームに1回だけ再構築）
        /// <summary>
        /// Keyed by category name; cleared and refilled together with the chip row on every
        /// rebuild.
        /// </summary>
        private readonly Dictionary<string, Button> catButtons = new Dictionary<string, Button>();

        public NodeBrowserSidePanel(NodeThumbnailDatabase database)
        {
            db = database;

            style.flexDirection = FlexDirection.Column;
            style.width = Width;
            style.backgroundColor = new Color(0.03f, 0.03f, 0.04f);
            style.borderLeftWidth = 1f;
            style.borderLeftColor = new Color(0.30f, 0.30f, 0.34f);

            // The header is added first so it sits above the content; BuildContent ends by calling
            // RebuildChips, which needs searchField and grid to exist.
            BuildHeader();
            BuildContent();

            // The handler is registered only while the panel is attached; detaching removes it,
            // and re-attaching adds it again.
            RegisterCallback<AttachToPanelEvent>(_ => NodeLibrary.OnLibraryChanged += OnLibraryChanged);
            RegisterCallback<DetachFromPanelEvent>(_ => NodeLibrary.OnLibraryChanged -= OnLibraryChanged);
        }

        // -------------------------------------------------------------- collapse header
        private void BuildHeader()
        {
            var header = new VisualElement();
            header.style.flexDirection = FlexDirection.Row;
            header.style.height = 24;
            header.style.flexShrink = 0;
            header.style.alignItems = Align.Center;
            header.style.justifyContent = Justify.FlexEnd;
            header.style.borderBottomWidth = 1f;
            header.style.borderBottomColor = new Color(0.22f, 0.22f, 0.26f);

            // Starts as "▶" because the panel starts expanded; ToggleCollapse swaps the arrow.
            collapseBtn = new Button(ToggleCollapse) { text = "▶" };
            collapseBtn.style.width = 22;
            collapseBtn.style.height = 18;
            collapseBtn.style.marginRight = 2;
            collapseBtn.style.fontSize = 11;
            collapseBtn.style.paddingLeft = 0;
            collapseBtn.style.paddingRight = 0;
            collapseBtn.style.color = new Color(0.8f, 0.8f, 0.85f);
            collapseBtn.tooltip = Loc.T("Collapse / expand panel");
            header.Add(collapseBtn);

            Add(header);
        }

        // -------------------------------------------------------------- content
        private void BuildContent()
        {
            content = new VisualElement();
            content.style.flexGrow = 1;
            content.style.flexDirection = FlexDirection.Column;
            content.style.paddingLeft = 6;
            content.style.paddingRight = 6;
            content.style.paddingTop = 6;

            searchField = new TextField { tooltip = Loc.T("Search nodes") };
            searchField.style.marginBottom = 6;
            // Fires on every user edit; code that clears the field uses SetValueWithoutNotify so
            // OnSearch does not run.
            searchField.RegisterValueChangedCallback(evt => OnSearch(evt.newValue));
            content.Add(searchField);

            searchHint = new Label();
            searchHint.enableRichText = true;
            // Stays hidden until UpdateSearchHint produces non-empty rich text.
            searchHint.style.display = DisplayStyle.None;
            searchHint.style.fontSize = 11;
            searchHint.style.color = NodeListTheme.Text;
            searchHint.style.marginBottom = 6;
            searchHint.tooltip = Loc.T("Red characters were ignored — no node matched them");
            content.Add(searchHint);

            chips = new VisualElement();
            chips.style.flexDirection = FlexDirection.Row;
            chips.style.flexWrap = Wrap.Wrap;
            chips.style.marginBottom = 6;
            chips.style.paddingBottom = 4;
            chips.style.borderBottomWidth = 1f;
            chips.style.borderBottomColor = NodeListTheme.Border;
            content.Add(chips);

            grid = new ScrollView(ScrollViewMode.Vertical);
            grid.style.flexGrow = 1;
            // ScrollView 内 contentContainer のクロス軸中央寄せ＝サムネ含む全タイルを常に水平中央に揃える
            grid.contentContainer.style.alignItems = Align.Center;
            content.Add(grid);

            RebuildChips();

            Add(content);
        }

        /// <summary>カテゴリチップを作り直し、選択状態と表示中タイルを復元する。</summary>
        private void RebuildChips()
        {
            // Both the visual row and the lookup are cleared, so chips for categories that no
            // longer exist disappear.
            chips.Clear();
            catButtons.Clear();
            foreach (var kv in NodeLibrary.OrderedCategories)
            {
                string key = kv.Key;
                var btn = new Button(() =>
                {
                    // Without "WithoutNotify", OnSearch would see an empty query and select
                    // lastCategory instead of this chip.
                    searchField.SetValueWithoutNotify(""); // チップ選択時は検索入力をクリア
                    // An empty result clears and hides the hint.
                    UpdateSearchHint(new NodeSearchQuery.Result("", ""));
                    SelectCategory(key);
                }) { text = key };
                btn.style.height = 20;
                btn.style.marginLeft = 1;
                btn.style.marginRight = 1;
                btn.style.marginTop = 1;
                btn.style.marginBottom = 1;
                btn.style.paddingLeft = 7;
                btn.style.paddingRight = 7;
                btn.style.paddingTop = 0;
                btn.style.paddingBottom = 0;
                btn.style.fontSize = 11;
                btn.style.borderTopLeftRadius = 0;
                btn.style.borderTopRightRadius = 0;
                btn.style.borderBottomLeftRadius = 0;
                btn.style.borderBottomRightRadius = 0;
                btn.style.borderTopWidth = 0;
                btn.style.borderBottomWidth = 0;
                btn.style.borderLeftWidth = 0;
                btn.style.borderRightWidth = 0;

                string capturedKey = key;
                var capturedBtn = btn;
                // Hover colouring is skipped for the active chip so its selected colour stays
                // visible.
                btn.RegisterCallback<MouseEnterEvent>(_ =>
                {
                    if (capturedKey != activeCategory)
                    {
                        capturedBtn.style.backgroundColor = NodeListTheme.Hover;
                    }
                });
                btn.RegisterCallback<MouseLeaveEvent>(_ => HighlightCategories()); // 復元はここ一箇所に集約

                catButtons[key] = btn;
                chips.Add(btn);
            }
            // Reapplies the selected colour after a rebuild, since the new buttons start unstyled.
            HighlightCategories();

            // 未選択かつ検索なしなら先頭カテゴリを選ぶ
            if (activeCategory == null && string.IsNullOrEmpty(searchField.value))
            {
                string first = FirstCategory();
                if (first != null) { SelectCategory(first); }
            }
            else if (activeCategory != null)
            {
                // 再構築後も選択中カテゴリの最新リストから表示し直す
                NodeLibrary.Categories.TryGetValue(activeCategory, out var refreshed);
                // If the active category was removed, refreshed stays null and ShowTiles leaves
                // the grid empty.
                ShowTiles(refreshed);
            }
        }

        private void SelectCategory(string key)
        {
            activeCategory = key;
            HighlightCategories();
            // A null key, or a key no longer in Categories, empties the grid and highlights no
            // chip.
            ShowTiles(key != null && NodeLibrary.Categories.TryGetValue(key, out var infos) ? infos : null);
        }

        private void OnSearch(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                UpdateSearchHint(new NodeSearchQuery.Result(query, ""));
                // lastCategory is used when set, otherwise the first category; with an empty
                // library both are null and the grid ends up empty.
                SelectCategory(lastCategory ?? FirstCategory()); // 空なら元の表示状態に戻す
                return;
            }
            // Saves the category only while one is active. For example, with "Math" selected,
            // typing "a" sets lastCategory to "Math" and activeCategory to null. Typing "ab"
            // leaves lastCategory as "Math". Clearing the field selects "Math" again.
            if (activeCategory != null)
            {
                lastCategory = activeCategory;
            }
            activeCategory = null;
            HighlightCategories();

            // 部分一致に一つもマッチしない語は無視し、無視した語を記録する
            var resolved = NodeSearchQuery.Resolve(query, c => CollectMatches(c, 1).Count > 0);

            // 有効な語でマッチしたノードを集める
            UpdateSearchHint(resolved);
            // Only the words Resolve kept are searched, and the list stops at MaxSearchResults.
            ShowTiles(CollectMatches(resolved.Effective, MaxSearchResults));
        }

        /// <summary>
        /// Walks categories in display order and nodes in list order, keeping nodes that match the
        /// query and pass both GUI visibility checks. It returns as soon as the count reaches
        /// limit, so limit 1 acts as an existence test.
        /// </summary>
        private List<NodeInfo> CollectMatches(string query, int limit)
        {
            var results = new List<NodeInfo>();
            foreach (var kv in NodeLibrary.OrderedCategories)
            {
                foreach (var info in kv.Value)
                {
                    // マッチ判定は単一の述語
                    if (info.MatchesSearch(query)
                        && AppSdkModuleVisibility.IsGuiVisible(info)
                        && LegacyEffectVisibility.IsGuiVisible(info))
                    {
                        results.Add(info);
                        if (results.Count >= limit) { return results; }
                    }
                }
            }
            return results;
        }

        private void UpdateSearchHint(NodeSearchQuery.Result resolved)
        {
            var rich = NodeSearchQuery.BuildHintRichText(resolved);
            searchHint.text = rich;
            // The label takes layout space only when there is hint text.
            searchHint.style.display = string.IsNullOrEmpty(rich) ? DisplayStyle.None : DisplayStyle.Flex;
        }

        private void ShowTiles(IEnumerable<NodeInfo> infos)
        {
            // Old tiles are removed first, so a null list leaves an empty grid.
            grid.Clear();
            if (infos == null) { return; }
            foreach (var info in infos)
            {
                // GUI非表示のノードはタイルを作らない
                if (AppSdkModuleVisibility.IsGuiVisible(info) && LegacyEffectVisibility.IsGuiVisible(info))
                    grid.Add(NodeTile.Create(db, info, TileHeight, CaptionFont, 5));
            }
            // Each new list starts scrolled to the top.
            grid.scrollOffset = Vector2.zero;
        }

        /// <summary>
        /// Resets every chip to selected or normal colours, which also clears any hover colour left
        /// by MouseEnter.
        /// </summary>
        private void HighlightCategories()
        {
            foreach (var kv in catButtons)
            {
                bool on = kv.Key == activeCategory;
                kv.Value.style.backgroundColor = on ? NodeListTheme.Selected : NodeListTheme.ChipBg;
                kv.Value.style.color = on ? NodeListTheme.TextSelected : NodeListTheme.Text;
            }
        }

        private static string FirstCategory()
        {
            // Returns the first key in display order, or null when there are no categories.
            foreach (var kv in NodeLibrary.OrderedCategories) { return kv.Key; }
            return null;
        }

        /// <summary>
        /// Merges bursts of events. For example, three library changes in one frame: the first sets
        /// the flag and schedules a rebuild, the other two return early, and one rebuild runs.
        /// </summary>
        private void OnLibraryChanged()
        {
            if (categoriesDirty) { return; }
            categoriesDirty = true;
            schedule.Execute(RebuildCategoriesIfDirty);
        }

        private void RebuildCategoriesIfDirty()
        {
            if (!categoriesDirty) { return; }
            // The flag is cleared before rebuilding, so a change raised during or after the
            // rebuild schedules another pass.
            categoriesDirty = false;
            RebuildChips();
        }

        private void ToggleCollapse()
        {
            collapsed = !collapsed;
            // Only the content is hidden; the header stays visible so the arrow can expand the
            // panel again.
            content.style.display = collapsed ? DisplayStyle.None : DisplayStyle.Flex;
            style.width = collapsed ? CollapsedWidth : Width;
            collapseBtn.text = collapsed ? "◀" : "▶";

            // ノードエディタ領域とミニマップの右端をパネル幅に合わせる
            var edge = EdgeManager.instance;
            // Without an EdgeManager, only the panel's own size and arrow change.
            if (edge == null) { return; }
            // Expanded gives the pannable area right edge 300 and the minimap 310; collapsed gives
            // 26 and 36.
            int w = collapsed ? CollapsedWidth : Width;
            if (edge.PannableArea != null)
            {
                edge.PannableArea.style.right = w;
            }
            if (edge.Minimap != null)
            {
                edge.Minimap.style.right = w + MinimapMargin;
            }
        }
    }
}
