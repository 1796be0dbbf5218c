// Stand-in for Unity UI Toolkit's input processing (the event system feeding panels). Not a Unity API: the
// stand-in's own input calls, for the start and for tests. Positions are in panel coordinates.
//   UIElementsInput.PointerDown/PointerMove/PointerUp/Click(panel, position, button, modifiers)
//   UIElementsInput.Click(element)             clicks the centre of an element's worldBound
//   UIElementsInput.Wheel(panel, position, delta)
//   UIElementsInput.KeyDown/KeyUp/Key(panel, keyCode, character, modifiers), Type(panel, text)
// Pointer events go to the capturing element, else to the picked element (topmost visible pickable element whose
// bounds hold the point), else to the panel root; MouseDown/MouseMove follow the pointer events as in Unity, enter
// and leave events are raised as the hovered element changes, a press moves the focus, and a press and release on
// one element raise ClickEvent. Key events go to the focused element, else to the panel root.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine.UIElements
{
    public static class UIElementsInput
    {
        const double DoubleClickSeconds = 0.5;
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();

        public static void PointerMove(IPanel panel, Vector2 position, EventModifiers modifiers = EventModifiers.None) =>
            Pointer(panel, 0, position, -1, modifiers);

        public static void PointerDown(IPanel panel, Vector2 position, int button = 0, EventModifiers modifiers = EventModifiers.None) =>
            Pointer(panel, 1, position, button, modifiers);

        public static void PointerUp(IPanel panel, Vector2 position, int button = 0, EventModifiers modifiers = EventModifiers.None) =>
            Pointer(panel, 2, position, button, modifiers);

        public static void Click(IPanel panel, Vector2 position, int button = 0, EventModifiers modifiers = EventModifiers.None)
        {
            PointerMove(panel, position, modifiers);
            PointerDown(panel, position, button, modifiers);
            PointerUp(panel, position, button, modifiers);
        }

        public static void Click(VisualElement element, int button = 0, EventModifiers modifiers = EventModifiers.None)
        {
            UIElementsRuntime.ValidateLayout();
            Click(element.panel, element.worldBound.center, button, modifiers);
        }

        public static void Wheel(IPanel panel, Vector2 position, Vector2 delta, EventModifiers modifiers = EventModifiers.None)
        {
            if (panel is not RuntimePanel p) return;
            PointerMove(panel, position, modifiers);
            var target = Target(p, position);
            var e = WheelEvent.Make(position, new Vector3(delta.x, delta.y, 0), modifiers);
            e.target = target;
            target.SendEvent(e);
        }

        /// <summary>A key press; arrows and Tab then raise NavigationMoveEvent as a runtime panel does.</summary>
        public static void KeyDown(IPanel panel, KeyCode keyCode, char character = '\0', EventModifiers modifiers = EventModifiers.None)
        {
            var target = KeyTarget(panel);
            if (target == null) return;
            var e = Keyed(KeyDownEvent.GetPooled(character, keyCode, modifiers), panel);
            target.SendEvent(e);
            if (e.isDefaultPrevented) return;
            var dir = keyCode switch
            {
                KeyCode.LeftArrow => NavigationMoveEvent.Direction.Left,
                KeyCode.RightArrow => NavigationMoveEvent.Direction.Right,
                KeyCode.UpArrow => NavigationMoveEvent.Direction.Up,
                KeyCode.DownArrow => NavigationMoveEvent.Direction.Down,
                KeyCode.Tab => (modifiers & EventModifiers.Shift) != 0 ? NavigationMoveEvent.Direction.Previous : NavigationMoveEvent.Direction.Next,
                _ => NavigationMoveEvent.Direction.None,
            };
            if (dir == NavigationMoveEvent.Direction.None) return;
            var nav = NavigationMoveEvent.GetPooled(dir, modifiers);
            target = KeyTarget(panel);
            nav.target = target;
            target.SendEvent(nav);
        }

        public static void KeyUp(IPanel panel, KeyCode keyCode, char character = '\0', EventModifiers modifiers = EventModifiers.None) =>
            KeyTarget(panel)?.SendEvent(Keyed(KeyUpEvent.GetPooled(character, keyCode, modifiers), panel));

        public static void Key(IPanel panel, KeyCode keyCode, char character = '\0', EventModifiers modifiers = EventModifiers.None)
        {
            KeyDown(panel, keyCode, character, modifiers);
            KeyUp(panel, keyCode, character, modifiers);
        }

        /// <summary>Types text into the focused element, one character at a time.</summary>
        public static void Type(IPanel panel, string text)
        {
            foreach (var c in text)
                Key(panel, c == '\n' ? KeyCode.Return : KeyCode.None, c);
        }

        static EventBase Keyed(EventBase e, IPanel panel) { e.target = KeyTarget(panel); return e; }

        static VisualElement KeyTarget(IPanel panel) => panel == null ? null : panel.focusController?.focusedElement as VisualElement ?? panel.visualTree;

        static VisualElement Target(RuntimePanel p, Vector2 position) => p.GetCapture(PointerId.mousePointerId) ?? p.Pick(position) ?? p.visualTree;

        static void Pointer(IPanel panel, int kind, Vector2 position, int button, EventModifiers modifiers)
        {
            if (panel is not RuntimePanel p) return;
            var st = p.pointer;
            var picked = p.Pick(position);
            var delta = position - st.position;
            st.position = position;
            UpdateHover(p, picked, modifiers);

            int clicks = 0;
            if (kind == 1)
            {
                double now = s_Clock.Elapsed.TotalSeconds;
                bool again = now - st.lastDownTime < DoubleClickSeconds && button == st.downButton
                             && Math.Abs(position.x - st.lastDownPosition.x) < 5 && Math.Abs(position.y - st.lastDownPosition.y) < 5;
                st.clickCount = again ? st.clickCount + 1 : 1;
                st.lastDownTime = now;
                st.lastDownPosition = position;
                st.downButton = button;
                st.downTarget = picked;
                st.pressedButtons |= 1 << button;
                clicks = st.clickCount;
            }
            else if (kind == 2)
            {
                st.pressedButtons &= ~(1 << button);
                clicks = st.clickCount;
            }

            var target = Target(p, position);
            EventBase pe = kind switch { 1 => PointerDownEvent.GetPooled(), 2 => PointerUpEvent.GetPooled(), _ => PointerMoveEvent.GetPooled() };
            SetPointer(pe, button, st.pressedButtons, position, delta, clicks, modifiers);
            pe.target = target;
            target.SendEvent(pe);

            // Pointer up sends no compatibility mouse event here, unlike Unity, which follows a
            // mouse PointerUpEvent with a MouseUpEvent.
            if (!pe.isDefaultPrevented && kind != 2)
            {
                EventBase me = kind == 1 ? MouseDownEvent.GetPooled() : MouseMoveEvent.GetPooled();
                SetMouse(me, button, st.pressedButtons, position, delta, clicks, modifiers);
                // the compatibility mouse event goes where the pointer event went (a capture taken meanwhile applies
                // from the next event on)
                me.target = target;
                target.SendEvent(me);
            }

            if (kind == 1 && !p.focusController.IsIgnored(pe))
            {
                Focusable next = null;
                for (var e = picked; e != null; e = e.parent)
                    if (e.focusable) { next = e.canGrabFocus ? e : null; break; }
                if (next != null) next.Focus(); else p.focusController.SwitchFocus(null);
            }

            if (kind == 2)
            {
                if (picked != null && picked == st.downTarget && button == st.downButton)
                {
                    var ce = ClickEvent.GetPooled();
                    SetPointer(ce, button, st.pressedButtons, position, delta, clicks, modifiers);
                    ce.target = picked;
                    picked.SendEvent(ce);
                }
                if (st.pressedButtons == 0) st.downTarget = null;
            }
        }

        static void SetPointer(EventBase e, int button, int pressed, Vector2 pos, Vector2 delta, int clicks, EventModifiers mods)
        {
            switch (e)
            {
                case PointerDownEvent d: d.Set(PointerId.mousePointerId, PointerType.mouse, button, pressed, pos, delta, clicks, mods); break;
                case PointerUpEvent u: u.Set(PointerId.mousePointerId, PointerType.mouse, button, pressed, pos, delta, clicks, mods); break;
                case PointerMoveEvent m: m.Set(PointerId.mousePointerId, PointerType.mouse, -1, pressed, pos, delta, 0, mods); break;
                case ClickEvent c: c.Set(PointerId.mousePointerId, PointerType.mouse, button, pressed, pos, delta, clicks, mods); break;
                case PointerEnterEvent en: en.Set(PointerId.mousePointerId, PointerType.mouse, -1, pressed, pos, delta, 0, mods); break;
                case PointerLeaveEvent lv: lv.Set(PointerId.mousePointerId, PointerType.mouse, -1, pressed, pos, delta, 0, mods); break;
            }
        }

        static void SetMouse(EventBase e, int button, int pressed, Vector2 pos, Vector2 delta, int clicks, EventModifiers mods)
        {
            switch (e)
            {
                case MouseDownEvent d: d.Set(button, pressed, pos, delta, clicks, mods); break;
                case MouseMoveEvent m: m.Set(button, pressed, pos, delta, clicks, mods); break;
                case MouseEnterEvent en: en.Set(0, pressed, pos, delta, 0, mods); break;
                case MouseLeaveEvent lv: lv.Set(0, pressed, pos, delta, 0, mods); break;
            }
        }

        /// <summary>Leave events for the elements the pointer left (innermost first), enter events for the ones it
        /// entered (outermost first).</summary>
        static void UpdateHover(RuntimePanel p, VisualElement picked, EventModifiers mods)
        {
            var st = p.pointer;
            var chain = new List<VisualElement>();
            for (var e = picked; e != null; e = e.parent) chain.Add(e);
            var oldTop = st.hover.Count > 0 ? st.hover[0] : null;
            if (oldTop == picked) return;
            var old = new List<VisualElement>(st.hover);
            st.hover.Clear();
            st.hover.AddRange(chain);

            foreach (var e in old)
                if (!chain.Contains(e)) Send(e, PointerLeaveEvent.GetPooled(), MouseLeaveEvent.GetPooled(), st, mods);
            for (int i = chain.Count - 1; i >= 0; i--)
                if (!old.Contains(chain[i])) Send(chain[i], PointerEnterEvent.GetPooled(), MouseEnterEvent.GetPooled(), st, mods);
        }

        static void Send(VisualElement target, EventBase pointerEvent, EventBase mouseEvent, RuntimePanel.PointerState st, EventModifiers mods)
        {
            SetPointer(pointerEvent, -1, st.pressedButtons, st.position, default, 0, mods);
            pointerEvent.target = target;
            target.SendEvent(pointerEvent);
            SetMouse(mouseEvent, 0, st.pressedButtons, st.position, default, 0, mods);
            mouseEvent.target = target;
            target.SendEvent(mouseEvent);
        }
    }
}
