/*
 * Gate whose output is fixed by its value field: 1 when true, 0 when false.
 */
using RendaRo;
using UniRx;
using UnityEngine;

public class UIC3_LG_GateValue : UIC3_LG_Gate
{
    public bool value;

    protected override void Awake()
    {
        base.Awake();
    }

    public override void Solve()
    {
        outValue = value ? 1 : 0;
    }
}
