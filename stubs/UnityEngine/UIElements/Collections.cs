// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): ScrollView and Scroller (scroll offset as a translation of
// the content), ListView (one item element per entry, no virtualization; click selects, double click chooses).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class Scroller : VisualElement
    {
        public static readonly string ussClassName = "unity-scroller";
        public event Action<float> valueChanged;
        public Slider slider { get; }

        public Scroller() : this(0, 100, null) { }

        public Scroller(float lowValue, float highValue, Action<float> valueChanged, SliderDirection direction = SliderDirection.Vertical)
        {
            AddToClassList(ussClassName);
            slider = new Slider(lowValue, highValue, direction) { name = "unity-slider" };
            slider.RegisterValueChangedCallback(e => { e.StopPropagation(); this.valueChanged?.Invoke(e.newValue); });
            hierarchy.Add(slider);
            if (valueChanged != null) this.valueChanged += valueChanged;
        }

        public float lowValue { get => slider.lowValue; set => slider.lowValue = value; }
        public float highValue { get => slider.highValue; set => slider.highValue = value; }
        public float value { get => slider.value; set => slider.value = value; }
        public SliderDirection direction { get => slider.direction; set => slider.direction = value; }
    }

    public class ScrollView : VisualElement
    {
        public enum TouchScrollBehavior { Unrestricted, Elastic, Clamped }

        public static readonly string ussClassName = "unity-scroll-view";
        public static readonly string viewportUssClassName = ussClassName + "__content-viewport";
        public static readonly string contentUssClassName = ussClassName + "__content-container";

        readonly VisualElement m_Content;
        Vector2 m_Offset;
        ScrollViewMode m_Mode;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList(ussClassName);
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.AddToClassList(viewportUssClassName);
            contentViewport.style.flexGrow = 1;
            contentViewport.style.overflow = Overflow.Hidden;
            m_Content = new VisualElement { name = "unity-content-container" };
            m_Content.AddToClassList(contentUssClassName);
            m_Content.style.flexShrink = 0;
            contentViewport.Add(m_Content);
            hierarchy.Add(contentViewport);
            horizontalScroller = new Scroller(0, 0, v => scrollOffset = new Vector2(v, m_Offset.y), SliderDirection.Horizontal) { name = "unity-horizontal-scroller" };
            verticalScroller = new Scroller(0, 0, v => scrollOffset = new Vector2(m_Offset.x, v)) { name = "unity-vertical-scroller" };
            horizontalScroller.style.display = DisplayStyle.None;
            verticalScroller.style.display = DisplayStyle.None;
            hierarchy.Add(horizontalScroller);
            hierarchy.Add(verticalScroller);
            mode = scrollViewMode;
            RegisterCallback<WheelEvent>(OnWheel);
            m_Content.RegisterCallback<GeometryChangedEvent>(_ => ClampOffset());
            contentViewport.RegisterCallback<GeometryChangedEvent>(_ => ClampOffset());
        }

        public VisualElement contentViewport { get; }
        public override VisualElement contentContainer => m_Content;
        public Scroller horizontalScroller { get; }
        public Scroller verticalScroller { get; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public float mouseWheelScrollSize { get; set; } = 18f;
        public float horizontalPageSize { get; set; } = -1;
        public float verticalPageSize { get; set; } = -1;
        public TouchScrollBehavior touchScrollBehavior { get; set; } = TouchScrollBehavior.Clamped;
        public float elasticity { get; set; } = 0.1f;
        public float scrollDecelerationRate { get; set; } = 0.135f;
        public bool horizontalScrollingEnabled { get => m_Mode != ScrollViewMode.Vertical; set => mode = value ? (m_Mode == ScrollViewMode.Vertical ? ScrollViewMode.VerticalAndHorizontal : m_Mode) : ScrollViewMode.Vertical; }

        public ScrollViewMode mode
        {
            get => m_Mode;
            set
            {
                m_Mode = value;
                m_Content.style.flexDirection = value == ScrollViewMode.Horizontal ? FlexDirection.Row : FlexDirection.Column;
                m_Content.style.alignSelf = value == ScrollViewMode.Vertical ? Align.Stretch : Align.FlexStart;
                m_Content.style.position = value == ScrollViewMode.VerticalAndHorizontal ? Position.Absolute : Position.Relative;
            }
        }

        Vector2 MaxOffset => new Vector2(
            Math.Max(0, m_Content.LayoutWidth - contentViewport.LayoutWidth),
            Math.Max(0, m_Content.LayoutHeight - contentViewport.LayoutHeight));

        public Vector2 scrollOffset
        {
            get => m_Offset;
            set
            {
                var max = MaxOffset;
                m_Offset = new Vector2(Mathf.Clamp(value.x, 0, max.x), Mathf.Clamp(value.y, 0, max.y));
                m_Content.style.translate = new Translate(-m_Offset.x, -m_Offset.y, 0);
                horizontalScroller.slider.highValue = max.x;
                verticalScroller.slider.highValue = max.y;
                horizontalScroller.slider.SetValueWithoutNotify(m_Offset.x);
                verticalScroller.slider.SetValueWithoutNotify(m_Offset.y);
            }
        }

        void ClampOffset() => scrollOffset = m_Offset;

        void OnWheel(WheelEvent evt)
        {
            var before = m_Offset;
            if (m_Mode == ScrollViewMode.Horizontal) scrollOffset = new Vector2(m_Offset.x + evt.delta.y * mouseWheelScrollSize, m_Offset.y);
            else scrollOffset = new Vector2(m_Offset.x + evt.delta.x * mouseWheelScrollSize, m_Offset.y + evt.delta.y * mouseWheelScrollSize);
            if (m_Offset != before) evt.StopPropagation();
        }

        /// <summary>Scrolls the least needed to show child.</summary>
        public void ScrollTo(VisualElement child)
        {
            if (child == null || !m_Content.Contains(child)) return;
            var r = child.ChangeCoordinatesTo(m_Content, new Rect(0, 0, child.LayoutWidth, child.LayoutHeight));
            float vw = contentViewport.LayoutWidth, vh = contentViewport.LayoutHeight;
            float x = m_Offset.x, y = m_Offset.y;
            if (r.yMin < y) y = r.yMin; else if (r.yMax > y + vh) y = r.yMax - vh;
            if (r.xMin < x) x = r.xMin; else if (r.xMax > x + vw) x = r.xMax - vw;
            scrollOffset = new Vector2(x, y);
        }
    }

    public abstract class BaseVerticalCollectionView : BindableElement
    {
        readonly ScrollView m_ScrollView;
        readonly List<VisualElement> m_Items = new List<VisualElement>();
        readonly List<int> m_Selection = new List<int>();
        IList m_ItemsSource;

        protected BaseVerticalCollectionView()
        {
            m_ScrollView = new ScrollView { name = "unity-scroll-view" };
            m_ScrollView.style.flexGrow = 1;
            hierarchy.Add(m_ScrollView);
            focusable = true;
        }

        public ScrollView scrollView => m_ScrollView;

        public IList itemsSource { get => m_ItemsSource; set { m_ItemsSource = value; Rebuild(); } }
        public Func<VisualElement> makeItem { get; set; }
        public Action<VisualElement, int> bindItem { get; set; }
        public Action<VisualElement, int> unbindItem { get; set; }
        public Action<VisualElement> destroyItem { get; set; }
        public float fixedItemHeight { get; set; } = 22f;
        public SelectionType selectionType { get; set; } = SelectionType.Single;
        public CollectionVirtualizationMethod virtualizationMethod { get; set; }
        public bool showBorder { get; set; }
        public bool reorderable { get; set; }
        public bool horizontalScrollingEnabled { get => m_ScrollView.horizontalScrollingEnabled; set => m_ScrollView.horizontalScrollingEnabled = value; }
        public AlternatingRowBackground showAlternatingRowBackgrounds { get; set; }

        public event Action<IEnumerable<object>> itemsChosen;
        public event Action<IEnumerable<object>> selectionChanged;
        public event Action<IEnumerable<int>> selectedIndicesChanged;

        public int selectedIndex { get => m_Selection.Count == 0 ? -1 : m_Selection[0]; set => SetSelection(value); }
        public IEnumerable<int> selectedIndices => m_Selection.ToArray();
        public object selectedItem => selectedIndex >= 0 && m_ItemsSource != null && selectedIndex < m_ItemsSource.Count ? m_ItemsSource[selectedIndex] : null;

        public IEnumerable<object> selectedItems
        {
            get
            {
                var l = new List<object>();
                if (m_ItemsSource != null) foreach (var i in m_Selection) if (i < m_ItemsSource.Count) l.Add(m_ItemsSource[i]);
                return l;
            }
        }

        public void Rebuild()
        {
            foreach (var e in m_Items)
            {
                int i = (int)e.userData;
                unbindItem?.Invoke(e.ElementAt(0), i);
                destroyItem?.Invoke(e.ElementAt(0));
            }
            m_ScrollView.Clear();
            m_Items.Clear();
            m_Selection.RemoveAll(i => m_ItemsSource == null || i >= m_ItemsSource.Count);
            if (m_ItemsSource == null || makeItem == null) return;
            for (int i = 0; i < m_ItemsSource.Count; i++)
            {
                var row = new VisualElement { userData = i };
                row.AddToClassList("unity-collection-view__item");
                if (virtualizationMethod == CollectionVirtualizationMethod.FixedHeight) row.style.height = fixedItemHeight;
                row.Add(makeItem());
                row.RegisterCallback<PointerDownEvent>(OnRowDown);
                m_ScrollView.Add(row);
                m_Items.Add(row);
                bindItem?.Invoke(row.ElementAt(0), i);
            }
            UpdateSelectionClasses();
        }

        public void RefreshItems()
        {
            if (m_ItemsSource == null || m_Items.Count != m_ItemsSource.Count) { Rebuild(); return; }
            for (int i = 0; i < m_Items.Count; i++) bindItem?.Invoke(m_Items[i].ElementAt(0), i);
        }

        public void RefreshItem(int index)
        {
            if (index >= 0 && index < m_Items.Count) bindItem?.Invoke(m_Items[index].ElementAt(0), index);
        }

        public void ScrollToItem(int index)
        {
            if (m_Items.Count == 0) return;
            if (index < 0 || index >= m_Items.Count) index = m_Items.Count - 1;
            m_ScrollView.ScrollTo(m_Items[index]);
        }

        public VisualElement GetRootElementForIndex(int index) => index >= 0 && index < m_Items.Count ? m_Items[index].ElementAt(0) : null;

        public void SetSelection(int index) => SetSelection(index < 0 ? Array.Empty<int>() : new[] { index });
        public void SetSelection(IEnumerable<int> indices) => Select(indices, true);
        public void SetSelectionWithoutNotify(IEnumerable<int> indices) => Select(indices, false);
        public void ClearSelection() => SetSelection(Array.Empty<int>());
        public void AddToSelection(int index) { var l = new List<int>(m_Selection) { index }; SetSelection(l); }
        public void RemoveFromSelection(int index) { var l = new List<int>(m_Selection); l.Remove(index); SetSelection(l); }

        void Select(IEnumerable<int> indices, bool notify)
        {
            var next = new List<int>();
            if (selectionType != SelectionType.None)
                foreach (var i in indices)
                {
                    if (m_ItemsSource == null || i < 0 || i >= m_ItemsSource.Count || next.Contains(i)) continue;
                    next.Add(i);
                    if (selectionType == SelectionType.Single) break;
                }
            bool same = next.Count == m_Selection.Count && next.TrueForAll(m_Selection.Contains);
            m_Selection.Clear();
            m_Selection.AddRange(next);
            UpdateSelectionClasses();
            if (same || !notify) return;
            selectedIndicesChanged?.Invoke(selectedIndices);
            selectionChanged?.Invoke(selectedItems);
        }

        void UpdateSelectionClasses()
        {
            for (int i = 0; i < m_Items.Count; i++) m_Items[i].EnableInClassList("unity-collection-view__item--selected", m_Selection.Contains(i));
        }

        void OnRowDown(PointerDownEvent evt)
        {
            if (evt.button != 0 || evt.currentTarget is not VisualElement row) return;
            int i = (int)row.userData;
            if (evt.clickCount >= 2) { itemsChosen?.Invoke(new[] { m_ItemsSource[i] }); return; }
            if (selectionType == SelectionType.Multiple && evt.actionKey)
            {
                if (m_Selection.Contains(i)) RemoveFromSelection(i); else AddToSelection(i);
            }
            else SetSelection(i);
        }
    }

    public enum AlternatingRowBackground { None, ContentOnly, All }

    public class ListView : BaseVerticalCollectionView
    {
        public static readonly string ussClassName = "unity-list-view";
        public ListView() { AddToClassList(ussClassName); }

        public ListView(IList itemsSource, float itemHeight = -1, Func<VisualElement> makeItem = null, Action<VisualElement, int> bindItem = null) : this()
        {
            if (itemHeight > 0) fixedItemHeight = itemHeight;
            this.makeItem = makeItem;
            this.bindItem = bindItem;
            this.itemsSource = itemsSource;
        }

        public string headerTitle { get; set; }
        public bool showFoldoutHeader { get; set; }
        public bool showAddRemoveFooter { get; set; }
        public bool showBoundCollectionSize { get; set; }
    }
}
