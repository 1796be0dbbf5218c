/*
 * Acts as one connection socket on a node in a UI node editor. It registers itself with its parent
 * node, keeps its connections in a reactive collection, and lets the user drag a preview line from
 * it to another point. OnPointerDown styles a temporary line from the node's manager. OnDrag asks
 * the manager's pointer for the nearest point of opposite polarity and reshapes the line.
 * OnPointerUp removes the preview and, if a target was found, connects the two points through the
 * manager and executes a NodeConnectCommand. Icons are refreshed from the connection count.
 */
using RendaRo.LineRenderer;
using System.Collections.Generic;
using UnityEngine;
using UniRx;
using System;
using SymeVex.ModularSystem;
using UnityEngine.UI;
using SymeVex.Command;

namespace RendaRo
{
    
    public class UIC3_ConnectionPoint_DalsaliaCustom : MonoBehaviour, I_UIC3_Object, I_UIC3_Draggable, I_UIC3_Clickable
    {
        #region variables

        public UIC3_LineRenderer uILineRenderer;

        [Header("Logic")]
        public System.Type type;
        public PolarityTypeEnum polarityType;
        public int maxConnections;
        [HideInInspector]
        public UIC3_Node node;
        /// <summary>
        /// True when another connection may be added: a maxConnections of 0 means no limit,
        /// otherwise the count must be below it; with maxConnections 2 and two connections it is
        /// false.
        /// </summary>
        public bool haveSpots { get { return maxConnections == 0 || connectionsList.Count < maxConnections; } }

        [Header("Visuals")]
        public Sprite iconUnconnected;
        public Sprite iconConnected;
        public Color iconColorDefault;
        public Color iconColorHover;
        public Color iconColorSelected;
        public Color iconColorConnected;

        [SerializeField]
        private Image imageCurrentIcon;

        [Header("Elements")]
        public Transform spLineControlPointTranform;

        [Header("ModuleInfomationManager")]
        [HideInInspector]
        public Module parentModule;

        private UIC3_Line connectionUILine;

        /// <summary>
        /// Built on each read from the node's and this object's names, so it needs node to be set
        /// by Init and changes if either object is renamed.
        /// </summary>
        [HideInInspector]
        public string ID { get { return node.name + "'s Point (" + name + ")"; } }

        /// <summary>
        /// Point highlighted by the previous OnDrag call, kept so its icon can be reset when the
        /// pointer moves off it; cleared in OnPointerUp.
        /// </summary>
        [HideInInspector]
        public UIC3_ConnectionPoint_DalsaliaCustom lastFoundConnectionPointDalsaliaCustom;

        /// <summary>
        /// Target found by the latest OnDrag; OnPointerUp connects to it and LinePoints ends the
        /// preview line on it.
        /// </summary>
        private UIC3_ConnectionPoint_DalsaliaCustom closestFoundConnectionPointDalsaliaCustom;

        /// <summary>
        /// This class only reads and iterates it; its Count drives haveSpots and UpdateIcon, and
        /// AddObservable and RemoveObservable expose its changes.
        /// </summary>
        public ReactiveCollection<UIC3_Connection> connectionsList;

        /// <summary>
        /// Looked up on the first RemoveAllConnections call and reused afterwards.
        /// </summary>
        private NodeConnectRemoveCommandHandler nodeConnectRemoveCommandHandler;

        #endregion

        /// <summary>
        /// OnPointerUp uses these to decide which point is passed first to AddConnection, and Init
        /// names the GameObject from them.
        /// </summary>
        public enum PolarityTypeEnum
        {
            _in, _out, _all
        }

        #region MonoBehaviour Functions

        /// <summary>
        /// Creates the list and sets the drag and click flags before any Start runs.
        /// </summary>
        private void Awake() 
        {
            connectionsList = new ReactiveCollection<UIC3_Connection>();
            DisableClick = false;
            EnableDrag = true;
        }
        /// <summary>
        /// Init must run first because it assigns imageCurrentIcon, which the next line colors; the
        /// preview line is created here with its animation turned off.
        /// </summary>
        void Start()
        {
            Init();
            imageCurrentIcon.color = iconColorDefault;
            connectionUILine = new UIC3_Line();
            connectionUILine.animation.isActive = false;
        }
        void Init()
        {
            // Relies on a fixed child order: child 1 holds the icon Image and child 2 is the
            // spline control point.
            imageCurrentIcon = transform.GetChild(1).GetComponent<Image>();
            spLineControlPointTranform = transform.GetChild(2);
            spLineControlPointTranform.name = "SPLineControlPoint";

            if (polarityType == PolarityTypeEnum._in)
                name = "In Point";
            else if (polarityType == PolarityTypeEnum._out)
                name = "Out Point";
            else if (polarityType == PolarityTypeEnum._all)
                name = "In-Out Point";

            imageCurrentIcon.sprite = iconUnconnected;

            // The Contains check keeps this point from being listed twice on the node.
            node = GetParentNode(transform);
            if (node != null && !node.connectionPointList.Contains(this))
            {
                node.connectionPointList.Add(this);
            }
            
            // FindObjectOfType returns the first active renderer of that type in the scene, or
            // null if there is none.
            uILineRenderer = FindObjectOfType<UIC3_LineRenderer>();
        }
        /// <summary>
        /// Returns null when the given transform is missing or inactive; otherwise returns the
        /// nearest UIC3_Node above this component, and if none is found repeats with the parent
        /// transform until the chain runs out.
        /// </summary>
        private UIC3_Node GetParentNode(Transform child)
        {
            if (child && child.gameObject.activeSelf)
            {
                var node = GetComponentInParent<UIC3_Node>();
                if(node != null)
                    return node;
                return GetParentNode(child.parent);
            }
            return null;
        }

