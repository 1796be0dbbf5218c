// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): EventBase, callback registration (CallbackEventHandler)
// and dispatch: trickle-down from the root to the target, at target, bubble-up, then the default action.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);
    public delegate void EventCallback<in TEventType, in TCallbackArgs>(TEventType evt, TCallbackArgs userArgs);

    [Flags]
    internal enum EventPropagation { None = 0, Bubbles = 1, TricklesDown = 2, SkipDisabled = 4 }

    public abstract partial class EventBase : IDisposable
    {
        static long s_NextTypeId;
        protected static long RegisterEventType() => ++s_NextTypeId;

        internal EventPropagation propagation;

        protected EventBase() { Init(); }

        public virtual long eventTypeId => -1;
        public long timestamp { get; private set; }
        public bool bubbles { get => (propagation & EventPropagation.Bubbles) != 0; protected set => SetFlag(EventPropagation.Bubbles, value); }
        public bool tricklesDown { get => (propagation & EventPropagation.TricklesDown) != 0; protected set => SetFlag(EventPropagation.TricklesDown, value); }
        void SetFlag(EventPropagation f, bool on) { if (on) propagation |= f; else propagation &= ~f; }

        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        public bool dispatch { get; internal set; }
        public Vector2 originalMousePosition { get; internal set; }

        public void StopPropagation() => isPropagationStopped = true;
        public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
        /// <summary>
        /// Always marks the default as prevented; in Unity this takes effect only for events that
        /// are cancellable.
        /// </summary>
        public void PreventDefault() => isDefaultPrevented = true;

        protected virtual void Init()
        {
            timestamp = (long)(Time.realtimeSinceStartup * 1000f);
            propagation = EventPropagation.None;
            target = null;
            currentTarget = null;
            propagationPhase = PropagationPhase.None;
            isPropagationStopped = false;
            isImmediatePropagationStopped = false;
            isDefaultPrevented = false;
            dispatch = false;
        }

        /// <summary>The stand-in does not pool: disposing an event only ends its use.</summary>
        public virtual void Dispose() { }

        internal virtual bool skipDisabledElements => (propagation & EventPropagation.SkipDisabled) != 0;
    }

    public abstract partial class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        static readonly long s_TypeId = RegisterEventType();
        public static long TypeId() => s_TypeId;
        public override long eventTypeId => s_TypeId;

        /// <summary>
        /// Each call builds a new event rather than taking one from a pool as Unity does, so an
        /// event kept after Dispose still holds its fields here.
        /// </summary>
        public static T GetPooled()
        {
            var t = new T();
            t.Init();
            return t;
        }
    }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
        void HandleEvent(EventBase evt);
        bool HasTrickleDownHandlers();
        bool HasBubbleUpHandlers();
    }

    public abstract partial class CallbackEventHandler : IEventHandler
    {
        sealed class Registration
        {
            public Type eventType;
            public Delegate callback;
            public object userArgs;
            public bool hasUserArgs;
            public TrickleDown phase;
            public Action<EventBase> invoke;
        }

        List<Registration> m_Callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) throw new ArgumentException("callback parameter is null");
            m_Callbacks ??= new List<Registration>();
            foreach (var r in m_Callbacks)
                if (r.eventType == typeof(TEventType) && r.phase == useTrickleDown && !r.hasUserArgs && Equals(r.callback, callback)) return;
            m_Callbacks.Add(new Registration { eventType = typeof(TEventType), callback = callback, phase = useTrickleDown, invoke = e => callback((TEventType)e) });
        }

        public void RegisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TUserArgsType userArgs,
            TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) throw new ArgumentException("callback parameter is null");
            m_Callbacks ??= new List<Registration>();
            foreach (var r in m_Callbacks)
                if (r.eventType == typeof(TEventType) && r.phase == useTrickleDown && r.hasUserArgs && Equals(r.callback, callback))
                {
                    // registering again only replaces the user data
                    r.userArgs = userArgs;
                    r.invoke = e => callback((TEventType)e, userArgs);
                    return;
                }
            m_Callbacks.Add(new Registration { eventType = typeof(TEventType), callback = callback, userArgs = userArgs, hasUserArgs = true, phase = useTrickleDown, invoke = e => callback((TEventType)e, userArgs) });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            m_Callbacks?.RemoveAll(r => r.eventType == typeof(TEventType) && r.phase == useTrickleDown && !r.hasUserArgs && Equals(r.callback, callback));
        }

        public void UnregisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            m_Callbacks?.RemoveAll(r => r.eventType == typeof(TEventType) && r.phase == useTrickleDown && r.hasUserArgs && Equals(r.callback, callback));
        }

        public bool HasTrickleDownHandlers() => m_Callbacks != null && m_Callbacks.Exists(r => r.phase == TrickleDown.TrickleDown);
        public bool HasBubbleUpHandlers() => m_Callbacks != null && m_Callbacks.Exists(r => r.phase == TrickleDown.NoTrickleDown);

        internal bool HasCallbacks(Type eventType, TrickleDown phase) => m_Callbacks != null && m_Callbacks.Exists(r => r.eventType == eventType && r.phase == phase);

        /// <summary>Calls this handler's callbacks for evt's current phase (at target: trickle-down ones, then the others).</summary>
        internal void InvokeCallbacks(EventBase evt, TrickleDown phase)
        {
            if (m_Callbacks == null || m_Callbacks.Count == 0) return;
            var type = evt.GetType();
            foreach (var r in m_Callbacks.ToArray())
            {
                if (r.phase != phase || r.eventType != type) continue;
                if (!m_Callbacks.Contains(r)) continue; // unregistered by an earlier callback
                try { r.invoke(evt); }
                catch (Exception e) { Debug.LogException(e); } // as Unity does, a failing callback does not stop the dispatch
                if (evt.isImmediatePropagationStopped) return;
            }
        }

        public abstract void SendEvent(EventBase e);

        public virtual void HandleEvent(EventBase evt)
        {
            if (evt == null) return;
            switch (evt.propagationPhase)
            {
                case PropagationPhase.TrickleDown: InvokeCallbacks(evt, TrickleDown.TrickleDown); break;
                case PropagationPhase.BubbleUp: InvokeCallbacks(evt, TrickleDown.NoTrickleDown); break;
                case PropagationPhase.AtTarget:
                    InvokeCallbacks(evt, TrickleDown.TrickleDown);
                    if (!evt.isImmediatePropagationStopped) InvokeCallbacks(evt, TrickleDown.NoTrickleDown);
                    break;
                case PropagationPhase.DefaultActionAtTarget: ExecuteDefaultActionAtTarget(evt); break;
                case PropagationPhase.DefaultAction: ExecuteDefaultAction(evt); break;
            }
        }

        protected virtual void ExecuteDefaultActionAtTarget(EventBase evt) { }
        protected virtual void ExecuteDefaultAction(EventBase evt) { }
    }

    /// <summary>Runs events. An event sent while another one is being dispatched waits until that one is done.</summary>
    internal static class EventDispatcher
    {
        static int s_Depth;
        static readonly Queue<EventBase> s_Queue = new Queue<EventBase>();

        internal static void Dispatch(EventBase evt, RuntimePanel panel)
        {
            if (s_Depth > 0) { s_Queue.Enqueue(evt); return; }
            DispatchNow(evt);
            while (s_Queue.Count > 0 && s_Depth == 0) DispatchNow(s_Queue.Dequeue());
        }

        internal static void DispatchNow(EventBase evt)
        {
            if (evt.target is not CallbackEventHandler target) return;
            s_Depth++;
            try
            {
                evt.dispatch = true;
                if (target is VisualElement ve) Propagate(evt, ve);
                else
                {
                    evt.currentTarget = target;
                    evt.propagationPhase = PropagationPhase.AtTarget;
                    target.HandleEvent(evt);
                    if (!evt.isDefaultPrevented) { evt.propagationPhase = PropagationPhase.DefaultAction; target.HandleEvent(evt); }
                }
            }
            finally
            {
                evt.dispatch = false;
                evt.currentTarget = null;
                evt.propagationPhase = PropagationPhase.None;
                s_Depth--;
            }
        }

        static void Propagate(EventBase evt, VisualElement target)
        {
            var path = new List<VisualElement>();
            for (var e = target.m_Parent; e != null; e = e.m_Parent) path.Add(e); // parent first, root last
            bool skipDisabled = evt.skipDisabledElements;

            if (evt.tricklesDown)
            {
                evt.propagationPhase = PropagationPhase.TrickleDown;
                for (int i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--)
                {
                    if (skipDisabled && !path[i].enabledInHierarchy) continue;
                    evt.currentTarget = path[i];
                    path[i].HandleEvent(evt);
                }
            }

            if (!evt.isPropagationStopped && !(skipDisabled && !target.enabledInHierarchy))
            {
                evt.currentTarget = target;
                evt.propagationPhase = PropagationPhase.AtTarget;
                target.HandleEvent(evt);
            }

            evt.currentTarget = target;
            if (!evt.isDefaultPrevented && !(skipDisabled && !target.enabledInHierarchy))
            {
                evt.propagationPhase = PropagationPhase.DefaultActionAtTarget;
                target.HandleEvent(evt);
            }

            if (evt.bubbles)
            {
                evt.propagationPhase = PropagationPhase.BubbleUp;
                for (int i = 0; i < path.Count && !evt.isPropagationStopped; i++)
                {
                    if (skipDisabled && !path[i].enabledInHierarchy) continue;
                    evt.currentTarget = path[i];
                    path[i].HandleEvent(evt);
                }
            }

            if (!evt.isDefaultPrevented && !(skipDisabled && !target.enabledInHierarchy))
            {
                evt.currentTarget = target;
                evt.propagationPhase = PropagationPhase.DefaultAction;
                target.HandleEvent(evt);
            }
        }
    }
}
