/*
 * Single-input node that drops A's fraction through an int cast, which rounds toward zero: -2.7
 * gives -2.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;
using System;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Math", "Trunc", "Trunc", 14, "trunc")]
    public class TruncModule : CalculateFloatSingleModule
    {
        protected override void OutResult()
        {
            floatOutput.OnNext((int)currentValueA.Value);
        }
    }
}
