/*
 * Node that emits the absolute value of input A on the float output whenever A or B changes.
 */
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Math", "Abs", "Abs", 0, "abs")]
    public class AbsModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            float final = Mathf.Abs(currentValueA.Value);
            floatOutput.OnNext(final);
        }
    }
}
