/*
 * Two-input node that emits A raised to the power B through Mathf.Pow: 2 and 3 give 8.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;
using System;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Math","Pow","Power",0,"pow")]
    public class PowFloatModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            floatOutput.OnNext(Mathf.Pow(currentValueA.Value, currentValueB.Value));
        }
    }
}
