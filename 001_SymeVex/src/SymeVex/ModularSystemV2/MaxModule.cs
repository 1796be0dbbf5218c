/*
 * Two-input node that emits the larger of the inherited A and B values: 3 and -5 give 3.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;
using System;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Math","Max","Max",0,"max")]
    public class MaxModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            float data = Mathf.Max(currentValueA.Value, currentValueB.Value);
            floatOutput.OnNext(data);
        }
    }
}
