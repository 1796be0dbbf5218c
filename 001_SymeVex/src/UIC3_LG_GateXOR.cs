using RendaRo;
using UniRx;
using UnityEngine;

public class UIC3_LG_GateXOR : UIC3_LG_Gate
{
    protected override void Awake()
    {
        base.Awake();
    }

    public override void Solve()
    {
        GetInputs();

        bool a;
        // With no inputs the output is -1. The first input counts as true only when it is 1.
        if (inputs.Count > 0)
        {
            a = inputs[0] switch
            {
                1 => true,
                0 => false,
                _ => false,

            };
        }
        else
        {
            outValue = -1;
            return;
        }
        // A -1 on any input makes the output -1. With a single input this loop does not run,
        // and outValue keeps its previous value.
        for (int i = 1; i < inputs.Count; i++)
        {
            if (inputs[i] == -1 || inputs[0] == -1)
            {
                outValue = -1;
                return;
            }
            else
            {
                bool b = inputs[i] switch
                {
                    1 => true,
                    0 => false,
                    _ => false,

                };

                bool result = a ^ b;

                outValue = result ? 1 : 0;
                a = result;

            }
        }

    }


}
