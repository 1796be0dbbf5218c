/*
 * Two-input node that emits the smaller of the inherited A and B values: 3 and -5 give -5.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;
using System;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Math", "Min", "Min", 0, "min")]
    public class MinModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            float data = Mathf.Min(currentValueA.Value, currentValueB.Value);
            floatOutput.OnNext(data);
        }
    }
}
