/*
 * Node that outputs the sum A + B whenever either operand changes, through the shared float
 * calculation base.
 */
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Math", "Add", "Add Float", 0, "add")]
    public class AddFloatModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            floatOutput.OnNext(currentValueA.Value + currentValueB.Value);
        }
    }
}
