using System.Collections.Generic;
using RendaRo.LineRenderer;
using UnityEngine;

namespace RendaRo
{
    /// <summary>
    /// The node canvas: keeps the nodes, the connections between their points and the selection,
    /// the wire style new connections get, and the line renderer and pointer in use.
    /// </summary>
    public class UIC3_Manager : MonoBehaviour
    {
        public List<UIC3_Node> NodesList = new List<UIC3_Node>();
        public List<UIC3_Connection> ConnectionsList = new List<UIC3_Connection>();
        public List<I_UIC3_Selectable> selectedUIObjectsList = new List<I_UIC3_Selectable>();

        public UIC3_LineRenderer uiLineRenderer;
        public UIC3_Pointer_DalsaliaCustom pointerDalsaliaCustom;
        public UIC3_EventManager<I_UIC3_Object> UICEvents = new UIC3_EventManager<I_UIC3_Object>();

        [Header("Line")]
        public UIC3_Connection.LineTypeEnum globalLineType = UIC3_Connection.LineTypeEnum.SPLine;
        public float globalLineWidth = 2f;
        public Color globalLineDefaultColor = Color.white;

        [Header("Caps")]
        public UIC3_Line.CapTypeEnum globalCapStartType = UIC3_Line.CapTypeEnum.Circle;
        public float globalCapStartSize;
        public Color globalCapStartColor = Color.white;
        public float globalCapStartAngleOffset;
        public UIC3_Line.CapTypeEnum globalCapEndType = UIC3_Line.CapTypeEnum.Triangle;
        public float globalCapEndSize;
        public Color globalCapEndColor = Color.white;
        public float globalCapEndAngleOffset;

        private Canvas canvas;

        public RenderMode CanvasRenderMode => canvas != null ? canvas.renderMode : RenderMode.ScreenSpaceOverlay;
        public Camera CanvasCamera => canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        public float CanvasScaleFactor => canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;

        private void Awake()
        {
            canvas = GetComponentInParent<Canvas>();
            if (uiLineRenderer == null) uiLineRenderer = GetComponentInChildren<UIC3_LineRenderer>();
            if (pointerDalsaliaCustom == null) pointerDalsaliaCustom = GetComponentInChildren<UIC3_Pointer_DalsaliaCustom>();
            if (pointerDalsaliaCustom == null) pointerDalsaliaCustom = gameObject.AddComponent<UIC3_Pointer_DalsaliaCustom>();
            pointerDalsaliaCustom.uicManager = this;
        }

        public void AddNode(UIC3_Node node)
        {
            if (!NodesList.Contains(node)) NodesList.Add(node);
            node.uicManager = this;
        }

        /// <summary>
        /// A copy of the node next to it (same parent) at the given world position.
        /// </summary>
        public UIC3_Node InstantiateNodeAtPosition(UIC3_Node node, Vector3 position)
        {
            UIC3_Node copy = Instantiate(node, position, node.transform.rotation, node.transform.parent);
            copy.name = node.name;
            AddNode(copy);
            return copy;
        }

        /// <summary>
        /// Links p0 to p1. OnConnectionCreated is raised before the points list the new
        /// connection, so a listener sees the points' earlier links only; then both points'
        /// AddObservable fire, p0 first.
        /// </summary>
        public UIC3_Connection AddConnection(UIC3_ConnectionPoint_DalsaliaCustom p0, UIC3_ConnectionPoint_DalsaliaCustom p1, UIC3_Connection.LineTypeEnum lineType)
        {
            var connection = new UIC3_Connection(this, p0, p1, lineType);
            ConnectionsList.Add(connection);
            UICEvents.TriggerEvent(UIC3EventTypes.OnConnectionCreated, connection);
            p0.connectionsList.Add(connection);
            p1.connectionsList.Add(connection);
            return connection;
        }

        public void AddLine(UIC3_Line line)
        {
            if (uiLineRenderer != null) uiLineRenderer.AddLine(line);
        }

        public void RemoveLine(UIC3_Line line)
        {
            if (uiLineRenderer != null) uiLineRenderer.RemoveLine(line);
        }
    }
}
