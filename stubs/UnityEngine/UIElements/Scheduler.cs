// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): VisualElement.schedule. Items run in the UI update of the
// player loop (UIElementsRuntime.Update), on the loop's clock (Time.unscaledTime), while their element is in a panel.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public struct TimerState
    {
        public long start { get; set; }
        public long now { get; set; }
        public long deltaTime => now - start;
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
        IVisualElementScheduledItem ForDuration(long durationMs);
    }

    internal readonly struct ElementScheduler : IVisualElementScheduler
    {
        readonly VisualElement m_Element;
        internal ElementScheduler(VisualElement e) { m_Element = e; }

        public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent) => Scheduler.Add(new Scheduler.Item(m_Element, timerUpdateEvent));
        public IVisualElementScheduledItem Execute(Action updateEvent) => Scheduler.Add(new Scheduler.Item(m_Element, _ => updateEvent()));
    }

    internal static class Scheduler
    {
        static readonly List<Item> s_Items = new List<Item>();

        internal static long NowMs => (long)(Time.unscaledTime * 1000.0);

        internal static Item Add(Item item)
        {
            item.Resume();
            return item;
        }

        internal static void Tick()
        {
            long now = NowMs;
            foreach (var item in s_Items.ToArray())
            {
                if (!item.isActive || !UIElementsRuntime.IsLive(item.element?.elementPanel) || now < item.nextRun) continue;
                if (item.until != null && item.until()) { item.Pause(); continue; }
                if (item.duration > 0 && now - item.startTime > item.duration) { item.Pause(); continue; }
                var state = new TimerState { start = item.lastRun, now = now };
                item.lastRun = now;
                if (item.repeat) item.nextRun = now + item.interval; else item.Pause();
                try { item.callback(state); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal sealed class Item : IVisualElementScheduledItem
        {
            internal readonly Action<TimerState> callback;
            internal long delay, interval, duration, startTime, lastRun, nextRun;
            internal bool repeat;
            internal Func<bool> until;

            internal Item(VisualElement element, Action<TimerState> callback) { this.element = element; this.callback = callback; }

            public VisualElement element { get; }
            public bool isActive { get; private set; }

            public void Resume()
            {
                long now = NowMs;
                startTime = now;
                lastRun = now;
                nextRun = now + delay;
                if (isActive) return;
                isActive = true;
                s_Items.Add(this);
            }

            public void Pause()
            {
                if (!isActive) return;
                isActive = false;
                s_Items.Remove(this);
            }

            public void ExecuteLater(long delayMs)
            {
                delay = delayMs;
                Resume();
            }

            public IVisualElementScheduledItem StartingIn(long delayMs)
            {
                delay = delayMs;
                nextRun = startTime + delayMs;
                return this;
            }

            public IVisualElementScheduledItem Every(long intervalMs)
            {
                repeat = true;
                interval = intervalMs;
                return this;
            }

            public IVisualElementScheduledItem Until(Func<bool> stopCondition)
            {
                until = stopCondition;
                return this;
            }

            public IVisualElementScheduledItem ForDuration(long durationMs)
            {
                duration = durationMs;
                return this;
            }
        }
    }
}
