/*
 * Shows a node-picker popup over its parent. A transparent full-size overlay catches clicks
 * outside the popup. A category window sits at the spawn position, and a result flyout lists nodes
 * beside it. Hovering or clicking a category, or typing in the search field, rebuilds the flyout
 * through BuildNodeList: it gathers visible nodes with CollectMatches, sorts them and creates rows
 * tracked in parallel lists. Arrow keys move either the category highlight or the result
 * highlight, depending on navigationPane and on whether search text is present. Picking,
 * dismissing and right-clicking are only raised as events; the popup never removes itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.Localization;
using SymeVex.UIToolkit.NodeThumbnail;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// 透明オーバーレイ付きのノード作成ポップアップ。
    /// 左にカテゴリ一覧、右のフライアウトに結果行をサムネイル付きで並べる。
    /// </summary>
    public class NodeCreatorWindow : VisualElement
    {
        /// <summary>
        /// Row height passed to MakeThumbnail for every result row.
        /// </summary>
        private const int ThumbHeight = 28;
        /// <summary>
        /// Also the fallback width in UpdateFlyoutPosition when the category window has no measured
        /// width yet.
        /// </summary>
        private const int CategoryMenuWidth = 230;
        private const int ResultPanelWidth = 320;
        /// <summary>
        /// Horizontal space between the category window and the flyout, on whichever side the
        /// flyout is placed.
        /// </summary>
        private const int FlyoutGap = 3;

        /// <summary>
        /// Raised by Return on a valid result or by clicking a row. It always carries the
        /// constructor's spawn position, never the click point.
        /// </summary>
        public event System.Action<NodeInfo, UnityEngine.Vector2> OnNodeSelected;
        /// <summary>
        /// Raised by a left press on the overlay and by Escape, from either key handler.
        /// </summary>
        public event System.Action OnBackgroundClicked;
        /// <summary>
        /// Carries the pointer position of a right press on the overlay.
        /// </summary>
        public event System.Action<UnityEngine.Vector2> OnBackgroundRightClicked;

        /// <summary>
        /// Parallel to categoryRows: index i in one list is the same category in the other.
        /// AddCategoryRow keeps them in step.
        /// </summary>
        private readonly List<string> visibleCategories = new List<string>();
        private readonly List<VisualElement> categoryRows = new List<VisualElement>();
        /// <summary>
        /// -1 means no category is highlighted yet; MoveCategorySelection then starts from the
        /// first or last entry.
        /// </summary>
        private int selectedCategoryIndex = -1;

        /// <summary>
        /// Parallel to visibleRows, in sorted display order. CreateRow appends to both together, so
        /// selectedIndex indexes either list.
        /// </summary>
        private readonly List<NodeInfo> visibleInfos = new List<NodeInfo>();
        private readonly List<VisualElement> visibleRows = new List<VisualElement>();
        /// <summary>
        /// -1 when the result list is empty; BuildNodeList resets it to 0 whenever at least one row
        /// exists.
        /// </summary>
        private int selectedIndex = -1;
        private static readonly Color SelectedColor = NodeListTheme.Selected;

        private TextField searchField;
        private Label searchHint;
        private ScrollView categoryList;
        private ScrollView nodeList;
        private readonly NodeThumbnailDatabase db;
        private readonly Func<NodeInfo, bool> nodeFilter;
        /// <summary>
        /// Null until a category is selected. While null, clearing the search hides the flyout
        /// instead of restoring a category list.
        /// </summary>
        private string activeCategory;
        /// <summary>
        /// Starts as Categories, the enum's first value, so Up and Down move the category highlight
        /// until a category is entered.
        /// </summary>
        private NavigationPane navigationPane;

        /// <summary>
        /// Stored so node selection reports where the popup was opened, not where the user clicked.
        /// </summary>
        private readonly Vector2 spawnPosition;
        private VisualElement backgroundOverlay;
        private VisualElement windowContainer;
        private VisualElement resultContainer;
        private Label resultTitle;
        private Label resultCount;

        public NodeCreatorWindow(Vector2 position, Func<NodeInfo, bool> filter = null)
        {
            this.spawnPosition = position;
            this.nodeFilter = filter;

            // サムネイル DB を一度だけ読み込む。
            db = NodeThumbnailUI.LoadDatabase();

            AddToClassList("node-editor-popup");

            // The root covers its whole parent, so the overlay and the flyout can be positioned in
            // the parent's coordinate space.
            style.position = Position.Absolute;
            style.left = 0;
            style.top = 0;
            style.right = 0;
            style.bottom = 0;

            // 背景オーバーレイ。
            backgroundOverlay = new VisualElement();
            backgroundOverlay.name = "BackgroundOverlay";
            backgroundOverlay.style.position = Position.Absolute;
            backgroundOverlay.style.left = 0;
            backgroundOverlay.style.top = 0;
            backgroundOverlay.style.right = 0;
            backgroundOverlay.style.bottom = 0;
            backgroundOverlay.style.backgroundColor = new Color(0, 0, 0, 0);
            // Position picking lets the fully transparent overlay still receive pointer presses.
            backgroundOverlay.pickingMode = PickingMode.Position;
            // Only the left and right buttons are handled; other buttons pass through untouched.
            backgroundOverlay.RegisterCallback<PointerDownEvent>((evt) =>
            {
                if (evt.button == 0)
                {
                    OnBackgroundClicked?.Invoke();
                    evt.StopPropagation();
                }
                else if (evt.button == 1)
                {
                    OnBackgroundRightClicked?.Invoke(evt.position);
                    evt.StopPropagation();
                }
            }, TrickleDown.TrickleDown);

            // Added before the windows, so the windows draw above the overlay and receive presses
            // that land on them.
            Add(backgroundOverlay);

            // 左のカテゴリウィンドウ。結果は右のフライアウトに出す。
            windowContainer = new VisualElement();
            windowContainer.name = "WindowContainer";
            windowContainer.style.position = Position.Absolute;
            windowContainer.style.left = position.x;
            windowContainer.style.top = position.y;
            windowContainer.style.width = CategoryMenuWidth;
            windowContainer.style.maxHeight = 460;
            windowContainer.style.backgroundColor = new Color(0.12f, 0.12f, 0.13f);
            windowContainer.style.borderTopLeftRadius = 5;
            windowContainer.style.borderTopRightRadius = 5;
            windowContainer.style.borderBottomLeftRadius = 5;
            windowContainer.style.borderBottomRightRadius = 5;
            windowContainer.style.borderTopWidth = 1;
            windowContainer.style.borderBottomWidth = 1;
            windowContainer.style.borderLeftWidth = 1;
            windowContainer.style.borderRightWidth = 1;
            windowContainer.style.borderTopColor = new Color(0.2f, 0.2f, 0.22f);
            windowContainer.style.borderBottomColor = new Color(0.08f, 0.08f, 0.09f);
            windowContainer.style.borderLeftColor = new Color(0.15f, 0.15f, 0.16f);
            windowContainer.style.borderRightColor = new Color(0.15f, 0.15f, 0.16f);
            // Stops presses inside the category window from bubbling up to this element and its
            // ancestors.
            windowContainer.RegisterCallback<PointerDownEvent>((evt) =>
            {
                evt.StopPropagation();
            }, TrickleDown.NoTrickleDown);
            // Each layout change of the category window re-places the flyout, for example once the
            // window is clamped or its height changes.
            windowContainer.RegisterCallback<GeometryChangedEvent>(_ => ScheduleFlyoutPosition());
            Add(windowContainer);
            // Passes the spawn position and a margin of 6; the flyout position is read back later
            // from the window's resolved style.
            PopupClamp.KeepInside(windowContainer, position, 6f);

            // Bubble-phase handler on the root. When the search field has focus, OnSearchKeyDown
            // runs first in the trickle-down phase and stops the event, so keys it consumes are
            // not handled twice here.
            RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Escape)
                {
                    OnBackgroundClicked?.Invoke();
                    evt.StopPropagation();
                    return;
                }

                // 検索欄にフォーカスが無くても、印字可能な文字は
                // そのまま検索欄へ送ってフォーカスを移す。
                if (searchField != null && !SearchFieldHasFocus())
                {
                    // character is '\0' for keys that produce no text, such as arrows, so those
                    // are ignored.
                    char c = evt.character;
                    if (c != '\0' && !char.IsControl(c))
                    {
                        // Assigning value, not SetValueWithoutNotify, raises ChangeEvent, so
                        // OnSearchChanged rebuilds the results for the new text.
                        string value = searchField.value + c;
                        searchField.value = value;
                        searchField.Focus();
                        // Puts the caret after the text, e.g. "ad" plus 'd' gives "add" with caret
                        // at 3, so the next keystroke appends instead of replacing a selection.
                        searchField.SelectRange(value.Length, value.Length);
                        evt.StopPropagation();
                    }
                }
            });

            // Must run after windowContainer exists, because BuildUI adds the search box and
            // category list into it.
            BuildUI();
        }

        /// <summary>検索欄（の子孫）にフォーカスがあるか。</summary>
        private bool SearchFieldHasFocus()
        {
            // The focused element is usually an inner text-input child of the TextField, so the
            // loop walks up the parents until it reaches searchField or the root.
            var focused = searchField?.panel?.focusController?.focusedElement as VisualElement;
            while (focused != null)
            {
                if (focused == searchField) return true;
                focused = focused.parent;
            }
            return false;
        }

        /// <summary>
        /// Registered trickle-down on the search field. StopImmediatePropagation keeps consumed
        /// keys from also reaching the root KeyDown handler.
        /// </summary>
        private void OnSearchKeyDown(KeyDownEvent evt)
        {
            // Any non-blank text counts as searching; whitespace-only text behaves like an empty
            // field.
            bool searching = !string.IsNullOrWhiteSpace(searchField?.value);

            switch (evt.keyCode)
            {
                case KeyCode.Escape:
                    OnBackgroundClicked?.Invoke();
                    evt.StopImmediatePropagation();
                    return;

                // While searching, results are always the navigated list, even if navigationPane
                // still says Categories.
                case KeyCode.DownArrow:
                    if (searching || navigationPane == NavigationPane.Results) MoveSelection(1);
                    else MoveCategorySelection(1);
                    evt.StopImmediatePropagation();
                    return;

                case KeyCode.UpArrow:
                    if (searching || navigationPane == NavigationPane.Results) MoveSelection(-1);
                    else MoveCategorySelection(-1);
                    evt.StopImmediatePropagation();
                    return;

                // Left and Right are consumed only when browsing a category. Otherwise the event
                // passes on, so the text field can move its caret.
                case KeyCode.LeftArrow:
                    if (!searching && activeCategory != null)
                    {
                        navigationPane = NavigationPane.Categories;
                        UpdateCategorySelectionVisual(false);
                        evt.StopImmediatePropagation();
                    }
                    return;

                // Entering the results requires at least one row, so selectedIndex is valid (0 or
                // later) when the highlight appears.
                case KeyCode.RightArrow:
                    if (!searching && activeCategory != null && visibleRows.Count > 0)
                    {
                        navigationPane = NavigationPane.Results;
                        UpdateSelectionVisual(false);
                        evt.StopImmediatePropagation();
                    }
                    return;

                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    // 左カテゴリでReturnを押したら、選択を結果列へ移す。
                    if (!searching && navigationPane == NavigationPane.Categories)
                    {
                        // With nothing highlighted yet, Return opens the first visible category
                        // before moving into its results.
                        if (selectedCategoryIndex < 0 && visibleCategories.Count > 0)
                            SelectCategory(0);
                        navigationPane = NavigationPane.Results;
                        UpdateSelectionVisual(false);
                    }
                    else if (selectedIndex >= 0 && selectedIndex < visibleInfos.Count)
                    {
                        // Reached while searching, or when already in the results pane. An empty
                        // result list leaves selectedIndex at -1 and nothing is raised.
                        OnNodeSelected?.Invoke(visibleInfos[selectedIndex], spawnPosition);
                    }
                    evt.StopImmediatePropagation();
                    return;
            }
        }

        /// <summary>左カテゴリペインの上下移動。Returnで結果列へ移す。</summary>
        private void MoveCategorySelection(int delta)
        {
            if (visibleCategories.Count == 0) return;
            // From no selection, down starts at 0 and up at the last entry. Otherwise the move is
            // clamped: with 5 categories, index 4 plus 1 stays 4.
            int next = selectedCategoryIndex < 0
                ? (delta >= 0 ? 0 : visibleCategories.Count - 1)
                : Mathf.Clamp(selectedCategoryIndex + delta, 0, visibleCategories.Count - 1);
            SelectCategory(next);
            // SelectCategory does not scroll, so the keyboard path scrolls explicitly to keep the
            // new row in view.
            categoryList.ScrollTo(categoryRows[next]);
        }

        private void MoveSelection(int delta)
        {
            if (visibleRows.Count == 0) return;
            // Clamped at both ends rather than wrapping. For example, from 0 with delta -1 the
            // index stays 0.
            selectedIndex = Mathf.Clamp(selectedIndex + delta, 0, visibleRows.Count - 1);
            UpdateSelectionVisual(true);
        }

        private void UpdateSelectionVisual(bool scrollToSelection)
        {
            // Clears every row and colours only the selected one, so no stale highlight survives a
            // selection change.
            for (int i = 0; i < visibleRows.Count; i++)
                visibleRows[i].style.backgroundColor = i == selectedIndex ? SelectedColor : new Color(0, 0, 0, 0);
            if (scrollToSelection && selectedIndex >= 0 && selectedIndex < visibleRows.Count)
                nodeList.ScrollTo(visibleRows[selectedIndex]);
        }

        private void OnSearchChanged(ChangeEvent<string> evt)
        {
            // A search spans all categories (null category) and takes over keyboard navigation of
            // the results.
            if (!string.IsNullOrWhiteSpace(evt.newValue))
            {
                navigationPane = NavigationPane.Results;
                BuildNodeList(evt.newValue, null);
                ShowResultPanel();
                return;
            }

            // Blank text returns the arrow keys to the category pane.
            navigationPane = NavigationPane.Categories;
            if (activeCategory == null)
            {
                HideResultPanel();
                return;
            }
            // Restores the list of the last chosen category after the search text is cleared.
            BuildNodeList("", activeCategory);
            ShowResultPanel();
        }

        private void BuildUI()
        {
            // ─── 検索（枠付きで上パネルに据える） ───
            var searchBox = new VisualElement();
            searchBox.style.backgroundColor = new Color(0.15f, 0.15f, 0.16f);
            searchBox.style.paddingTop = 8;
            searchBox.style.paddingBottom = 8;
            searchBox.style.paddingLeft = 8;
            searchBox.style.paddingRight = 8;
            searchBox.style.borderBottomWidth = 1;
            searchBox.style.borderBottomColor = new Color(0.08f, 0.08f, 0.09f);

            searchField = new TextField();
            searchField.value = "";
            // Styles the inner input only if the query finds it; if it is absent, the field keeps
            // its default look.
            var fieldInput = searchField.Q(TextField.textInputUssName);
            if (fieldInput != null)
            {
                fieldInput.style.backgroundColor = new Color(0.10f, 0.10f, 0.11f);
                fieldInput.style.borderTopLeftRadius = 3;
                fieldInput.style.borderTopRightRadius = 3;
                fieldInput.style.borderBottomLeftRadius = 3;
                fieldInput.style.borderBottomRightRadius = 3;
                fieldInput.style.paddingLeft = 6;
                fieldInput.style.paddingRight = 6;
                fieldInput.style.paddingTop = 4;
                fieldInput.style.paddingBottom = 4;
                fieldInput.style.fontSize = 12;
                fieldInput.style.color = new Color(0.9f, 0.9f, 0.9f);
            }
            // ChangeEvent drives result rebuilding; KeyDown is trickle-down so navigation keys are
            // handled before the text input sees them.
            searchField.RegisterCallback<ChangeEvent<string>>(OnSearchChanged);
            searchField.RegisterCallback<KeyDownEvent>(OnSearchKeyDown, TrickleDown.TrickleDown);
            searchBox.Add(searchField);

            // 検索語の解釈を示す表示だけのヒント。操作は起こさない。
            // 色付き表示は NodeSearchQuery がリッチテキストへ組み立てる。
            searchHint = new Label();
            searchHint.enableRichText = true;
            searchHint.style.display = DisplayStyle.None;
            searchHint.style.fontSize = 11;
            searchHint.style.color = NodeListTheme.Text;
            searchHint.style.marginTop = 4;
            searchHint.tooltip = Loc.T("Red characters were ignored — no node matched them");
            searchBox.Add(searchHint);

            windowContainer.Add(searchBox);

            // 左のカテゴリペイン。
            categoryList = new ScrollView();
            categoryList.name = "CategoryList";
            // Resolves to 230 + 180 = 410.
            categoryList.style.maxHeight = CategoryMenuWidth + 180;
            categoryList.style.paddingTop = 4;
            categoryList.style.paddingBottom = 4;
            categoryList.mouseWheelScrollSize = 90f;
            categoryList.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;
            windowContainer.Add(categoryList);

            // The flyout is built before the category list, so resultContainer, nodeList and the
            // header labels exist before any category row can call SelectCategory.
            BuildResultPanel();

            BuildCategoryList();

            // ポップアップ描画後に検索欄へフォーカス。
            searchField.schedule.Execute(() =>
            {
                searchField.Focus();
            }).ExecuteLater(50);
        }

        /// <summary>
        /// The flyout is added to the root, not to the category window, so its left and top are in
        /// the same space as the window's resolved position.
        /// </summary>
        private void BuildResultPanel()
        {
            resultContainer = new VisualElement { name = "ResultFlyout" };
            resultContainer.style.position = Position.Absolute;
            resultContainer.style.width = ResultPanelWidth;
            resultContainer.style.maxHeight = 460;
            // Hidden until a category is selected or search text is entered.
            resultContainer.style.display = DisplayStyle.None;
            resultContainer.style.backgroundColor = new Color(0.12f, 0.12f, 0.13f);
            resultContainer.style.borderTopLeftRadius = 5;
            resultContainer.style.borderTopRightRadius = 5;
            resultContainer.style.borderBottomLeftRadius = 5;
            resultContainer.style.borderBottomRightRadius = 5;
            resultContainer.style.borderTopWidth = 1;
            resultContainer.style.borderBottomWidth = 1;
            resultContainer.style.borderLeftWidth = 1;
            resultContainer.style.borderRightWidth = 1;
            resultContainer.style.borderTopColor = new Color(0.2f, 0.2f, 0.22f);
            resultContainer.style.borderBottomColor = new Color(0.08f, 0.08f, 0.09f);
            resultContainer.style.borderLeftColor = new Color(0.15f, 0.15f, 0.16f);
            resultContainer.style.borderRightColor = new Color(0.15f, 0.15f, 0.16f);
            // Stops presses inside the flyout from bubbling to this element and its ancestors.
            resultContainer.RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation());
            // Repositioning the flyout changes its geometry and schedules another pass. That pass
            // computes the same position from the same inputs, so the layout settles.
            resultContainer.RegisterCallback<GeometryChangedEvent>(_ => ScheduleFlyoutPosition());
            Add(resultContainer);

            var header = new VisualElement();
            header.style.height = 30;
            header.style.flexShrink = 0;
            header.style.flexDirection = FlexDirection.Row;
            header.style.alignItems = Align.Center;
            header.style.paddingLeft = 10;
            header.style.paddingRight = 9;
            header.style.backgroundColor = new Color(0.15f, 0.15f, 0.16f);
            header.style.borderBottomWidth = 1;
            header.style.borderBottomColor = new Color(0.08f, 0.08f, 0.09f);
            resultContainer.Add(header);

            resultTitle = new Label();
            resultTitle.style.fontSize = 11;
            resultTitle.style.unityFontStyleAndWeight = FontStyle.Bold;
            resultTitle.style.color = new Color(0.86f, 0.87f, 0.91f);
            header.Add(resultTitle);

            var headerSpacer = new VisualElement();
            headerSpacer.style.flexGrow = 1;
            header.Add(headerSpacer);

            resultCount = new Label();
            resultCount.style.fontSize = 9;
            resultCount.style.color = new Color(0.52f, 0.54f, 0.6f);
            header.Add(resultCount);

            // Keep the result list inside the flyout.
            nodeList = new ScrollView();
            nodeList.name = "ResultList";
            // Resolves to 320 + 110 = 430.
            nodeList.style.maxHeight = ResultPanelWidth + 110;
            nodeList.style.paddingTop = 4;
            nodeList.style.paddingBottom = 6;
            nodeList.mouseWheelScrollSize = 102f;
            nodeList.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;
            resultContainer.Add(nodeList);
        }

        /// <summary>
        /// Rebuilds the flyout contents from scratch. The parallel lists are cleared together so
        /// row indices restart at 0.
        /// </summary>
        private void BuildNodeList(string filter, string categoryName)
        {
            nodeList.Clear();
            visibleInfos.Clear();
            visibleRows.Clear();

            bool searching = !string.IsNullOrWhiteSpace(filter);
            // When searching, NodeSearchQuery.Resolve gets a predicate that runs a full
            // CollectMatches for each candidate string and accepts it if anything matches. Without
            // search text, an empty Result stands in and the hint is updated from it.
            NodeSearchQuery.Result resolved = searching
                ? NodeSearchQuery.Resolve(filter, candidate => CollectMatches(candidate, categoryName).Count > 0)
                : new NodeSearchQuery.Result(filter, "");
            UpdateSearchHint(resolved);

            // Uses the resolved Effective text, not the raw input. A null filter lists every
            // visible node of the category.
            var matchedNodes = CollectMatches(searching ? resolved.Effective : null, categoryName);

            // カテゴリ順に並べ、同じカテゴリ内は名前順にする。
            matchedNodes.Sort((a, b) => a.Item1 != b.Item1
                ? a.Item1.CompareTo(b.Item1)
                : string.Compare(a.Item2.Name, b.Item2.Name, StringComparison.OrdinalIgnoreCase));

            // Only the node part of each pair becomes a row; the category index served only for
            // sorting.
            foreach (var (_, nodeInfo) in matchedNodes)
                nodeList.Add(CreateRow(nodeInfo));

            // The "All" fallback applies only when neither search text nor a category name is
            // given.
            resultTitle.text = searching ? "Search Results" : (categoryName ?? "All");
            // Counts matched nodes; the empty-state label added below is not counted.
            resultCount.text = matchedNodes.Count.ToString();

            // The empty-state label is not a row, so visibleRows stays empty and selectedIndex
            // becomes -1.
            if (nodeList.childCount == 0)
            {
                var emptyLabel = new Label("No nodes found");
                emptyLabel.style.color = new Color(0.5f, 0.5f, 0.5f);
                emptyLabel.style.fontSize = 11;
                emptyLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
                emptyLabel.style.marginTop = 20;
                nodeList.Add(emptyLabel);
            }

            // Selects the first row without scrolling, so the list opens at its top with the first
            // entry highlighted.
            selectedIndex = visibleRows.Count > 0 ? 0 : -1;
            UpdateSelectionVisual(false);
        }

        /// <summary>フィルタに合うノードを、カテゴリの表示順の番号つきで集める。</summary>
        private List<(int categoryIndex, NodeInfo info)> CollectMatches(string filter, string categoryName)
        {
            // A blank filter matches every visible node, which is how BuildNodeList lists a whole
            // category.
            bool searching = !string.IsNullOrWhiteSpace(filter);
            var matches = new List<(int, NodeInfo)>();
            var ids = new HashSet<string>();
            // One-based position of each category in NodeLibrary.OrderedCategories. It is counted
            // before the category filter, so indices keep library order even when only one
            // category is scanned.
            int orderIndex = 0;
            foreach (var category in NodeLibrary.OrderedCategories)
            {
                orderIndex++;
                // A null categoryName scans all categories.
                if (categoryName != null && category.Key != categoryName) continue;

                foreach (var info in category.Value)
                {
                    if (!IsNodeVisible(info)) continue;
                    if (searching && !info.MatchesSearch(filter)) continue;
                    // Deduplicates by ID, or by Name when ID is null. A node listed in categories
                    // 2 and 5 is kept only under 2, the first one scanned.
                    if (!ids.Add(info.ID ?? info.Name)) continue;
                    matches.Add((orderIndex, info));
                }
            }
            return matches;
        }

        /// <summary>検索語の解釈ヒントを表示し、空なら隠す。色付き表示は
        /// NodeSearchQuery.BuildHintRichText で組み立てる。</summary>
        private void UpdateSearchHint(NodeSearchQuery.Result resolved)
        {
            string rich = NodeSearchQuery.BuildHintRichText(resolved);
            searchHint.text = rich;
            // An empty or null hint string hides the label, so it takes no space under the search
            // field.
            searchHint.style.display = string.IsNullOrEmpty(rich) ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>
        /// Lists only categories with at least one visible node. The badge counts visible nodes per
        /// category before the cross-category deduplication done in CollectMatches.
        /// </summary>
        private void BuildCategoryList()
        {
            categoryList.Clear();
            visibleCategories.Clear();
            categoryRows.Clear();

            foreach (var category in NodeLibrary.OrderedCategories)
            {
                int nodeCount = 0;
                foreach (var info in category.Value)
                    if (IsNodeVisible(info)) nodeCount++;
                if (nodeCount == 0) continue;
                AddCategoryRow(category.Key, nodeCount);
            }

            // Shown when every category is empty or the filter hides all nodes; Return then finds
            // no category to open.
            if (categoryRows.Count == 0)
            {
                var emptyLabel = new Label("No nodes available");
                emptyLabel.style.color = new Color(0.5f, 0.5f, 0.5f);
                emptyLabel.style.fontSize = 11;
                emptyLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
                emptyLabel.style.marginTop = 20;
                categoryList.Add(emptyLabel);
            }
        }

        /// <summary>
        /// Appends one category row. categoryIndex is its position in visibleCategories and
        /// categoryRows at creation, captured by both callbacks.
        /// </summary>
        private void AddCategoryRow(string categoryName, int visibleNodeCount)
        {
            int categoryIndex = visibleCategories.Count;
            visibleCategories.Add(categoryName);

            var row = new VisualElement { name = "CategoryRow" };
            row.style.height = 30;
            row.style.flexShrink = 0;
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.paddingLeft = 10;
            row.style.paddingRight = 7;

            var nameLabel = new Label(categoryName);
            nameLabel.style.fontSize = 12;
            nameLabel.style.color = new Color(0.84f, 0.84f, 0.87f);
            row.Add(nameLabel);

            var spacer = new VisualElement();
            spacer.style.flexGrow = 1;
            row.Add(spacer);

            var badge = new Label(visibleNodeCount.ToString());
            badge.style.fontSize = 9;
            badge.style.color = new Color(0.48f, 0.49f, 0.54f);
            badge.style.marginRight = 7;
            row.Add(badge);

            var flyoutMark = new Label("›");
            flyoutMark.style.fontSize = 17;
            flyoutMark.style.color = new Color(0.68f, 0.69f, 0.72f);
            flyoutMark.style.unityTextAlign = TextAnchor.MiddleCenter;
            row.Add(flyoutMark);

            // Hover selects and opens the category as if clicked, except while search text is
            // present.
            row.RegisterCallback<MouseEnterEvent>(_ =>
            {
                // Hover previews a category's contents, but not while a search is active.
                if (!string.IsNullOrWhiteSpace(searchField?.value)) return;
                navigationPane = NavigationPane.Categories;
                SelectCategory(categoryIndex);
            });
            // A click always opens the category, even during a search. The search text is cleared
            // first.
            row.RegisterCallback<ClickEvent>(_ =>
            {
                // Clears without notify, so OnSearchChanged does not run. SelectCategory then
                // rebuilds the list for this category with an empty filter.
                if (!string.IsNullOrEmpty(searchField?.value))
                    searchField.SetValueWithoutNotify("");
                navigationPane = NavigationPane.Categories;
                SelectCategory(categoryIndex);
            });

            categoryRows.Add(row);
            categoryList.Add(row);
        }

        /// <summary>
        /// Ignores out-of-range indices. Otherwise it highlights the category, rebuilds its node
        /// list and shows the flyout in one step.
        /// </summary>
        private void SelectCategory(int categoryIndex)
        {
            if (categoryIndex < 0 || categoryIndex >= visibleCategories.Count) return;
            selectedCategoryIndex = categoryIndex;
            activeCategory = visibleCategories[categoryIndex];
            UpdateCategorySelectionVisual(false);
            BuildNodeList("", activeCategory);
            ShowResultPanel();
        }

        /// <summary>
        /// Every category row is reset; only selectedCategoryIndex keeps the theme highlight.
        /// </summary>
        private void UpdateCategorySelectionVisual(bool scrollToSelection)
        {
            for (int i = 0; i < categoryRows.Count; i++)
                categoryRows[i].style.backgroundColor = i == selectedCategoryIndex
                    ? SelectedColor : new Color(0, 0, 0, 0);

            if (scrollToSelection && selectedCategoryIndex >= 0 && selectedCategoryIndex < categoryRows.Count)
                categoryList.ScrollTo(categoryRows[selectedCategoryIndex]);
        }

        /// <summary>
        /// A node is shown only if it passes all three checks in order; a null nodeFilter passes
        /// every node that survives the first two.
        /// </summary>
        private bool IsNodeVisible(NodeInfo nodeInfo)
        {
            if (!AppSdkModuleVisibility.IsGuiVisible(nodeInfo)) return false;
            if (!LegacyEffectVisibility.IsGuiVisible(nodeInfo)) return false;
            return nodeFilter == null || nodeFilter(nodeInfo);
        }

        private void ShowResultPanel()
        {
            // Display is set before scheduling, because ScheduleFlyoutPosition returns early while
            // the flyout is hidden.
            resultContainer.style.display = DisplayStyle.Flex;
            ScheduleFlyoutPosition();
        }

        private void HideResultPanel()
        {
            resultContainer.style.display = DisplayStyle.None;
        }

        private void ScheduleFlyoutPosition()
        {
            // Skips scheduling while the flyout is hidden or not built. Window geometry events can
            // fire before BuildResultPanel runs.
            if (resultContainer == null || resultContainer.style.display == DisplayStyle.None) return;
            // Measure after layout has been applied, using a short scheduler callback.
            schedule.Execute(UpdateFlyoutPosition).ExecuteLater(0);
        }

        /// <summary>
        /// Keep the result flyout attached to the category window, preferring the
        /// right side and falling back to the left near a window edge.
        /// </summary>
        private void UpdateFlyoutPosition()
        {
            // Checked again because the flyout may have been hidden between scheduling and this
            // callback.
            if (resultContainer == null || resultContainer.style.display == DisplayStyle.None) return;

            const int margin = 6;
            // The root's own size is the available area; the popup is not placed until the root
            // has a positive measured size.
            float panelW = resolvedStyle.width;
            float panelH = resolvedStyle.height;
            float baseLeft = windowContainer.resolvedStyle.left;
            float baseTop = windowContainer.resolvedStyle.top;
            float baseWidth = windowContainer.resolvedStyle.width;
            float flyoutWidth = resultContainer.resolvedStyle.width;
            float flyoutHeight = resultContainer.resolvedStyle.height;

            if (float.IsNaN(panelW) || float.IsNaN(panelH) || float.IsNaN(baseLeft)
                || float.IsNaN(baseTop) || panelW <= 0 || panelH <= 0) return;
            // Before the first layout, the child widths or height may be NaN or 0, so the design
            // sizes (230, 320, 460) are used instead.
            if (float.IsNaN(baseWidth) || baseWidth <= 0) baseWidth = CategoryMenuWidth;
            if (float.IsNaN(flyoutWidth) || flyoutWidth <= 0) flyoutWidth = ResultPanelWidth;
            if (float.IsNaN(flyoutHeight) || flyoutHeight <= 0) flyoutHeight = 460;

            float rightLeft = baseLeft + baseWidth + FlyoutGap;
            float leftLeft = baseLeft - flyoutWidth - FlyoutGap;
            // Right side preferred. With panel width 1000, window left 700 and width 230, the
            // right spot is 933, and 933 + 320 + 6 > 1000, so the flyout goes to 700 - 320 - 3 =
            // 377.
            bool fitsRight = rightLeft + flyoutWidth + margin <= panelW;
            float x = fitsRight ? rightLeft : leftLeft;
            // If the panel is narrower than the flyout, the upper bound drops to the margin, so
            // the flyout pins to 6 instead of Clamp getting an inverted range.
            float maxX = Mathf.Max(margin, panelW - flyoutWidth - margin);
            float maxY = Mathf.Max(margin, panelH - flyoutHeight - margin);
            // Also clamps vertically. With panel height 600 and flyout height 460, maxY is 134, so
            // a window top of 300 puts the flyout at 134.
            resultContainer.style.left = Mathf.Clamp(x, margin, maxX);
            resultContainer.style.top = Mathf.Clamp(baseTop, margin, maxY);
        }

        /// <summary>
        /// Build one result row: the node name, a spacer and the node thumbnail.
        /// </summary>
        private VisualElement CreateRow(NodeInfo nodeInfo)
        {
            // Creates one result row and registers it in visibleInfos and visibleRows, so its
            // keyboard index matches its place in the list.
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.height = 34;
            row.style.paddingLeft = 14;
            row.style.paddingRight = 8;
            // Localizes the description when present; otherwise the plain node name serves as
            // tooltip.
            row.tooltip = string.IsNullOrEmpty(nodeInfo.Description)
                ? nodeInfo.Name
                : Loc.T(nodeInfo.Description);

            var nameLabel = new Label(nodeInfo.Name);
            nameLabel.style.fontSize = 12;
            nameLabel.style.color = new Color(0.88f, 0.88f, 0.9f);
            row.Add(nameLabel);

            // サムネイルは右端に寄せ、名前の長さで位置がずれないようにする。
            var spacer = new VisualElement();
            spacer.style.flexGrow = 1;
            row.Add(spacer);

            // ウィンドウの行と同じサムネイル部品。
            row.Add(NodeThumbnailUI.MakeThumbnail(db, nodeInfo, ThumbHeight, 3));

            // Captured before appending, so it equals the row's index in both parallel lists, e.g.
            // the third row created gets 2.
            int rowIndex = visibleRows.Count;
            visibleInfos.Add(nodeInfo);
            visibleRows.Add(row);

            // Hovering moves keyboard focus to the results and highlights this row without
            // scrolling, so the list does not shift under the pointer.
            row.RegisterCallback<MouseEnterEvent>((_) =>
            {
                navigationPane = NavigationPane.Results;
                selectedIndex = rowIndex;
                UpdateSelectionVisual(false);
            });
            // A click reports the node directly, without changing selectedIndex.
            row.RegisterCallback<ClickEvent>((_) =>
            {
                OnNodeSelected?.Invoke(nodeInfo, spawnPosition);
            });

            return row;
        }

        /// <summary>
        /// Decides which list Up, Down and Return act on when no search text is present.
        /// </summary>
        private enum NavigationPane { Categories, Results }
    }
}
