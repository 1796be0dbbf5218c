/*
 * Outputs input A raised to the power of input B through the inherited float output.
 */
using UnityEngine;

namespace SymeVex.ModularSystem
{
    public class PowFloatModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            // xのy乗を計算
            floatOutput.OnNext(Mathf.Pow(currentValueA.Value, currentValueB.Value));
        }
        
    }
}
