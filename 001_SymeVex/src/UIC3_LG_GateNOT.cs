/*
 * Inverts only the first input: 0 gives 1, any other value (including -1) gives 0, and no inputs
 * gives -1. Extra inputs are ignored.
 */
using UnityEngine;
using UnityEngine.UI;
using RendaRo;
using RendaRo.LineRenderer;

public class UIC3_LG_GateNOT : UIC3_LG_Gate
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
            outValue = inputs[0] == 0 ? 1 : 0;
        }
        else
        {
            outValue = -1;
        }
    }
}
