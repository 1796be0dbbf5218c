// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): ScrollView (the scroll offset is a translation of the
// content; the wheel scrolls) and ListView (one item element per entry, no virtualization; a click selects).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class ScrollView : VisualElement
    {
        public enum TouchScrollBehavior { Unrestricted, Elastic, Clamped }

        public static readonly string ussClassName = "unity-scroll-view";
        public static readonly string viewportUssClassName = ussClassName + "__content-viewport";
        public static readonly string contentUssClassName = ussClassName + "__content-container";

        readonly VisualElement m_Viewport;
        readonly VisualElement m_Content;
        Vector2 m_Offset;
        ScrollViewMode m_Mode;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList(ussClassName);
            m_Viewport = new VisualElement { name = "unity-content-viewport" };
            m_Viewport.AddToClassList(viewportUssClassName);
            m_Viewport.style.flexGrow = 1;
            m_Viewport.style.overflow = Overflow.Hidden;
            m_Content = new VisualElement { name = "unity-content-container" };
            m_Content.AddToClassList(contentUssClassName);
            m_Content.style.flexShrink = 0;
            m_Viewport.Add(m_Content);
            hierarchy.Add(m_Viewport);
            mode = scrollViewMode;
            RegisterCallback<WheelEvent>(OnWheel);
            m_Content.RegisterCallback<GeometryChangedEvent>(_ => scrollOffset = m_Offset);
            m_Viewport.RegisterCallback<GeometryChangedEvent>(_ => scrollOffset = m_Offset);
        }

        public override VisualElement contentContainer => m_Content;
        /// <summary>
        /// These settings are only stored: no Scroller children exist here, unlike Unity's
        /// ScrollView, where they show or hide the scrollers and set touch scrolling.
        /// </summary>
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public float mouseWheelScrollSize { get; set; } = 18f;
        public TouchScrollBehavior touchScrollBehavior { get; set; } = TouchScrollBehavior.Clamped;

        public bool horizontalScrollingEnabled
        {
            get => m_Mode != ScrollViewMode.Vertical;
            set => mode = value ? ScrollViewMode.VerticalAndHorizontal : ScrollViewMode.Vertical;
        }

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

        /// <summary>Offset of the content, kept between 0 and how far the content overflows the viewport.</summary>
        public Vector2 scrollOffset
        {
            get => m_Offset;
            set
            {
                float maxX = Math.Max(0, m_Content.LayoutWidth - m_Viewport.LayoutWidth), maxY = Math.Max(0, m_Content.LayoutHeight - m_Viewport.LayoutHeight);
                m_Offset = new Vector2(Mathf.Clamp(value.x, 0, maxX), Mathf.Clamp(value.y, 0, maxY));
                m_Content.style.translate = new Translate(-m_Offset.x, -m_Offset.y, 0);
            }
        }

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
            // A null child or one outside the content is silently ignored here; Unity's ScrollView
            // throws ArgumentNullException or ArgumentException for these.
            if (child == null || !m_Content.Contains(child)) return;
            var r = child.ChangeCoordinatesTo(m_Content, new Rect(0, 0, child.LayoutWidth, child.LayoutHeight));
            float vw = m_Viewport.LayoutWidth, vh = m_Viewport.LayoutHeight;
            float x = m_Offset.x, y = m_Offset.y;
            if (r.yMin < y) y = r.yMin; else if (r.yMax > y + vh) y = r.yMax - vh;
            if (r.xMin < x) x = r.xMin; else if (r.xMax > x + vw) x = r.xMax - vw;
            scrollOffset = new Vector2(x, y);
        }
    }

    public abstract class BaseVerticalCollectionView : VisualElement
    {
        readonly ScrollView m_ScrollView;
        readonly List<VisualElement> m_Rows = new List<VisualElement>();
        readonly List<int> m_Selection = new List<int>();
        IList m_ItemsSource;

        protected BaseVerticalCollectionView()
        {
            m_ScrollView = new ScrollView { name = "unity-scroll-view" };
            m_ScrollView.style.flexGrow = 1;
            hierarchy.Add(m_ScrollView);
            focusable = true;
        }

        public IList itemsSource { get => m_ItemsSource; set { m_ItemsSource = value; Rebuild(); } }
        public Func<VisualElement> makeItem { get; set; }
        public Action<VisualElement, int> bindItem { get; set; }
        public float fixedItemHeight { get; set; } = 22f;
        public SelectionType selectionType { get; set; } = SelectionType.Single;
        public CollectionVirtualizationMethod virtualizationMethod { get; set; }
        public bool horizontalScrollingEnabled { get => m_ScrollView.horizontalScrollingEnabled; set => m_ScrollView.horizontalScrollingEnabled = value; }

        public event Action<IEnumerable<object>> selectionChanged;

        public int selectedIndex { get => m_Selection.Count == 0 ? -1 : m_Selection[0]; set => SetSelection(value); }

        /// <summary>Makes one item element per entry of itemsSource and binds it.</summary>
        public void Rebuild()
        {
            m_ScrollView.Clear();
            m_Rows.Clear();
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
                m_Rows.Add(row);
                bindItem?.Invoke(row.ElementAt(0), i);
            }
            UpdateSelectionClasses();
        }

        public void RefreshItems()
        {
            if (m_ItemsSource == null || m_Rows.Count != m_ItemsSource.Count) { Rebuild(); return; }
            for (int i = 0; i < m_Rows.Count; i++) bindItem?.Invoke(m_Rows[i].ElementAt(0), i);
        }

        public void ScrollToItem(int index)
        {
            if (m_Rows.Count == 0) return;
            if (index < 0 || index >= m_Rows.Count) index = m_Rows.Count - 1;
            m_ScrollView.ScrollTo(m_Rows[index]);
        }

        public void SetSelection(int index)
        {
            var next = new List<int>();
            if (selectionType != SelectionType.None && m_ItemsSource != null && index >= 0 && index < m_ItemsSource.Count) next.Add(index);
            bool same = next.Count == m_Selection.Count && next.TrueForAll(m_Selection.Contains);
            m_Selection.Clear();
            m_Selection.AddRange(next);
            UpdateSelectionClasses();
            if (same) return;
            var items = new List<object>();
            foreach (var i in m_Selection) items.Add(m_ItemsSource[i]);
            selectionChanged?.Invoke(items);
        }

        void UpdateSelectionClasses()
        {
            for (int i = 0; i < m_Rows.Count; i++) m_Rows[i].EnableInClassList("unity-collection-view__item--selected", m_Selection.Contains(i));
        }

        /// <summary>
        /// Every left press replaces the selection with its own row, even when selectionType is
        /// Multiple, so modifier keys never add to the selection as they do in Unity's ListView;
        /// there is also no double-click choosing.
        /// </summary>
        void OnRowDown(PointerDownEvent evt)
        {
            if (evt.button == 0 && evt.currentTarget is VisualElement row) SetSelection((int)row.userData);
        }
    }

    public class ListView : BaseVerticalCollectionView
    {
        public static readonly string ussClassName = "unity-list-view";
        public ListView() { AddToClassList(ussClassName); }
    }
}
