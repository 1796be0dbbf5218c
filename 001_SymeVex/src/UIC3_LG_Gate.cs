/*
 * Base logic gate on a node graph. Each gate reads the outValue of the gates wired to its input
 * side and folds them into its own outValue: 1, 0, or -1 for no usable result. It then shows that
 * value by animating its outgoing connection lines. Solve must run before UpdateConnections, which
 * checks the inputs list that Solve fills through GetInputs. The base Solve folds with AND, and
 * subclasses override it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RendaRo;
using RendaRo.LineRenderer;

public class UIC3_LG_Gate : MonoBehaviour
{
    public UIC3_Node                node;
    
    /// <summary>
    /// Read by downstream gates through GetInputs.
    /// </summary>
    [HideInInspector] public int    outValue;

    /// <summary>
    /// Rebuilt on each GetInputs call, in the order the connected nodes are returned.
    /// </summary>
    public List<int>                inputs;

    protected virtual void Awake()
    {
        // The gate must sit on the same object as its UIC3_Node, since other methods use node
        // directly.
        node = GetComponent<UIC3_Node>();
    }

    public virtual void UpdateConnections()
    {
        // Lines animate only when the number of input-side connected entities equals the point
        // count minus one (three points need two inputs) and no input is -1.
        if (node.connectionPointList.Count - 1 == node.GetEntitiesConnectedToPolarity(UIC3_ConnectionPoint_DalsaliaCustom.PolarityTypeEnum._in).Count && !inputs.Contains(-1))
        {
            // A 1 draws red lines with triangle caps. Any other value, 0 included, draws white
            // lines with circle caps.
            if (outValue == 1)
            {
                foreach (var connectionPoint in node.connectionPointList)
                {
                    if (connectionPoint.polarityType == UIC3_ConnectionPoint_DalsaliaCustom.PolarityTypeEnum._out)
                    {
                        foreach (var connection in connectionPoint.connectionsList)
                        {
                            connection.line.animation.color = Color.red;
                            connection.line.animation.DrawType = UIC3_Line.CapTypeEnum.Triangle;
                            connection.line.animation.isActive = true;
                        }
                    }
                }
            }
            else
            {
                foreach (var connectionPoint in node.connectionPointList)
                {
                    if (connectionPoint.polarityType == UIC3_ConnectionPoint_DalsaliaCustom.PolarityTypeEnum._out)
                    {
                        foreach (var connection in connectionPoint.connectionsList)
                        {
                            connection.line.animation.color = Color.white;
                            connection.line.animation.DrawType = UIC3_Line.CapTypeEnum.Circle;
                            connection.line.animation.isActive = true;
                        }
                    }
                }
            }
        }
        else
        {
            // With inputs missing or unknown, outgoing lines only stop animating, and their color
            // and cap type are left as they were.
            foreach (var connectionPoint in node.connectionPointList)
            {
                if (connectionPoint.polarityType == UIC3_ConnectionPoint_DalsaliaCustom.PolarityTypeEnum._out)
                {
                    foreach (var connection in connectionPoint.connectionsList)
                    {
                        connection.line.animation.isActive = false;
                    }
                }
            }
        }
    }

    public virtual void GetInputs()
    {
        inputs = new List<int>();
        // Each connected node must carry a UIC3_LG_Gate, because its outValue is read directly.
        var nodes = node.GetEntitiesConnectedToPolarity(UIC3_ConnectionPoint_DalsaliaCustom.PolarityTypeEnum._in);
        foreach (var _node in nodes)
        {
            UIC3_LG_Gate gate = _node.GetComponent<UIC3_LG_Gate>();
            inputs.Add(gate.outValue);
        }
    }
    /// <summary>
    /// Returns -1 with no inputs or when any input is -1. Example: [1,1,0] gives 1, then 1,
    /// then 0.
    /// </summary>
    public virtual void Solve()
    {
        // Solve reads each input gate's current outValue, so upstream gates must be solved first
        // for a fresh result.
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

            // Each step ANDs the running result with the next input.
            bool input1, input2;
            input1 = inputs[i] == 1;
            input2 = outValue == 1;
            
            bool output = input1 && input2;
            outValue = output ? 1 : 0;
        }
    }
}
