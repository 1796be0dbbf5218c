// Stand-in for DOTween (Tween, Tweener, Sequence, DOTween, DOVirtual): tweens driven by the engine stand-in's
// loop (Update stage, Time.deltaTime), with loops (Restart/Yoyo/Incremental), eases, callbacks and links.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using DG.Tweening.Core;
using DG.Tweening.Core.Easing;
using UnityEngine;
using UnityEngine.StandIn;

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
}

namespace DG.Tweening
{
    public delegate void TweenCallback();
    public delegate void TweenCallback<in T>(T value);

    public enum LoopType { Restart, Yoyo, Incremental }

    public abstract class Tween
    {
        internal float duration;
        internal int loops = 1;
        internal LoopType loopType = LoopType.Restart;
        internal Ease easeType = DOTween.defaultEaseType;
        internal float easeOvershootOrAmplitude = DOTween.defaultEaseOvershootOrAmplitude;
        internal float easePeriod = DOTween.defaultEasePeriod;
        internal GameObject link;
        internal UnityEngine.Object target; // a shortcut's component
        internal TweenCallback onUpdate, onComplete;

        internal bool active = true, isComplete, isSequenced, startupDone;
        internal float fullPosition; // time played over all loops
        internal int completedLoops;
        TaskCompletionSource<bool> completion;

        // Startup captures the start values (at the first update); Apply sets the value for a time within one loop.
        internal virtual void Startup() { }
        internal abstract void Apply(float time, int loopIndex);
        internal virtual void OnKilled() { }

        internal float FullDuration => loops < 0 ? float.PositiveInfinity : duration * loops;

        // Moves the tween to position, applying the value and firing callbacks; a completed tween is killed.
        internal void GoTo(float position)
        {
            if (!startupDone) { startupDone = true; Startup(); }
            bool end = position >= FullDuration;
            fullPosition = end ? FullDuration : Math.Max(0f, position);
            float loopPosition;
            if (end) { completedLoops = loops; loopPosition = duration; }
            else if (duration <= 0f) { completedLoops = 0; loopPosition = 0f; }
            else
            {
                completedLoops = (int)(fullPosition / duration);
                loopPosition = fullPosition - completedLoops * duration;
            }
            int loopIndex = end ? loops - 1 : completedLoops;
            if (loopType == LoopType.Yoyo && loopIndex % 2 == 1) loopPosition = duration - loopPosition;
            Apply(loopPosition, loopType == LoopType.Incremental ? loopIndex : 0);
            onUpdate?.Invoke();
            if (end && !isComplete)
            {
                isComplete = true;
                onComplete?.Invoke();
                if (!isSequenced) Kill();
            }
        }

        /// <summary>
        /// DOTween's Kill takes a complete flag that first jumps the tween to its end values; this
        /// stub always kills the tween where it stands.
        /// </summary>
        public void Kill()
        {
            if (!active) return;
            active = false;
            OnKilled();
            completion?.TrySetResult(true);
        }

        public bool IsActive() => active;
        public bool IsPlaying() => active && !isComplete;

        /// <summary>Percentage of the current loop, running 1 to 0 in the backward loops of a Yoyo.</summary>
        public float ElapsedDirectionalPercentage()
        {
            float p = isComplete || duration <= 0f ? 1f : Math.Clamp((fullPosition - completedLoops * duration) / duration, 0f, 1f);
            int loopIndex = isComplete ? loops - 1 : completedLoops;
            return loopType == LoopType.Yoyo && loopIndex % 2 == 1 ? 1f - p : p;
        }

        /// <summary>A task that completes when the tween completes or is killed.</summary>
        public Task AsyncWaitForCompletion()
        {
            if (!active || isComplete) return Task.CompletedTask;
            return (completion ??= new TaskCompletionSource<bool>()).Task;
        }
    }

    public abstract class Tweener : Tween { }

    // A value tweener: start value read from the getter at startup, eased towards the end value; lerp is unclamped.
    internal sealed class ValueTweener<T> : Tweener
    {
        readonly DOGetter<T> getter;
        readonly DOSetter<T> setter;
        readonly Func<T, T, float, T> lerp;
        readonly T endValue;
        T startValue;

