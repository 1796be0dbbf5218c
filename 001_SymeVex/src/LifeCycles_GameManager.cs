using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using RendaRo;
using UnityEngine.UI;


/// <summary>
/// Sets up the node canvas: clicks are disabled on every node, lines are straight, and pointer-up
/// events remove older connections.
/// </summary>
public class LifeCycles_GameManager : MonoBehaviour
{
    public UIC3_Manager uicManager;

    ///Sets some variables on the canvas for the game.
    void Start()
    {            
        //set click disables
        foreach (UIC3_Node node in uicManager.NodesList)
        {
            node.DisableClick = true;            
        }

        //set line type
        uicManager.globalLineType = UIC3_Connection.LineTypeEnum.Line;

        //set up events
        uicManager.UICEvents.StartListening( UIC3EventTypes.OnPointerUp, GetOutConnectionPoint );
    }
    
    #region UDON REALTIME
    private UIC3_ConnectionPoint_DalsaliaCustom outConnectionPointDalsaliaCustom;
    #region Remove Only 1 Connection
    /// <summary>
    /// On pointer-up over a custom connection point, keeps only its newest link. Points with no
    /// out connection are skipped.
    /// </summary>
    private void GetOutConnectionPoint(I_UIC3_Object uicObject)
    {
        outConnectionPointDalsaliaCustom = uicObject as UIC3_ConnectionPoint_DalsaliaCustom;
        if ( outConnectionPointDalsaliaCustom && outConnectionPointDalsaliaCustom.GetOutConnections().Count > 0 )
        {
            // The opposite point is taken from the newest out connection before anything is
            // removed.
            UIC3_ConnectionPoint_DalsaliaCustom inConnectionPoint = outConnectionPointDalsaliaCustom.GetOppositeConnectionPoint(outConnectionPointDalsaliaCustom.GetOutConnections()[outConnectionPointDalsaliaCustom.GetOutConnections().Count-1]);

            List<UIC3_Connection> outConnections = outConnectionPointDalsaliaCustom.GetOutConnections();
            List<UIC3_Connection> inConnections = inConnectionPoint.GetInConnections();
            // Index 0 is the oldest link. Only one is removed per event, on each side.
            if (outConnections.Count > 1) outConnections[0].Remove();
            if (inConnections.Count > 1) inConnections[0].Remove();
        }
    }
    #endregion
    
    #endregion
}
