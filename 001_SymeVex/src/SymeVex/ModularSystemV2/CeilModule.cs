/*
 * Single-input node that emits the smallest whole number not below A: 2.1 gives 3, and -2.1 gives
 * -2.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;
using System;



namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Math","Ceil","Ceil",11,"ceil")]
    public class CeilModule : CalculateFloatSingleModule
    {
        protected override void OutResult()
        {
            floatOutput.OnNext(Mathf.Ceil(currentValueA.Value));
        }
    }
}
