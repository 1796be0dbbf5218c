/*
 * Runs the logic-gate simulation. Each frame it solves every node's gate and then pushes its
 * output along its connections. When a connection is created, it removes the first connection on
 * each of its two points, so a point keeps a limited number of wires.
 */
using RendaRo;
using System.Collections.Generic;
using UniRx;
using UnityEngine;

public class UIC3_LG_GatesManager_DalsaliaCustom : MonoBehaviour
{
    public UIC3_Manager uicManager;

    private void Start()
    {
        uicManager.UICEvents.StartListening(UIC3EventTypes.OnConnectionCreated, (uicObject) => { this.CheckAndUpdatePointConnections(uicObject); });
    }

    private void Update()
    {
        // Expects every node to carry a UIC3_LG_Gate. Gates are solved in list order.
        foreach (UIC3_Node node in uicManager.NodesList)
        {
            UIC3_LG_Gate gate = node.GetComponent<UIC3_LG_Gate>();
            gate.Solve();
            gate.UpdateConnections();
        }
    }

    private void CheckAndUpdatePointConnections(I_UIC3_Object uicObject)
    {
        // Assumes the event object is a UIC3_Connection.
        UIC3_Connection conn = uicObject as UIC3_Connection;
        ReactiveCollection<UIC3_Connection> outgoingConnections = conn.point0.connectionsList;
        ReactiveCollection<UIC3_Connection> incomingConnections = conn.point1.connectionsList;
        if (outgoingConnections.Count > 0)
        {
            outgoingConnections[0].Remove();
        }
        if (incomingConnections.Count > 0)
        {
            incomingConnections[0].Remove();
        }
    }
}
