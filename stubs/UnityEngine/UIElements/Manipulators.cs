// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): manipulators (Manipulator, PointerManipulator,
// ManipulatorActivationFilter) and Clickable, which turns a press and release over its element into a click.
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

        public bool Matches(IPointerEvent e)
        {
            const EventModifiers keys = EventModifiers.Alt | EventModifiers.Shift | EventModifiers.Control | EventModifiers.Command;
            return e != null && (int)button == e.button && (modifiers & keys) == (e.modifiers & keys) && (clickCount == 0 || e.clickCount >= clickCount);
        }

        public bool Equals(ManipulatorActivationFilter o) => button == o.button && modifiers == o.modifiers && clickCount == o.clickCount;
        public override bool Equals(object obj) => obj is ManipulatorActivationFilter f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(button, modifiers, clickCount);
    }

    public abstract class PointerManipulator : Manipulator
    {
        ManipulatorActivationFilter m_Current;
        public List<ManipulatorActivationFilter> activators { get; } = new List<ManipulatorActivationFilter>();

        protected bool CanStartManipulation(IPointerEvent e)
        {
            foreach (var a in activators)
                if (a.Matches(e)) { m_Current = a; return true; }
            return false;
        }

        protected bool CanStopManipulation(IPointerEvent e) => e != null && e.button == (int)m_Current.button;
    }

    public class Clickable : PointerManipulator
    {
        bool m_Active;
        int m_PointerId = PointerId.invalidPointerId;

        public event Action clicked;

        /// <summary>
        /// This stub has only this constructor. Unity's Clickable also has overloads that take a
        /// delay and an interval for repeated clicks, or an Action&lt;EventBase&gt;, along with a
        /// clickedWithEventInfo event.
        /// </summary>
        public Clickable(Action handler)
        {
            clicked = handler;
            activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
        }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(OnPointerDown);
            target.RegisterCallback<PointerUpEvent>(OnPointerUp);
            target.RegisterCallback<PointerCancelEvent>(OnPointerCancel);
            target.RegisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnPointerDown);
            target.UnregisterCallback<PointerUpEvent>(OnPointerUp);
            target.UnregisterCallback<PointerCancelEvent>(OnPointerCancel);
            target.UnregisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
        }

        void OnPointerDown(PointerDownEvent evt)
        {
            if (m_Active || !CanStartManipulation(evt)) return;
            m_Active = true;
            m_PointerId = evt.pointerId;
            target.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        }

        void OnPointerUp(PointerUpEvent evt)
        {
            if (!m_Active || evt.pointerId != m_PointerId || !CanStopManipulation(evt)) return;
            m_Active = false;
            target.ReleasePointer(evt.pointerId);
            if (target.ContainsPoint(evt.localPosition) && target.enabledInHierarchy) clicked?.Invoke();
            evt.StopPropagation();
        }

        void OnPointerCancel(PointerCancelEvent evt) => Stop();
        void OnCaptureOut(PointerCaptureOutEvent evt) { if (m_Active) Stop(); }

        void Stop()
        {
            m_Active = false;
            target?.ReleasePointer(m_PointerId);
        }
    }
}
