// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): panels (IPanel, picking, pointer capture, focus) and the
// per-frame update (scheduler, layout, GeometryChangedEvent, generateVisualContent), hooked into the player loop.
//
// Stand-in hooks (not Unity API):
//   UIElementsRuntime.Update()          runs one UI update of every panel (the player loop calls it each frame).
//   UIElementsRuntime.ValidateLayout()  runs the layout pass now where something changed.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.UIElements
{
    public interface IPanel : IDisposable
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
        VisualElement PickAll(Vector2 point, List<VisualElement> picked);
    }

    internal sealed class RuntimePanel : IPanel
    {
        internal readonly PanelSettings settings;
        readonly VisualElement m_Root;
        readonly FocusController m_Focus;
        internal bool layoutDirty = true;
        readonly HashSet<VisualElement> m_Repaint = new HashSet<VisualElement>();
        readonly Dictionary<int, VisualElement> m_Capture = new Dictionary<int, VisualElement>();
        internal readonly PointerState pointer = new PointerState();

        internal RuntimePanel(PanelSettings settings)
        {
            this.settings = settings;
            m_Focus = new FocusController(this);
            m_Root = new VisualElement { name = "PanelRoot", pickingMode = PickingMode.Ignore };
            m_Root.elementPanel = this;
            UIElementsRuntime.Register(this);
        }

        public VisualElement visualTree => m_Root;
        public FocusController focusController => m_Focus;
        public void Dispose() => UIElementsRuntime.Unregister(this);

        internal void MarkLayoutDirty() => layoutDirty = true;

        /// <summary>Panel size in its own (scaled) pixels.</summary>
        internal Vector2 Size
        {
            get
            {
                float w = Screen.width, h = Screen.height;
                var tex = settings != null ? settings.targetTexture : null;
                if (tex != null) { w = tex.width; h = tex.height; }
                float s = Scale(w, h);
                return new Vector2(w / s, h / s);
            }
        }

        internal float Scale(float w, float h)
        {
            if (settings == null) return 1f;
            // This stub never reads the match and screenMatchMode settings or the
            // ConstantPhysicalSize mode. With ScaleWithScreenSize, the factor here always follows
            // the width alone, whereas Unity blends width and height according to match.
            float s = settings.scale <= 0 ? 1f : settings.scale;
            // scale with screen size, matching the width (Unity's default match)
            if (settings.scaleMode == PanelScaleMode.ScaleWithScreenSize && settings.referenceResolution.x > 0)
                s *= w / settings.referenceResolution.x;
            return s;
        }

        internal Vector2 ScreenToPanel(Vector2 screen)
        {
            var f = settings?.screenToPanelSpace;
            if (f != null) return f(screen);
            float s = Scale(Screen.width, Screen.height);
            return new Vector2(screen.x / s, screen.y / s);
        }

        // ---------------------------------------------------------------- picking
        public VisualElement Pick(Vector2 point)
        {
            UIElementsRuntime.ValidateLayout(this);
            return PickRec(m_Root, Affine2D.Identity, point, null);
        }

        public VisualElement PickAll(Vector2 point, List<VisualElement> picked)
        {
            UIElementsRuntime.ValidateLayout(this);
            picked?.Clear();
            return PickRec(m_Root, Affine2D.Identity, point, picked);
        }

        static VisualElement PickRec(VisualElement e, Affine2D parentWorld, Vector2 point, List<VisualElement> all)
        {
            var rs = (ResolvedStyle)e.resolvedStyle;
            if (rs.display == DisplayStyle.None) return null;
            var world = parentWorld * e.LocalMatrix;
            var local = world.Inverse().TransformPoint(point);
            if (rs.overflowHidden && !e.rect.Contains(local)) return null;
            VisualElement found = null;
            for (int i = e.m_Children.Count - 1; i >= 0; i--)
            {
                var r = PickRec(e.m_Children[i], world, point, all);
                if (r == null) continue;
                found ??= r;
                if (all == null) return found;
            }
            if (e.pickingMode == PickingMode.Position && rs.visibility == Visibility.Visible && e.ContainsPoint(local))
            {
                all?.Add(e);
                found ??= e;
            }
            return found;
        }

        // ---------------------------------------------------------------- capture
        internal VisualElement GetCapture(int pointerId) => m_Capture.TryGetValue(pointerId, out var c) ? c : null;

        internal void SetCapture(int pointerId, VisualElement element)
        {
            var old = GetCapture(pointerId);
            if (old == element) return;
            if (element == null) m_Capture.Remove(pointerId); else m_Capture[pointerId] = element;
            // Only the element that loses capture is told, and it is told at once. Unity also
            // sends a PointerCaptureEvent to the element that gains capture.
            if (old != null)
                using (var e = PointerCaptureOutEvent.GetPooled(old, element, pointerId)) old.SendEvent(e);
        }

        /// <summary>An element leaves this panel: it loses capture, focus and pending repaint.</summary>
        internal void OnElementLeft(VisualElement e)
        {
            foreach (var kv in new List<KeyValuePair<int, VisualElement>>(m_Capture))
                if (kv.Value == e) SetCapture(kv.Key, null);
            if (m_Focus.focusedElement == e) m_Focus.SwitchFocus(null);
            m_Repaint.Remove(e);
            pointer.Forget(e);
        }

        internal void AddRepaint(VisualElement e) => m_Repaint.Add(e);

        internal void Repaint()
        {
            if (m_Repaint.Count == 0) return;
            var list = new List<VisualElement>(m_Repaint);
            m_Repaint.Clear();
            foreach (var e in list)
            {
                if (e.generateVisualContent == null || e.elementPanel != this || !IsDisplayed(e)) continue;
                try { e.generateVisualContent(new MeshGenerationContext(e)); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        static bool IsDisplayed(VisualElement e)
        {
            for (; e != null; e = e.m_Parent) if (e.resolvedStyle.display == DisplayStyle.None) return false;
            return true;
        }

        internal sealed class PointerState
        {
            public Vector2 position;
            public int pressedButtons;
            public readonly List<VisualElement> hover = new List<VisualElement>();
            public VisualElement downTarget;
            public int downButton;
            public int clickCount;
            public double lastDownTime = double.NegativeInfinity;
            public Vector2 lastDownPosition;
            public void Forget(VisualElement e) { hover.Remove(e); if (downTarget == e) downTarget = null; }
        }
    }

    public static partial class UIElementsRuntime
    {
        static readonly List<RuntimePanel> s_Panels = new List<RuntimePanel>();
        static bool s_Hooked;

        internal static void Register(RuntimePanel p)
        {
            s_Panels.Add(p);
            if (s_Hooked) return;
            s_Hooked = true;
            Player.Hook(PlayerStage.PreLateUpdate, Update);
        }

        internal static void Unregister(RuntimePanel p) => s_Panels.Remove(p);
        internal static bool IsLive(RuntimePanel p) => p != null && s_Panels.Contains(p);

        /// <summary>One UI update: scheduled items, then layout (raising GeometryChangedEvent), then repaint.</summary>
        public static void Update()
        {
            Scheduler.Tick();
            foreach (var p in s_Panels.ToArray())
            {
                ValidateLayout(p);
                p.Repaint();
            }
        }

        public static void ValidateLayout()
        {
            foreach (var p in s_Panels.ToArray()) ValidateLayout(p);
        }

        internal static void ValidateLayout(RuntimePanel p)
        {
            // GeometryChangedEvent callbacks may change styles again: a few passes at most, as Unity does.
            for (int pass = 0; pass < 5 && p.layoutDirty; pass++)
            {
                p.layoutDirty = false;
                var changed = LayoutEngine.Run(p.visualTree, p.Size);
                foreach (var (e, oldRect) in changed)
                {
                    // an element that changed size is drawn again
                    if (e.generateVisualContent != null) p.AddRepaint(e);
                    using (var evt = GeometryChangedEvent.GetPooled(oldRect, e.layout)) { evt.target = e; e.SendEvent(evt); }
                }
            }
        }
    }

    // -------------------------------------------------------------------- focus
    public abstract partial class Focusable : CallbackEventHandler
    {
        bool m_Focusable;
        public virtual bool focusable { get => m_Focusable; set => m_Focusable = value; }
        public int tabIndex { get; set; }
        public bool delegatesFocus { get; set; }
        public abstract FocusController focusController { get; }
        public virtual bool canGrabFocus => m_Focusable;

        public virtual void Focus()
        {
            var fc = focusController;
            if (fc == null) return;
            if (delegatesFocus && this is VisualElement ve)
            {
                var list = new List<VisualElement>();
                ve.CollectSubtree(list);
                foreach (var c in list)
                    if (c != ve && c.canGrabFocus) { fc.SwitchFocus(c); return; }
            }
            if (canGrabFocus) fc.SwitchFocus(this);
        }

        public virtual void Blur()
        {
            // A focus delegated to an element inside this one ends with it, as in Unity.
            var fc = focusController;
            if (fc == null) return;
            var f = fc.focusedElement;
            if (f == this || (delegatesFocus && this is VisualElement ve && f is VisualElement fe && ve.Contains(fe))) fc.SwitchFocus(null);
        }
    }

    public class FocusController
    {
        readonly RuntimePanel m_Panel;
        Focusable m_Focused;
        EventBase m_Ignored;

        internal FocusController(RuntimePanel panel) { m_Panel = panel; }

        public Focusable focusedElement => m_Focused;

        /// <summary>The pointer-down event given here will not move the focus.</summary>
        public void IgnoreEvent(EventBase evt) => m_Ignored = evt;
        internal bool IsIgnored(EventBase evt) => evt != null && ReferenceEquals(m_Ignored, evt);

        /// <summary>FocusOut to the old element, then FocusIn to the new one, as Unity sends them.</summary>
        internal void SwitchFocus(Focusable newFocus)
        {
            // This stub sends only FocusOutEvent and FocusInEvent. Unity follows them with a
            // BlurEvent to the old element and a FocusEvent to the new one.
            var old = m_Focused;
            if (old == newFocus) return;
            m_Focused = newFocus;
            if (old != null) using (var e = FocusOutEvent.GetPooled(old, newFocus)) old.SendEvent(e);
            if (newFocus != null) using (var e = FocusInEvent.GetPooled(newFocus, old)) newFocus.SendEvent(e);
        }
    }

    // -------------------------------------------------------------------- pointer capture
    public static class PointerCaptureHelper
    {
        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) =>
            handler is VisualElement ve && ve.elementPanel != null && ve.elementPanel.GetCapture(pointerId) == ve;

        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            if (handler is VisualElement ve && ve.elementPanel != null) ve.elementPanel.SetCapture(pointerId, ve);
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (handler is VisualElement ve && ve.elementPanel != null && ve.elementPanel.GetCapture(pointerId) == ve)
                ve.elementPanel.SetCapture(pointerId, null);
        }

        public static IEventHandler GetCapturingElement(this IPanel panel, int pointerId) => (panel as RuntimePanel)?.GetCapture(pointerId);
        public static void ReleasePointer(this IPanel panel, int pointerId) => (panel as RuntimePanel)?.SetCapture(pointerId, null);
    }

    public static class RuntimePanelUtils
    {
        /// <summary>Screen position (origin top-left, pixels) to panel position.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) =>
            panel is RuntimePanel p ? p.ScreenToPanel(screenPosition) : screenPosition;
    }
}
