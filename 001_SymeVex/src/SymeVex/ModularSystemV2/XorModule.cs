/*
 * Emits 1 when exactly one of A and B is at least 1, otherwise 0. A 1 and B 0.5 give 1, while A 2
 * and B 3 give 0.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Operation","Xor","Xor",0,"xor")]
    public class XorModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            bool and = (currentValueA.Value >= 1f) != (currentValueB.Value >= 1f);
            floatOutput.OnNext(and ? 1f : 0f);
        }

    }
}
