/*
 * Outputs the mean of A and B, for example A=2 and B=5 give 3.5, recomputed whenever either
 * changes.
 */
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Math", "Average", "Average", 0, "average")]
    public class AverageModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            float final = (currentValueA.Value + currentValueB.Value) / 2;
            floatOutput.OnNext(final);
        }
    }
}
