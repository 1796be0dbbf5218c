/*
 * Two-input node that emits A divided by B, using the inherited input values.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;
using System;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Math", "Divide", "Divide", 0, "divide")]
    public class DivideFloatModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            // When B is zero nothing is emitted, so downstream nodes keep the last value: A 6 and
            // B 0 send nothing.
            if (currentValueB.Value == 0f)
            {
                return;
            }
            floatOutput.OnNext(currentValueA.Value / currentValueB.Value);
        }
    }
}
