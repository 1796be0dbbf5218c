/*
 * Float operators built on CalculateFloatModule. Each class overrides only OutResult, which the
 * base calls whenever value A or B changes, and sends one value computed from currentValueA and
 * currentValueB to floatOutput. The logic modules treat any value of 1 or more as true and emit 1
 * or 0, so 0.5 AND 2 gives 0. Division and modulo emit nothing when B is 0.
 */
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystem
{
    public class AddFloatModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            floatOutput.OnNext(currentValueA.Value + currentValueB.Value);
        }
    }
    
    public class MinusFloatModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            floatOutput.OnNext(currentValueA.Value - currentValueB.Value);
        }
    }
    
    public class MultiplyFloatModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            floatOutput.OnNext(currentValueA.Value * currentValueB.Value);
        }
    }
    
    public class DivideFloatModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            // Returning before OnNext means a zero divisor sends no output event at all; with A=6
            // and B=0, downstream nodes keep the last quotient they received.
            if (currentValueB.Value == 0) return;
            floatOutput.OnNext(currentValueA.Value / currentValueB.Value);
        }
    }
    
    public class ModuloFloatModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            if (currentValueB.Value == 0) return;
            // C# float remainder keeps the sign of A, so A=-7 and B=3 gives -1, not 2.
            floatOutput.OnNext(currentValueA.Value % currentValueB.Value);
        }
    }
    
    public class AbsModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            // Only A is read, but a change on B still reaches this through the base class and
            // re-emits the same absolute value.
            float value = Mathf.Abs(currentValueA.Value);
            floatOutput.OnNext(value);
        }
    }
    
    public class MaxModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            float value = Mathf.Max(currentValueA.Value, currentValueB.Value);
            floatOutput.OnNext(value);
        }
    }
    
    public class MinModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            float value = Mathf.Min(currentValueA.Value, currentValueB.Value);
            floatOutput.OnNext(value);
        }
    }
    
    public class AndModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            // The threshold is 1, not nonzero: A=1 and B=0.9 gives false, so 0 is sent.
            bool value = currentValueA.Value >= 1 && currentValueB.Value >= 1;
            floatOutput.OnNext((value) ? 1 : 0);
        }
    }
    
    public class OrModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            bool value = currentValueA.Value >= 1 || currentValueB.Value >= 1;
            floatOutput.OnNext((value) ? 1 : 0);
        }
    }
    
    public class NotModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            // Uses the same threshold, so A=0.5 counts as false and yields 1.
            bool value = currentValueA.Value < 1;
            floatOutput.OnNext((value) ? 1 : 0);
        }
    }
    
    public class AverageModule : CalculateFloatModule
    {
        protected override void OutResult()
        {
            // (3 + 4) / 2 gives 3.5; the division is in float because both operands are float.
            float value = (currentValueA.Value + currentValueB.Value) / 2;
            floatOutput.OnNext(value);
        }
    }
}
