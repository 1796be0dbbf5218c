/*
 * Treats inputs of 1 or more as true and outputs 1 when exactly one is true, otherwise 0.
 */
using UnityEngine;

namespace SymeVex.ModularSystem
{
    public class XorModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            bool result = (currentValueA.Value >= 1.0f) != (currentValueB.Value >= 1.0f);

            floatOutput.OnNext(result ? 1.0f : 0.0f);
        }
    }
}
