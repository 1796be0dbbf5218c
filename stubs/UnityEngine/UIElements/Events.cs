// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): the event types (pointer, mouse, keyboard, focus, change,
// panel, geometry, navigation, command).
using System;

namespace UnityEngine.UIElements
{
    // ------------------------------------------------------------------ pointer
    public interface IPointerEvent
    {
        int pointerId { get; }
        int button { get; }
        int pressedButtons { get; }
        Vector3 position { get; }
        Vector3 localPosition { get; }
        Vector3 deltaPosition { get; }
        int clickCount { get; }
        EventModifiers modifiers { get; }
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; protected set; }
        public string pointerType { get; protected set; }
        public bool isPrimary { get; protected set; }
        public int button { get; protected set; }
        public int pressedButtons { get; protected set; }
        public Vector3 position { get; protected set; }
        public Vector3 localPosition { get => currentTarget is VisualElement ve ? (Vector3)ve.WorldToLocal(position) : position; private set { } } // follows currentTarget
        public Vector3 deltaPosition { get; protected set; }
        public int clickCount { get; protected set; }
        public EventModifiers modifiers { get; protected set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool actionKey => Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer ? commandKey : ctrlKey;

        protected override void Init()
        {
            base.Init();
            propagation = EventPropagation.Bubbles | EventPropagation.TricklesDown | EventPropagation.SkipDisabled;
            pointerId = 0; pointerType = PointerType.mouse; isPrimary = true; button = -1; pressedButtons = 0;
            position = default; deltaPosition = default; clickCount = 0; modifiers = EventModifiers.None;
        }

        internal void Set(int id, string type, int btn, int pressed, Vector3 pos, Vector3 delta, int clicks, EventModifiers mods)
        {
            pointerId = id; pointerType = type; isPrimary = true; button = btn; pressedButtons = pressed;
            position = pos; deltaPosition = delta; clickCount = clicks; modifiers = mods;
            originalMousePosition = pos;
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        protected override void Init() { base.Init(); propagation = EventPropagation.TricklesDown | EventPropagation.SkipDisabled; }
    }

    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        protected override void Init() { base.Init(); propagation = EventPropagation.TricklesDown | EventPropagation.SkipDisabled; }
    }

    public abstract class PointerCaptureEventBase<T> : EventBase<T> where T : PointerCaptureEventBase<T>, new()
    {
        public IEventHandler relatedTarget { get; private set; }
        public int pointerId { get; private set; }

        protected override void Init()
        {
            base.Init();
            propagation = EventPropagation.Bubbles | EventPropagation.TricklesDown;
            relatedTarget = null;
            pointerId = PointerId.invalidPointerId;
        }

        public static T GetPooled(IEventHandler target, IEventHandler relatedTarget, int pointerId)
        {
            var e = GetPooled();
            e.target = target;
            e.relatedTarget = relatedTarget;
            e.pointerId = pointerId;
            return e;
        }
    }

    public sealed class PointerCaptureOutEvent : PointerCaptureEventBase<PointerCaptureOutEvent> { }

    // ------------------------------------------------------------------ mouse
    public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
        public EventModifiers modifiers { get; protected set; }
        public Vector2 mousePosition { get; protected set; }
        public Vector2 localMousePosition => currentTarget is VisualElement ve ? ve.WorldToLocal(mousePosition) : mousePosition;
        public Vector2 mouseDelta { get; protected set; }
        public int clickCount { get; protected set; }
        public int button { get; protected set; }
        public int pressedButtons { get; protected set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool actionKey => Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer ? commandKey : ctrlKey;

        protected override void Init()
        {
            base.Init();
            propagation = EventPropagation.Bubbles | EventPropagation.TricklesDown | EventPropagation.SkipDisabled;
            modifiers = EventModifiers.None; mousePosition = default; mouseDelta = default; clickCount = 0; button = 0; pressedButtons = 0;
        }

        public static T GetPooled(Event systemEvent)
        {
            var e = GetPooled();
            // A system Event always gives pressedButtons 0 here, and a negative button becomes 0
            // in Set, whereas Unity takes the pressed buttons from its pointer device state and
            // copies the event's button as it is.
            if (systemEvent != null) e.Set(systemEvent.button, 0, systemEvent.mousePosition, systemEvent.delta, systemEvent.clickCount, systemEvent.modifiers);
            return e;
        }

        internal void Set(int btn, int pressed, Vector2 pos, Vector2 delta, int clicks, EventModifiers mods)
        {
            button = btn < 0 ? 0 : btn; pressedButtons = pressed; mousePosition = pos; mouseDelta = delta; clickCount = clicks; modifiers = mods;
            originalMousePosition = pos;
        }
    }

    public sealed class MouseDownEvent : MouseEventBase<MouseDownEvent> { }
    public sealed class MouseMoveEvent : MouseEventBase<MouseMoveEvent> { }

    public sealed class MouseEnterEvent : MouseEventBase<MouseEnterEvent>
    {
        protected override void Init() { base.Init(); propagation = EventPropagation.TricklesDown | EventPropagation.SkipDisabled; }
    }

    public sealed class MouseLeaveEvent : MouseEventBase<MouseLeaveEvent>
    {
        protected override void Init() { base.Init(); propagation = EventPropagation.TricklesDown | EventPropagation.SkipDisabled; }
    }

    public sealed class WheelEvent : MouseEventBase<WheelEvent>
    {
        public Vector3 delta { get; private set; }
        protected override void Init() { base.Init(); delta = default; }