        #endregion

        #region Functions
        /// <summary>
        /// Overwrites any hover or selected color, which is how the drag code clears highlights.
        /// </summary>
        public void UpdateIcon()
        {
            if (connectionsList.Count > 0)
            {
                imageCurrentIcon.sprite = iconConnected;
                imageCurrentIcon.color = iconColorConnected;
            }
            else
            {
                imageCurrentIcon.sprite = iconUnconnected;
                imageCurrentIcon.color = iconColorDefault;
            }
        }

        #region Public Commands
        /// <summary>
        /// Both points need free spots; otherwise nothing is added and null is returned. This point
        /// is passed first to AddConnection, and the other point's icon is refreshed only when a
        /// connection is made.
        /// </summary>
        public UIC3_Connection ConnectTo(UIC3_ConnectionPoint_DalsaliaCustom otherConnectionPointDalsaliaCustom)
        {
            UIC3_Connection connection = null;
            if (otherConnectionPointDalsaliaCustom.haveSpots && haveSpots)
            {
                connection = node.uicManager.AddConnection(this, otherConnectionPointDalsaliaCustom, node.uicManager.globalLineType);
                otherConnectionPointDalsaliaCustom.UpdateIcon();
            }
            UpdateIcon();
            return connection;
        }
        /// <summary>
        /// Connections are removed before the point is taken off its node's list and its GameObject
        /// is destroyed.
        /// </summary>
        public void Remove()
        {
            RemoveAllConnections();

            node.connectionPointList.Remove(this);
            Destroy(gameObject);
        }

        public void RemoveAllConnections()
        {
            if (nodeConnectRemoveCommandHandler == null)
            nodeConnectRemoveCommandHandler = FindObjectOfType<NodeConnectRemoveCommandHandler>();
            // Runs backwards so that if a RemoveNodeConnection call takes the entry out of
            // connectionsList, the remaining lower indices still point at unvisited entries.
            for (int i = connectionsList.Count - 1; i >= 0; i--)
            {
                nodeConnectRemoveCommandHandler.RemoveNodeConnection(connectionsList[i]);
            }
            UpdateIcon();
        }
        #endregion

        #region Drag
        public UnityEngine.Color ObjectColor { get; set; }
        public int Priority { get => 2; }

        public bool EnableDrag { get; set; }

        public bool DisableClick { get; set; }
        /// <summary>
        /// Registers the reusable preview line with the manager and copies the manager's current
        /// global width, color and cap settings onto it; OnDrag fills in its points.
        /// </summary>
        public void OnPointerDown()
        {
            #region Change Line Parameter

            var manager = node.uicManager;

            imageCurrentIcon.color = iconColorSelected;

            node.uicManager.AddLine(connectionUILine);
            connectionUILine.width = manager.globalLineWidth;
            connectionUILine.defaultColor = manager.globalLineDefaultColor;
            connectionUILine.color = manager.globalLineDefaultColor;

            connectionUILine.SetCap(UIC3_Line.CapIDEnum.Start,
                                    manager.globalCapStartType,
                                    manager.globalCapStartSize,
                                    manager.globalCapStartColor,
                                    manager.globalCapStartAngleOffset);

            connectionUILine.SetCap(UIC3_Line.CapIDEnum.End,
                                    manager.globalCapEndType,
                                    manager.globalCapEndSize,
                                    manager.globalCapEndColor,
                                    manager.globalCapEndAngleOffset);
            #endregion
        }
        /// <summary>
        /// Clears and removes the preview line, then connects only if OnDrag found a target and
        /// dragging is enabled.
        /// </summary>
        public void OnPointerUp()
        {
            Debug.Log("ここは何");
            imageCurrentIcon.color = iconColorDefault;
            connectionUILine.points.Clear();

            node.uicManager.RemoveLine(connectionUILine);

            var manager = node.uicManager;

            if (closestFoundConnectionPointDalsaliaCustom && EnableDrag)
            {
                closestFoundConnectionPointDalsaliaCustom.imageCurrentIcon.color = closestFoundConnectionPointDalsaliaCustom.iconColorDefault;

                // If this point is an input or the target is an output, the target becomes the
                // first point; otherwise this point does. Dragging from an _out point to an _in
                // point takes the else branch, so the out point is point0, which is what
                // GetOutConnections tests.
                if (polarityType == PolarityTypeEnum._in || closestFoundConnectionPointDalsaliaCustom.polarityType == PolarityTypeEnum._out)
                {
                    var c = closestFoundConnectionPointDalsaliaCustom.ConnectTo(this);
                    // ConnectTo returns null when either side is full; the command is built and
                    // executed in both cases.
                    var comc = new NodeConnectCommand(c);
                    NodeEditorCommandManager.Instance.Execute(comc);
                }
                else
                {
                    var c = ConnectTo(closestFoundConnectionPointDalsaliaCustom);
                    var comc = new NodeConnectCommand(c);
                    NodeEditorCommandManager.Instance.Execute(comc);
                }
            }

            UpdateIcon();

            // Resetting both means the next drag starts with no target.
            lastFoundConnectionPointDalsaliaCustom = null;
            closestFoundConnectionPointDalsaliaCustom = null;
        }

