/*
 * Two-input node that emits the product of the inherited A and B values: 2.5 times 4 gives 10.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;
using System;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Math","Multiply","Multiply",0,"multiply")]
    public class MultiplyFloatModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            floatOutput.OnNext(currentValueA.Value * currentValueB.Value);
        }
    }
}
