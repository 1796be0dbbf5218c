/*
 * Outputs a random float between inputs A and B each time the trigger fires, in addition to the
 * subscriptions base.SetupEvent already sets up.
 */
using UnityEngine;
using UniRx;

namespace SymeVex.ModularSystem
{
    public class RandomModule : CalculateFloatModule
    {
        [SerializeField] private TriggerInput triggerInput;
        protected override void SetupEvent()
        {
            base.SetupEvent();
            triggerInput.OnTriggerChanged.Subscribe(_ =>
            {
                OutResult();
            }).AddTo(this);
        }
        protected override void OutResult()
        {
            float result = Random.Range(currentValueA.Value, currentValueB.Value);
            floatOutput.OnNext(result);
        }
    }
}