        /// <summary>
        /// Four points: this point, its control point, the target's control point and the target.
        /// Without a target, the last two follow the pointer. Camera mode uses raw positions with
        /// the pointer's screen position; world space converts through WorldToScreenPoint; overlay
        /// converts everything, including the canvas pointer, through WorldToScreenPointInCanvas;
        /// other modes use raw positions and the canvas pointer.
        /// </summary>
        private Vector3[] LinePoints
        {
            get
            {
                var manager = node.uicManager;
                Vector3 canvasP = manager.pointerDalsaliaCustom.CanvasPointerPosition;
                Vector3 screenP = manager.pointerDalsaliaCustom.ScreenPointerPosition;

                if (manager.CanvasRenderMode == RenderMode.ScreenSpaceCamera)
                {
                    return new Vector3[]{
                            transform.position,
                            spLineControlPointTranform.position,
                            closestFoundConnectionPointDalsaliaCustom ? closestFoundConnectionPointDalsaliaCustom.spLineControlPointTranform.position : screenP,
                            closestFoundConnectionPointDalsaliaCustom ? closestFoundConnectionPointDalsaliaCustom.transform.position : screenP,
                        };
                }
                else if (manager.CanvasRenderMode == RenderMode.WorldSpace)
                {
                    return new Vector3[]{
                            UIC3_Utility.WorldToScreenPoint(transform.position, manager),
                            UIC3_Utility.WorldToScreenPoint(spLineControlPointTranform.position, manager),
                            closestFoundConnectionPointDalsaliaCustom ? UIC3_Utility.WorldToScreenPoint(closestFoundConnectionPointDalsaliaCustom.spLineControlPointTranform.position, manager) : screenP,
                            closestFoundConnectionPointDalsaliaCustom ? UIC3_Utility.WorldToScreenPoint(closestFoundConnectionPointDalsaliaCustom.transform.position, manager) : screenP,

                        };
                }
                else if (manager.CanvasRenderMode == RenderMode.ScreenSpaceOverlay)
                {
                    return new Vector3[]{
                            UIC3_Utility.WorldToScreenPointInCanvas(transform.position, manager),
                            UIC3_Utility.WorldToScreenPointInCanvas(spLineControlPointTranform.position, manager),
                            closestFoundConnectionPointDalsaliaCustom ? UIC3_Utility.WorldToScreenPointInCanvas(closestFoundConnectionPointDalsaliaCustom.spLineControlPointTranform.position, manager) : UIC3_Utility.WorldToScreenPointInCanvas(canvasP, manager),
                            closestFoundConnectionPointDalsaliaCustom ? UIC3_Utility.WorldToScreenPointInCanvas(closestFoundConnectionPointDalsaliaCustom.transform.position, manager) : UIC3_Utility.WorldToScreenPointInCanvas(canvasP, manager),

                        };
                }

                //Default
                return new Vector3[]{
                            transform.position,
                            spLineControlPointTranform.position,
                            closestFoundConnectionPointDalsaliaCustom ? closestFoundConnectionPointDalsaliaCustom.spLineControlPointTranform.position : canvasP,
                            closestFoundConnectionPointDalsaliaCustom ? closestFoundConnectionPointDalsaliaCustom.transform.position : canvasP,

                        };
            }
        }

