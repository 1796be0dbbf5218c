/*
 * Two-input node that emits the C# float remainder of A by B, which keeps A's sign: -7 % 3 gives
 * -1.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;
using System;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Math","Modulo","Modulo Float",0,"modulo")]
    public class ModuloFloatModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            floatOutput.OnNext(currentValueA.Value % currentValueB.Value);
        }
    }
}
