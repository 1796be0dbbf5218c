// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): manipulators (Manipulator, PointerManipulator,
// MouseManipulator, ManipulatorActivationFilter) and Clickable, which turns a press and release into a click.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IManipulator
    {
        VisualElement target { get; set; }
    }

    public abstract class Manipulator : IManipulator
    {
        VisualElement m_Target;
        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();

        public VisualElement target
        {
            get => m_Target;
            set
            {
                if (m_Target != null) UnregisterCallbacksFromTarget();
                m_Target = value;
                if (m_Target != null) RegisterCallbacksOnTarget();
            }
        }
    }

    public struct ManipulatorActivationFilter : IEquatable<ManipulatorActivationFilter>
    {
        public MouseButton button { get; set; }
        public EventModifiers modifiers { get; set; }
        public int clickCount { get; set; }

        bool HasModifiers(EventModifiers m)
        {
            const EventModifiers keys = EventModifiers.Alt | EventModifiers.Shift | EventModifiers.Control | EventModifiers.Command;
            return (modifiers & keys) == (m & keys);
        }

        public bool Matches(IMouseEvent e) => e != null && (int)button == e.button && HasModifiers(e.modifiers) && (clickCount == 0 || e.clickCount >= clickCount);
        public bool Matches(IPointerEvent e) => e != null && (int)button == e.button && HasModifiers(e.modifiers) && (clickCount == 0 || e.clickCount >= clickCount);

        public bool Equals(ManipulatorActivationFilter o) => button == o.button && modifiers == o.modifiers && clickCount == o.clickCount;
        public override bool Equals(object obj) => obj is ManipulatorActivationFilter f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(button, modifiers, clickCount);
    }

    public abstract class MouseManipulator : Manipulator
    {
        ManipulatorActivationFilter m_Current;
        public List<ManipulatorActivationFilter> activators { get; } = new List<ManipulatorActivationFilter>();

        protected bool CanStartManipulation(IMouseEvent e)
        {
            foreach (var a in activators)
                if (a.Matches(e)) { m_Current = a; return true; }
            return false;
        }

        protected bool CanStopManipulation(IMouseEvent e) => e != null && (int)m_Current.button == e.button;
    }

    public abstract class PointerManipulator : MouseManipulator
    {
        ManipulatorActivationFilter m_Current;

        protected bool CanStartManipulation(IPointerEvent e)
        {
            foreach (var a in activators)
                if (a.Matches(e)) { m_Current = a; return true; }
            return false;
        }

        protected bool CanStopManipulation(IPointerEvent e) => e != null && (e.button == (int)m_Current.button || e.button == -1 && e.pressedButtons == 0);
    }

    public class Clickable : PointerManipulator
    {
        readonly long m_Delay, m_Interval;
        IVisualElementScheduledItem m_Repeater;
        int m_PointerId = PointerId.invalidPointerId;

        public event Action<EventBase> clickedWithEventInfo;
        public event Action clicked;

        public Clickable(Action handler) { clicked = handler; AddDefaultActivators(); }
        public Clickable(Action<EventBase> handler) { clickedWithEventInfo = handler; AddDefaultActivators(); }

        public Clickable(Action handler, long delay, long interval) : this(handler)
        {
            m_Delay = delay;
            m_Interval = interval;
        }

        void AddDefaultActivators()
        {
            activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
        }

        public bool active { get; private set; }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(OnPointerDown);
            target.RegisterCallback<PointerUpEvent>(OnPointerUp);
            target.RegisterCallback<PointerCancelEvent>(OnPointerCancel);
            target.RegisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
            target.RegisterCallback<NavigationSubmitEvent>(OnSubmit);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnPointerDown);
            target.UnregisterCallback<PointerUpEvent>(OnPointerUp);
            target.UnregisterCallback<PointerCancelEvent>(OnPointerCancel);
            target.UnregisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
            target.UnregisterCallback<NavigationSubmitEvent>(OnSubmit);
        }

        void Invoke(EventBase evt)
        {
            clicked?.Invoke();
            clickedWithEventInfo?.Invoke(evt);
        }

        void OnPointerDown(PointerDownEvent evt)
        {
            if (active || !CanStartManipulation(evt)) return;
            active = true;
            m_PointerId = evt.pointerId;
            target.CapturePointer(evt.pointerId);
            if (m_Interval > 0)
            {
                Invoke(evt);
                m_Repeater = target.schedule.Execute(() => { if (active) Invoke(null); }).Every(m_Interval).StartingIn(m_Delay);
            }
            evt.StopImmediatePropagation();
        }

        void OnPointerUp(PointerUpEvent evt)
        {
            if (!active || evt.pointerId != m_PointerId || !CanStopManipulation(evt)) return;
            active = false;
            m_Repeater?.Pause();
            m_Repeater = null;
            target.ReleasePointer(evt.pointerId);
            if (m_Interval <= 0 && target.ContainsPoint(evt.localPosition) && target.enabledInHierarchy) Invoke(evt);
            evt.StopPropagation();
        }

        void OnPointerCancel(PointerCancelEvent evt) => Stop();
        void OnCaptureOut(PointerCaptureOutEvent evt) { if (active) Stop(); }

        void Stop()
        {
            active = false;
            m_Repeater?.Pause();
            m_Repeater = null;
            target?.ReleasePointer(m_PointerId);
        }

        void OnSubmit(NavigationSubmitEvent evt)
        {
            Invoke(evt);
            evt.StopPropagation();
        }
    }
}
