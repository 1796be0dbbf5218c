using UnityEngine;
using UnityEngine.UI;
using RendaRo;
using RendaRo.LineRenderer;

/// <summary>
/// Same AND rule as the base. Example: [1,1] gives 1, [1,0] gives 0.
/// </summary>
public class UIC3_LG_GateAND : UIC3_LG_Gate
{
    protected override void Awake()
    {
        base.Awake();
    }

    /// <summary>
    /// Gives -1 when there are no inputs or any input is -1. Otherwise it is 1 only if all
    /// inputs are 1.
    /// </summary>
    public override void Solve()
    {
        GetInputs();

        if (inputs.Count > 0)
        {
            outValue = inputs[0];
        }
        else
        {
            outValue = -1;
            return;
        }

        for(int i = 1; i < inputs.Count; i++)
        {
            if(inputs[i] == -1 || outValue == -1)
            {
                outValue = -1;
                return;
            }

            bool input1, input2;
            input1 = inputs[i] == 1;
            input2 = outValue == 1;
            
            bool output = input1 && input2;
            outValue = output ? 1 : 0;
        }
        
    }
}
