/*
 * Single-input node that emits the largest whole number not above A: 2.9 gives 2, and -2.1 gives
 * -3.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;
using System;



namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Math","Floor","Floor",10,"floor")]
    public class FloorModule : CalculateFloatSingleModule
    {
        protected override void OutResult()
        {
            floatOutput.OnNext(Mathf.Floor(currentValueA.Value));
        }
    }
}