        public ValueTweener(DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration, Func<T, T, float, T> lerp)
        {
            this.getter = getter; this.setter = setter; this.endValue = endValue; this.duration = duration; this.lerp = lerp;
        }

        internal override void Startup() => startValue = getter();

        internal override void Apply(float time, int loopIndex)
        {
            float f = EaseManager.Evaluate(easeType, time, duration, easeOvershootOrAmplitude, easePeriod);
            // Incremental loops: each loop starts where the previous one ended.
            setter(lerp(startValue, endValue, loopIndex + f));
        }
    }

    public sealed class Sequence : Tween
    {
        readonly List<(float at, Tween tween)> children = new List<(float, Tween)>();

        internal Sequence() { easeType = Ease.Linear; }

        public Sequence Append(Tween t)
        {
            DOTween.Remove(t);
            t.isSequenced = true;
            if (t.loops < 0) t.loops = 1;
            children.Add((duration, t));
            duration += t.FullDuration;
            return this;
        }

        // The sequence's ease bends its own timeline; each child then runs at its local time with its own ease.
        internal override void Apply(float time, int loopIndex)
        {
            float eased = duration * EaseManager.Evaluate(easeType, time, duration, easeOvershootOrAmplitude, easePeriod);
            foreach (var (at, tween) in children)
                if (tween.active && (eased >= at || tween.startupDone)) tween.GoTo(eased - at);
        }

        internal override void OnKilled()
        {
            foreach (var (_, tween) in children) tween.Kill();
        }
    }

    public static class DOTween
    {
        internal const Ease defaultEaseType = Ease.OutQuad;
        internal const float defaultEaseOvershootOrAmplitude = 1.70158f;
        internal const float defaultEasePeriod = 0f;

        static readonly List<Tween> tweens = new List<Tween>();
        static bool hooked;

        internal static T Add<T>(T tween) where T : Tween
        {
            tweens.Add(tween);
            if (!hooked)
            {
                hooked = true;
                PlayerLoopRunner.Add(PlayerStage.Update, () => { Update(Time.deltaTime); return true; });
            }
            return tween;
        }

        internal static T AddFor<T>(UnityEngine.Object target, T tween) where T : Tween
        {
            tween.target = target;
            return Add(tween);
        }

        internal static void Remove(Tween tween) => tweens.Remove(tween);

        static void Update(float deltaTime)
        {
            foreach (var tween in tweens.ToArray())
            {
                if (!ReferenceEquals(tween.link, null) && tween.link == null || !ReferenceEquals(tween.target, null) && tween.target == null) tween.Kill();
                if (tween.active && !tween.isComplete) tween.GoTo(tween.fullPosition + deltaTime);
            }
            tweens.RemoveAll(t => !t.active);
        }

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration) =>
            Add(new ValueTweener<float>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t));

        public static Sequence Sequence() => Add(new Sequence());

    }

    public static class DOVirtual
    {
        public static Tweener Float(float from, float to, float duration, TweenCallback<float> onVirtualUpdate)
        {
            float value = from;
            var tween = DOTween.To(() => value, x => value = x, to, duration);
            tween.onUpdate = () => onVirtualUpdate(value);
            return tween;
        }

        public static float EasedValue(float from, float to, float lifetimePercentage, Ease easeType) =>
            from + (to - from) * EaseManager.Evaluate(easeType, lifetimePercentage, 1f, DOTween.defaultEaseOvershootOrAmplitude, DOTween.defaultEasePeriod);
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            t.easeType = ease;
            t.easeOvershootOrAmplitude = DOTween.defaultEaseOvershootOrAmplitude;
            t.easePeriod = DOTween.defaultEasePeriod;
            return t;
        }

        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        {
            t.loops = loops == 0 ? 1 : loops;
            t.loopType = loopType;
            return t;
        }

        public static T SetLink<T>(this T t, GameObject gameObject) where T : Tween { t.link = gameObject; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
    }
}
