/*
 * Single-input node that emits A rounded to the nearest whole number, with halves going to even:
 * 2.5 gives 2.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Math","Round","Round",12,"round")]
    public class RoundModule : CalculateFloatSingleModule
    {
        protected override void OutResult()
        {
            floatOutput.OnNext(Mathf.Round(currentValueA.Value));
        }
    }
}