        public new static WheelEvent GetPooled(Event systemEvent)
        {
            var e = MouseEventBase<WheelEvent>.GetPooled(systemEvent);
            if (systemEvent != null) e.delta = new Vector3(systemEvent.delta.x, systemEvent.delta.y, 0);
            return e;
        }

        internal static WheelEvent Make(Vector2 pos, Vector3 delta, EventModifiers mods)
        {
            var e = GetPooled();
            e.Set(0, 0, pos, default, 0, mods);
            e.delta = delta;
            return e;
        }
    }

    // ------------------------------------------------------------------ keyboard
    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public EventModifiers modifiers { get; protected set; }
        public char character { get; protected set; }
        public KeyCode keyCode { get; protected set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool actionKey => Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer ? commandKey : ctrlKey;

        protected override void Init()
        {
            base.Init();
            propagation = EventPropagation.Bubbles | EventPropagation.TricklesDown | EventPropagation.SkipDisabled;
            modifiers = EventModifiers.None; character = '\0'; keyCode = KeyCode.None;
        }

        public static T GetPooled(Event systemEvent)
        {
            var e = GetPooled();
            if (systemEvent != null) { e.character = systemEvent.character; e.keyCode = systemEvent.keyCode; e.modifiers = systemEvent.modifiers; }
            return e;
        }

        public static T GetPooled(char c, KeyCode keyCode, EventModifiers modifiers)
        {
            var e = GetPooled();
            e.character = c; e.keyCode = keyCode; e.modifiers = modifiers;
            return e;
        }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    // ------------------------------------------------------------------ focus
    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; private set; }
        protected override void Init() { base.Init(); propagation = EventPropagation.TricklesDown; relatedTarget = null; }

        /// <summary>
        /// This stub's GetPooled takes only the target and the related element, while Unity's also
        /// takes a focus change direction and a focus controller and records whether the focus was
        /// delegated.
        /// </summary>
        public static T GetPooled(IEventHandler target, Focusable relatedTarget)
        {
            var e = GetPooled();
            e.target = target;
            e.relatedTarget = relatedTarget;
            return e;
        }
    }

    public sealed class FocusInEvent : FocusEventBase<FocusInEvent>
    {
        protected override void Init() { base.Init(); propagation = EventPropagation.TricklesDown | EventPropagation.Bubbles; }
    }

    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent>
    {
        protected override void Init() { base.Init(); propagation = EventPropagation.TricklesDown | EventPropagation.Bubbles; }
    }

    // ------------------------------------------------------------------ values
    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; protected set; }
        public T newValue { get; protected set; }

        protected override void Init()
        {
            base.Init();
            propagation = EventPropagation.Bubbles | EventPropagation.TricklesDown;
            previousValue = default; newValue = default;
        }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            var e = GetPooled();
            e.previousValue = previousValue;
            e.newValue = newValue;
            return e;
        }
    }

    // ------------------------------------------------------------------ panel and layout
    public abstract class PanelChangedEventBase<T> : EventBase<T> where T : PanelChangedEventBase<T>, new()
    {
        public IPanel originPanel { get; private set; }
        public IPanel destinationPanel { get; private set; }
        protected override void Init() { base.Init(); originPanel = null; destinationPanel = null; }

        public static T GetPooled(IPanel originPanel, IPanel destinationPanel)
        {
            var e = GetPooled();
            e.originPanel = originPanel;
            e.destinationPanel = destinationPanel;
            return e;
        }
    }

    public sealed class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent> { }
    public sealed class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent> { }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; private set; }
        public Rect newRect { get; private set; }
        protected override void Init() { base.Init(); oldRect = default; newRect = default; }

        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect)
        {
            var e = GetPooled();
            e.oldRect = oldRect;
            e.newRect = newRect;
            return e;
        }
    }

    // ------------------------------------------------------------------ navigation and commands
    public abstract class NavigationEventBase<T> : EventBase<T> where T : NavigationEventBase<T>, new()
    {
        public EventModifiers modifiers { get; protected set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        protected override void Init() { base.Init(); propagation = EventPropagation.Bubbles | EventPropagation.TricklesDown | EventPropagation.SkipDisabled; modifiers = EventModifiers.None; }
    }

    public sealed class NavigationMoveEvent : NavigationEventBase<NavigationMoveEvent>
    {
        public enum Direction { None, Left, Up, Right, Down, Next, Previous }
        public Direction direction { get; private set; }
        public Vector2 move { get; private set; }
        protected override void Init() { base.Init(); direction = Direction.None; move = default; }

        public static NavigationMoveEvent GetPooled(Direction direction, EventModifiers modifiers = EventModifiers.None)
        {
            var e = GetPooled();
            e.direction = direction;
            e.modifiers = modifiers;
            e.move = direction switch
            {
                Direction.Left => new Vector2(-1, 0),
                Direction.Right => new Vector2(1, 0),
                Direction.Up => new Vector2(0, 1),
                Direction.Down => new Vector2(0, -1),
                _ => default,
            };
            return e;
        }
    }


    public abstract class CommandEventBase<T> : EventBase<T> where T : CommandEventBase<T>, new()
    {
        public string commandName { get; private set; }
        protected override void Init() { base.Init(); propagation = EventPropagation.Bubbles | EventPropagation.TricklesDown | EventPropagation.SkipDisabled; commandName = null; }

        public static T GetPooled(Event systemEvent) => GetPooled(systemEvent?.commandName);

        public static T GetPooled(string commandName)
        {
            var e = GetPooled();
            e.commandName = commandName;
            return e;
        }
    }

    public sealed class ExecuteCommandEvent : CommandEventBase<ExecuteCommandEvent> { }
    public sealed class ValidateCommandEvent : CommandEventBase<ValidateCommandEvent> { }

}
