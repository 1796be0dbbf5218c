/*
 * Two-input node that emits A minus B from the inherited values. Order matters: A 2 and B 5 give
 * -3.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;
using System;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Math", "Minus", "Minus Float", 0, "minus")]
    public class MinusFloatModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            floatOutput.OnNext(currentValueA.Value - currentValueB.Value);
        }
    }
}