        /// <summary>
        /// Resets the previously highlighted point before the new raycast, so a point the pointer
        /// has left returns to its normal look, and the new target gets the selected color.
        /// </summary>
        public void OnDrag()
        {
            if (EnableDrag)
            {
                var manager = node.uicManager;

                if (lastFoundConnectionPointDalsaliaCustom)
                {
                    lastFoundConnectionPointDalsaliaCustom.UpdateIcon();
                }

                closestFoundConnectionPointDalsaliaCustom = manager.pointerDalsaliaCustom.RaycastPointOfOppositPolarity(this);

                if (closestFoundConnectionPointDalsaliaCustom)
                {
                    closestFoundConnectionPointDalsaliaCustom.imageCurrentIcon.color = closestFoundConnectionPointDalsaliaCustom.iconColorSelected;
                    lastFoundConnectionPointDalsaliaCustom = closestFoundConnectionPointDalsaliaCustom;
                }

                // LinePoints builds a new array on every read, so each branch below recomputes it
                // several times per call.
                if (manager.globalLineType == UIC3_Connection.LineTypeEnum.SPLine)
                {
                    connectionUILine.SetPoints(
                            UIC3_LineUtils.GetSPLineCurve(LinePoints[0], LinePoints[1], LinePoints[2], LinePoints[3])
                        );
                }
                else if (manager.globalLineType == UIC3_Connection.LineTypeEnum.Z_Shape)
                {
                    // Uses midpoints: a start at (0,0) with its control at (10,0) gives a second
                    // point of (5,0). The Vector3 values become Vector2, dropping z.
                    connectionUILine.SetPoints(new Vector2[]{
                            LinePoints[0],
                            (LinePoints[1]+LinePoints[0]) /2,
                            (LinePoints[2]+LinePoints[3]) /2, 
                            LinePoints[3]
                        });
                }
                else if (manager.globalLineType == UIC3_Connection.LineTypeEnum.Soft_Z_Shape)
                {
                    connectionUILine.SetPoints(
                            UIC3_LineUtils.GetSoftZShape(
                                LinePoints[0],
                                (LinePoints[1]+LinePoints[0]) /2,
                                (LinePoints[2]+LinePoints[3]) /2,
                                LinePoints[3]
                            )
                        );
                }
                else if (manager.globalLineType == UIC3_Connection.LineTypeEnum.Line)
                {
                    // A straight line uses only the start and end points.
                    connectionUILine.SetPoints(new Vector2[]{LinePoints[0], LinePoints[3]});
                }
            }
        }
        #endregion

        #region Get Connections

        /// <summary>
        /// One entry per connection, so a node linked twice appears twice.
        /// </summary>
        public List<UIC3_Node> GetConnectedEntities()
        {
            List<UIC3_Node> connectedNodes = new List<UIC3_Node>();
            foreach (UIC3_Connection connection in connectionsList)
            {
                // If this point is point0, the node on the far side is point1's.
                UIC3_Node node = connection.point0 != this ? connection.point0.node : connection.point1.node;
                connectedNodes.Add(node);
            }
            return connectedNodes;
        }
        /// <summary> Returns connections that start from this connection point </summary>
        public List<UIC3_Connection> GetOutConnections()
        {
            List<UIC3_Connection> outConnections = new List<UIC3_Connection>();
            foreach (UIC3_Connection connection in connectionsList)
            {
                if (connection.point0 == this)
                {
                    outConnections.Add(connection);
                }
            }
            return outConnections;
        }
        /// <summary> Returns connections that go through this connection point </summary>
        public List<UIC3_Connection> GetInConnections()
        {
            List<UIC3_Connection> inConnections = new List<UIC3_Connection>();
            foreach (UIC3_Connection connection in connectionsList)
            {
                // The complement of GetOutConnections: every connection where this point is not
                // point0.
                if (connection.point0 != this)
                {
                    inConnections.Add(connection);
                }
            }
            return inConnections;
        }
        /// <summary>
        /// Assumes this point is one end of the connection; if it is neither end, point0 is
        /// returned.
        /// </summary>
        public UIC3_ConnectionPoint_DalsaliaCustom GetOppositeConnectionPoint(UIC3_Connection connection)
        {
            return connection.point0 != this ? connection.point0 : connection.point1;
        }

        /// <summary>
        /// Each read creates a new UniRx observable that fires when connectionsList gains an entry;
        /// RemoveObservable does the same for removals.
        /// </summary>
        public IObservable<CollectionAddEvent<UIC3_Connection>> AddObservable
        {
            get
            {
                return connectionsList.ObserveAdd();
            }
        }

        public IObservable<CollectionRemoveEvent<UIC3_Connection>> RemoveObservable
        {
            get
            {
                return connectionsList.ObserveRemove();
            }
        }

        #endregion
        #endregion
    }
}
