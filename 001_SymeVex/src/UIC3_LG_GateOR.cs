/*
 * OR gate that replaces the base AND fold, so the output is 1 when any input is 1. With no inputs
 * it gives -1.
 */
using UnityEngine;
using UnityEngine.UI;
using RendaRo;
using RendaRo.LineRenderer;

public class UIC3_LG_GateOR : UIC3_LG_Gate
{
    protected override void Awake()
    {
        base.Awake();
    }

    public override void Solve()
    {
        GetInputs();

        if (inputs.Count > 0)
        {
            // A single input passes through as is, so a lone -1 stays -1.
            outValue = inputs[0];
        }
        else
        {
            outValue = -1;
            return;
        }

        // Returns -1 as soon as any input is -1, even if a 1 was already seen.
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
            
            // Example: inputs [0,1,0] give 0, then 1, then stay at 1.
            bool output = input1 || input2;
            outValue = output ? 1 : 0;
        }
    }
}
