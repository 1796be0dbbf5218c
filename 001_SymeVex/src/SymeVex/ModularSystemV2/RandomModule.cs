/*
 * Two-input node that emits a random float between A and B, with an extra trigger port that draws
 * a new value on demand.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;
using System;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Operation", "Random", "Random", 0,"random")]
    public class RandomModule : CalculateFloatModule
    {
        [InputPort("Trigger", "Trigger", 10)]
        TriggerInput triggerInput = new TriggerInput(true);
        protected override void SetupEvent()
        {
            // Keeps the base class's event wiring and adds the trigger subscription on top.
            base.SetupEvent();

            triggerInput.OnTriggerChanged.Subscribe(_ =>
            {
                OutResult();
            }).AddTo(this);

        }

        protected override void OutResult()
        {
            float data = UnityEngine.Random.Range(currentValueA.Value, currentValueB.Value);
            floatOutput.OnNext(data);
        }
    }
}
