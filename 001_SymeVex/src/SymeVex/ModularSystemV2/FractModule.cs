/*
 * Single-input node that emits A minus its floor, so the result stays in 0–1 even for negatives:
 * -1.25 gives 0.75.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;
using System;



namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Math","Fract","Fract",13,"fract")]
    public class FractModule : CalculateFloatSingleModule
    {
        protected override void OutResult()
        {
            float value = currentValueA.Value;
            floatOutput.OnNext(value - Mathf.Floor(value));
        }
    }
}
