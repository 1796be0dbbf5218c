// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): VisualElement (tree, names and classes, styles, layout
// results, transforms, focus, scheduling, repaint requests). Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface ITransform
    {
        Vector3 position { get; set; }
        Quaternion rotation { get; set; }
        Vector3 scale { get; set; }
    }

    public partial class VisualElement : Focusable, ITransform
    {
        public static readonly string disabledUssClassName = "unity-disabled";

        internal VisualElement m_Parent;
        internal readonly List<VisualElement> m_Children = new List<VisualElement>();
        readonly List<string> m_ClassList = new List<string>();
        internal readonly InlineStyle m_Style;
        ResolvedStyle m_Resolved;
        internal RuntimePanel elementPanel;
        internal Rect m_Layout = new Rect(0, 0, float.NaN, float.NaN);
        internal bool m_HasLayout;
        bool m_EnabledSelf = true;
        VisualElementStyleSheetSet m_StyleSheets;

        public VisualElement()
        {
            m_Style = new InlineStyle(this);
            focusable = false;
        }

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; } = string.Empty;
        public PickingMode pickingMode { get; set; } = PickingMode.Position;

        // ---------------------------------------------------------------- hierarchy
        public VisualElement parent => m_Parent;
        public virtual VisualElement contentContainer => this;
        public Hierarchy hierarchy => new Hierarchy(this);
        public IPanel panel => elementPanel;

        public void Add(VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            var cc = contentContainer;
            if (cc == this) hierarchy.Add(child); else cc?.Add(child);
        }

        public void Insert(int index, VisualElement element)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            var cc = contentContainer;
            if (cc == this) hierarchy.Insert(index, element); else cc?.Insert(index, element);
        }

        public void Remove(VisualElement element)
        {
            var cc = contentContainer;
            if (cc == this) hierarchy.Remove(element); else cc?.Remove(element);
        }

        public void RemoveAt(int index)
        {
            var cc = contentContainer;
            if (cc == this) hierarchy.RemoveAt(index); else cc?.RemoveAt(index);
        }

        public void Clear()
        {
            var cc = contentContainer;
            if (cc == this) hierarchy.Clear(); else cc?.Clear();
        }

        public VisualElement ElementAt(int index) => this[index];
        public VisualElement this[int key] => contentContainer == this ? hierarchy[key] : contentContainer[key];
        public int childCount => contentContainer == this ? m_Children.Count : contentContainer?.childCount ?? 0;
        public int IndexOf(VisualElement element) => contentContainer == this ? m_Children.IndexOf(element) : contentContainer?.IndexOf(element) ?? -1;
        /// <summary>
        /// This hands out a copy, so the tree may change while the result is looped over; Unity
        /// hands out the live child list, where such a change makes the loop throw.
        /// </summary>
        public IEnumerable<VisualElement> Children() => contentContainer == this ? m_Children.ToArray() : contentContainer?.Children() ?? Array.Empty<VisualElement>();

        public void RemoveFromHierarchy() => m_Parent?.hierarchy.Remove(this);

        public void BringToFront()
        {
            if (m_Parent == null) return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Add(this);
            elementPanel?.MarkLayoutDirty();
        }

        public void SendToBack()
        {
            if (m_Parent == null) return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Insert(0, this);
            elementPanel?.MarkLayoutDirty();
        }

        /// <summary>True when child is this element or one of its descendants.</summary>
        public bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e.m_Parent) if (e == this) return true;
            return false;
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var e = m_Parent; e != null; e = e.m_Parent) if (e is T t) return t;
            return null;
        }

        public struct Hierarchy
        {
            readonly VisualElement owner;
            internal Hierarchy(VisualElement owner) { this.owner = owner; }
            public VisualElement parent => owner.m_Parent;
            public int childCount => owner.m_Children.Count;
            public VisualElement this[int key] => owner.m_Children[key];
            public void Add(VisualElement child) => Insert(owner.m_Children.Count, child);

            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child.Contains(owner)) throw new InvalidOperationException("Cannot insert an element into itself or its descendants");
                if (index < 0 || index > owner.m_Children.Count) throw new ArgumentOutOfRangeException(nameof(index));
                if (child.m_Parent == owner)
                {
                    int old = owner.m_Children.IndexOf(child);
                    owner.m_Children.RemoveAt(old);
                    if (old < index) index--;
                    owner.m_Children.Insert(index, child);
                    owner.elementPanel?.MarkLayoutDirty();
                    return;
                }
                child.RemoveFromHierarchy();
                owner.m_Children.Insert(index, child);
                child.m_Parent = owner;
                child.SetPanel(owner.elementPanel);
                owner.elementPanel?.MarkLayoutDirty();
            }

            public void Remove(VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child.m_Parent != owner) throw new ArgumentException("This VisualElement is not my child");
                RemoveAt(owner.m_Children.IndexOf(child));
            }

            public void RemoveAt(int index)
            {
                var child = owner.m_Children[index];
                child.SetPanel(null);
                owner.m_Children.RemoveAt(index);
                child.m_Parent = null;
                owner.elementPanel?.MarkLayoutDirty();
            }

            public void Clear()
            {
                while (owner.m_Children.Count > 0) RemoveAt(owner.m_Children.Count - 1);
            }
        }

        /// <summary>Moves this subtree to another panel (or none), raising DetachFromPanelEvent before and
        /// AttachToPanelEvent after the change, parent first.</summary>
        internal void SetPanel(RuntimePanel p)
        {
            if (elementPanel == p) return;
            var old = elementPanel;
            var list = new List<VisualElement>();
            CollectSubtree(list);
            if (old != null)
                foreach (var e in list)
                    using (var evt = DetachFromPanelEvent.GetPooled(old, p)) { evt.target = e; e.SendEventNow(evt); }
            foreach (var e in list)
            {
                if (old != null) old.OnElementLeft(e);
                e.elementPanel = p;
            }
            if (p != null)
                foreach (var e in list)
                {
                    e.m_HasLayout = false;
                    using (var evt = AttachToPanelEvent.GetPooled(old, p)) { evt.target = e; e.SendEventNow(evt); }
                    if (e.generateVisualContent != null) e.MarkDirtyRepaint();
                }
        }

        internal void CollectSubtree(List<VisualElement> into)
        {
            into.Add(this);
            foreach (var c in m_Children) c.CollectSubtree(into);
        }

        // ---------------------------------------------------------------- classes
        public void AddToClassList(string className)
        {
            if (string.IsNullOrEmpty(className) || m_ClassList.Contains(className)) return;
            m_ClassList.Add(className);
        }

        public void RemoveFromClassList(string className) => m_ClassList.Remove(className);
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }
        public bool ClassListContains(string cls) => m_ClassList.Contains(cls);

        public VisualElementStyleSheetSet styleSheets => m_StyleSheets ??= new VisualElementStyleSheetSet();

        // ---------------------------------------------------------------- enabled / visible
        public bool enabledSelf => m_EnabledSelf;
        public bool enabledInHierarchy => m_EnabledSelf && (m_Parent == null || m_Parent.enabledInHierarchy);

        public void SetEnabled(bool value)
        {
            if (m_EnabledSelf == value) return;
            m_EnabledSelf = value;
            EnableInClassList(disabledUssClassName, !value);
        }

        // ---------------------------------------------------------------- styles
        public IStyle style => m_Style;
        public IResolvedStyle resolvedStyle => m_Resolved ??= new ResolvedStyle(this);

        internal void OnStyleChanged() => elementPanel?.MarkLayoutDirty();

        // ---------------------------------------------------------------- layout and coordinates
        /// <summary>Position and size in the parent's space as computed by the last layout pass (NaN before it).</summary>
        public Rect layout => m_Layout;

        internal float LayoutWidth => float.IsNaN(m_Layout.width) ? 0 : m_Layout.width;
        internal float LayoutHeight => float.IsNaN(m_Layout.height) ? 0 : m_Layout.height;
        internal Rect rect => new Rect(0, 0, LayoutWidth, LayoutHeight);

        public Rect contentRect
        {
            get
            {
                var rs = resolvedStyle;
                float l = rs.borderLeftWidth + rs.paddingLeft, t = rs.borderTopWidth + rs.paddingTop;
                float w = LayoutWidth - l - rs.borderRightWidth - rs.paddingRight;
                float h = LayoutHeight - t - rs.borderBottomWidth - rs.paddingBottom;
                return new Rect(l, t, Math.Max(0, w), Math.Max(0, h));
            }
        }

        public Rect worldBound => WorldMatrix.TransformRect(rect);
        public Rect localBound => LocalMatrix.TransformRect(rect);

        internal Affine2D LocalMatrix
        {
            get
            {
                float x = float.IsNaN(m_Layout.x) ? 0 : m_Layout.x, y = float.IsNaN(m_Layout.y) ? 0 : m_Layout.y;
                var m = Affine2D.Translation(x, y);
                var rs = (ResolvedStyle)resolvedStyle;
                var t = rs.translate; float deg = rs.rotate.angle.ToDegrees(); var s = rs.scale.value;
                if (t.x == 0 && t.y == 0 && deg == 0 && s.x == 1 && s.y == 1) return m;
                var o = rs.transformOrigin;
                return m * Affine2D.Translation(o.x + t.x, o.y + t.y) * Affine2D.Rotation(deg) * Affine2D.Scaling(s.x, s.y) * Affine2D.Translation(-o.x, -o.y);
            }
        }

        internal Affine2D WorldMatrix => m_Parent == null ? LocalMatrix : m_Parent.WorldMatrix * LocalMatrix;

        internal static float Resolve(Length l, float size) => l.IsAuto() || l.IsNone() ? 0 : l.unit == LengthUnit.Percent ? l.value * size / 100f : l.value;

        public virtual bool ContainsPoint(Vector2 localPoint) => rect.Contains(localPoint);

        // ---------------------------------------------------------------- ITransform (the translate, rotate and scale styles)
        public ITransform transform => this;

        Vector3 ITransform.position
        {
            get => resolvedStyle.translate;
            set => style.translate = new Translate(value.x, value.y, value.z);
        }

        Quaternion ITransform.rotation
        {
            get
            {
                float half = resolvedStyle.rotate.angle.ToRadians() / 2f;
                return new Quaternion { x = 0, y = 0, z = MathF.Sin(half), w = MathF.Cos(half) };
            }
            set
            {
                // rotation about the z axis (the only one a 2D panel shows)
                float deg = 2f * MathF.Atan2(value.z, value.w) * 180f / MathF.PI;
                style.rotate = new Rotate(deg);
            }
        }

        Vector3 ITransform.scale
        {
            get => resolvedStyle.scale.value;
            set => style.scale = new Scale(value);
        }

        // ---------------------------------------------------------------- focus
        public override FocusController focusController => elementPanel?.focusController;

        public override bool canGrabFocus
        {
            get
            {
                if (!focusable || elementPanel == null || !enabledInHierarchy) return false;
                for (var e = this; e != null; e = e.m_Parent)
                    if (e.resolvedStyle.display == DisplayStyle.None) return false;
                return resolvedStyle.visibility == Visibility.Visible;
            }
        }

        // ---------------------------------------------------------------- scheduling and repaint
        public IVisualElementScheduler schedule => new ElementScheduler(this);

        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        public void MarkDirtyRepaint()
        {
            elementPanel?.AddRepaint(this);
        }

        // ---------------------------------------------------------------- events
        public override void SendEvent(EventBase e)
        {
            if (e == null) return;
            e.target ??= this;
            EventDispatcher.Dispatch(e, elementPanel);
        }

        internal void SendEventNow(EventBase e) => EventDispatcher.DispatchNow(e);

        public override string ToString() => GetType().Name + " " + name + " " + layout;
    }

    /// <summary>The style sheets attached to an element. Style sheets are cosmetic here: they are kept, not applied.</summary>
    public sealed class VisualElementStyleSheetSet
    {
        readonly List<StyleSheet> m_Sheets = new List<StyleSheet>();
        public void Add(StyleSheet styleSheet) { if (styleSheet != null && !m_Sheets.Contains(styleSheet)) m_Sheets.Add(styleSheet); }
        public bool Remove(StyleSheet styleSheet) => m_Sheets.Remove(styleSheet);
        public bool Contains(StyleSheet styleSheet) => m_Sheets.Contains(styleSheet);
        public void Clear() => m_Sheets.Clear();
        public int count => m_Sheets.Count;
        public StyleSheet this[int index] => m_Sheets[index];
    }

    public static partial class VisualElementExtensions
    {
        public static Vector2 WorldToLocal(this VisualElement ele, Vector2 p) => ele.WorldMatrix.Inverse().TransformPoint(p);
        public static Vector2 LocalToWorld(this VisualElement ele, Vector2 p) => ele.WorldMatrix.TransformPoint(p);
        public static Rect WorldToLocal(this VisualElement ele, Rect r) => ele.WorldMatrix.Inverse().TransformRect(r);
        public static Rect LocalToWorld(this VisualElement ele, Rect r) => ele.WorldMatrix.TransformRect(r);
        public static Rect ChangeCoordinatesTo(this VisualElement src, VisualElement dest, Rect rect) => dest.WorldToLocal(src.LocalToWorld(rect));

        public static void StretchToParentSize(this VisualElement elem)
        {
            var s = elem.style;
            s.position = Position.Absolute;
            s.left = 0; s.top = 0; s.right = 0; s.bottom = 0;
        }

        public static void AddManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null) manipulator.target = ele;
        }

        public static void RemoveManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null) manipulator.target = null;
        }
    }

    /// <summary>2D affine transform (the stand-in's matrix for element positions).</summary>
    internal readonly struct Affine2D
    {
        readonly float a, b, c, d, tx, ty; // x' = a x + c y + tx, y' = b x + d y + ty
        Affine2D(float a, float b, float c, float d, float tx, float ty) { this.a = a; this.b = b; this.c = c; this.d = d; this.tx = tx; this.ty = ty; }
        public static readonly Affine2D Identity = new Affine2D(1, 0, 0, 1, 0, 0);
        public static Affine2D Translation(float x, float y) => new Affine2D(1, 0, 0, 1, x, y);
        public static Affine2D Scaling(float x, float y) => new Affine2D(x, 0, 0, y, 0, 0);

        public static Affine2D Rotation(float degrees)
        {
            float r = degrees * MathF.PI / 180f, cos = MathF.Cos(r), sin = MathF.Sin(r);
            return new Affine2D(cos, sin, -sin, cos, 0, 0);
        }

        public static Affine2D operator *(Affine2D m, Affine2D n) => new Affine2D(
            m.a * n.a + m.c * n.b, m.b * n.a + m.d * n.b,
            m.a * n.c + m.c * n.d, m.b * n.c + m.d * n.d,
            m.a * n.tx + m.c * n.ty + m.tx, m.b * n.tx + m.d * n.ty + m.ty);

        public Affine2D Inverse()
        {
            float det = a * d - b * c;
            if (det == 0) return Identity;
            float ia = d / det, ib = -b / det, ic = -c / det, id = a / det;
            return new Affine2D(ia, ib, ic, id, -(ia * tx + ic * ty), -(ib * tx + id * ty));
        }

        public Vector2 TransformPoint(Vector2 p) => new Vector2(a * p.x + c * p.y + tx, b * p.x + d * p.y + ty);

        public Rect TransformRect(Rect r)
        {
            var p0 = TransformPoint(new Vector2(r.x, r.y));
            var p1 = TransformPoint(new Vector2(r.x + r.width, r.y));
            var p2 = TransformPoint(new Vector2(r.x, r.y + r.height));
            var p3 = TransformPoint(new Vector2(r.x + r.width, r.y + r.height));
            float minX = MathF.Min(MathF.Min(p0.x, p1.x), MathF.Min(p2.x, p3.x)), maxX = MathF.Max(MathF.Max(p0.x, p1.x), MathF.Max(p2.x, p3.x));
            float minY = MathF.Min(MathF.Min(p0.y, p1.y), MathF.Min(p2.y, p3.y)), maxY = MathF.Max(MathF.Max(p0.y, p1.y), MathF.Max(p2.y, p3.y));
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }
    }
}
