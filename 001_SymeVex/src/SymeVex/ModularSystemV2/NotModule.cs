/*
 * Treats A at or above 1 as true, ignores B, and emits the negation as 1 or 0: A 0.5 gives 1.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Operation", "Not", "Not", 0, "not")]
    public class NotModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            bool and = (currentValueA.Value < 1f);
            floatOutput.OnNext(and ? 1f : 0f);
        }
    }
}
