/*
 * Logical AND node that treats any value of 1 or more as true, outputting 1 when both A and B
 * qualify and 0 otherwise.
 */
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Operation", "And", "And", 0, "and")]
    public class AndModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            bool final = currentValueA.Value >= 1 && currentValueB.Value >= 1;
            floatOutput.OnNext(final ? 1 : 0);
        }
    }
}
