// Stand-in for the Unity engine (coroutines and yield instructions): IEnumerator coroutines run by the player loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Coroutine
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal string m_MethodName;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal StandIn.Coroutines.WaitKind m_Wait;
        internal float m_ResumeTime;
        internal int m_YieldFrame, m_YieldStep;
        internal AsyncOperation m_WaitOn;
        internal bool m_Done;
        internal List<Coroutine> m_Waiters;

        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntilTime = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0f) m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntilTime;
                if (!wait) Reset();
                return wait;
            }
        }
        public override void Reset() { m_WaitUntilTime = -1f; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    public partial class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> m_Completed;
        volatile bool m_IsDone;
        public bool isDone => m_IsDone;
        public float progress { get; internal set; }
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;

        // A handler added after completion runs at once, as in Unity.
        public event Action<AsyncOperation> completed
        {
            add { if (m_IsDone) value?.Invoke(this); else m_Completed += value; }
            remove { m_Completed -= value; }
        }

        // Marks the operation done and raises completed; call on the main thread.
        internal void Complete()
        {
            if (m_IsDone) return;
            progress = 1f;
            m_IsDone = true;
            var handlers = m_Completed;
            m_Completed = null;
            try { handlers?.Invoke(this); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}

namespace UnityEngine.StandIn
{
    internal static class Coroutines
    {
        internal enum WaitKind { NextFrame, Seconds, EndOfFrame, FixedUpdate, Coroutine, AsyncOp }
        static readonly List<Coroutine> s_All = new List<Coroutine>();
        static int s_FixedStep;

        public static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var co = new Coroutine { m_Owner = owner, m_Root = routine, m_MethodName = methodName };
            co.m_Stack.Push(routine);
            s_All.Add(co);
            Advance(co);
            return co;
        }

        static void Advance(Coroutine co)
        {
            while (!co.m_Done)
            {
                var top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, co.m_Owner);
                    Finish(co, false);
                    return;
                }
                if (co.m_Done) return;
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) { Finish(co, true); return; }
                    continue;
                }
                co.m_YieldFrame = Time.frameCount;
                co.m_YieldStep = s_FixedStep;
                switch (top.Current)
                {
                    case Coroutine child:
                        if (child.m_Done) continue;
                        co.m_Wait = WaitKind.Coroutine;
                        (child.m_Waiters ??= new List<Coroutine>()).Add(co);
                        return;
                    case WaitForSeconds w:
                        co.m_Wait = WaitKind.Seconds;
                        co.m_ResumeTime = Time.time + w.m_Seconds;
                        return;
                    case WaitForEndOfFrame _:
                        co.m_Wait = WaitKind.EndOfFrame;
                        return;
                    case WaitForFixedUpdate _:
                        co.m_Wait = WaitKind.FixedUpdate;
                        return;
                    case AsyncOperation op:
                        co.m_Wait = op.isDone ? WaitKind.NextFrame : WaitKind.AsyncOp;
                        co.m_WaitOn = op;
                        return;
                    case IEnumerator nested:
                        co.m_Stack.Push(nested);
                        continue;
                    default:
                        co.m_Wait = WaitKind.NextFrame;
                        return;
                }
            }
        }

        static void Finish(Coroutine co, bool completed)
        {
            co.m_Done = true;
            s_All.Remove(co);
            if (!completed || co.m_Waiters == null) return;
            foreach (var w in co.m_Waiters)
                if (!w.m_Done && w.m_Wait == WaitKind.Coroutine) Advance(w);
        }

        public static void Tick(WaitKind phase)
        {
            if (phase == WaitKind.FixedUpdate) s_FixedStep++;
            foreach (var co in s_All.ToArray())
            {
                if (co.m_Done) continue;
                if (co.m_Owner.m_Destroyed) { Finish(co, false); continue; }
                bool resume;
                switch (phase)
                {
                    case WaitKind.NextFrame:
                        resume = co.m_Wait switch
                        {
                            WaitKind.NextFrame => co.m_YieldFrame < Time.frameCount,
                            WaitKind.Seconds => co.m_YieldFrame < Time.frameCount && Time.time >= co.m_ResumeTime,
                            WaitKind.AsyncOp => co.m_WaitOn.isDone,
                            _ => false
                        };
                        break;
                    case WaitKind.EndOfFrame: resume = co.m_Wait == WaitKind.EndOfFrame; break;
                    case WaitKind.FixedUpdate: resume = co.m_Wait == WaitKind.FixedUpdate && co.m_YieldStep < s_FixedStep; break;
                    default: resume = false; break;
                }
                if (resume) Advance(co);
            }
        }

        public static void Stop(MonoBehaviour owner, Predicate<Coroutine> match)
        {
            foreach (var co in s_All.ToArray())
                if (co.m_Owner == (object)owner && !co.m_Done && match(co)) Finish(co, false);
        }

        public static void Clear() => s_All.Clear();
    }
}
