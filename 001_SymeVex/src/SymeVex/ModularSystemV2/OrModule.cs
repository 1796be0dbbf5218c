/*
 * Emits 1 when A or B is at least 1, otherwise 0. A 0.9 and B 0.9 both count as false and give 0.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Operation", "Or", "Or", 0, "or")]
    public class OrModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            bool and = (currentValueA.Value >= 1f) || (currentValueB.Value >= 1f);
            floatOutput.OnNext(and ? 1f : 0f);
        }
    }
}
