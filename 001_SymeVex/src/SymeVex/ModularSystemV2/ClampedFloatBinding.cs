/*
 * Keeps a FloatInput and a float ReactiveProperty in step both ways, clamping to [min, max] on
 * each side, with both subscriptions tied to the owner's lifetime.
 */
using System;
using UniRx;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    public static class ClampedFloatBinding
    {
        public static void Bind(Component owner, FloatInput wrapper, ReactiveProperty<float> target, float min, float max)
        {
            wrapper.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp(v, min, max);
                target.Value = clamped;
                // The wrapper is written back only when clamping changed the value, so an in-range
                // value is not written again.
                if (!Mathf.Approximately(clamped, v)) wrapper.Value = clamped;
            }).AddTo(owner);

            target.Subscribe(v =>
            {
                float clamped = Mathf.Clamp(v, min, max);
                if (!Mathf.Approximately(clamped, v)) target.Value = clamped;
                wrapper.Value = clamped;
            }).AddTo(owner);
        }
    }
}
