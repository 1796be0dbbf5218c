using UnityEngine;

namespace RendaRo
{
    /// <summary>
    /// The mouse on the node canvas: finds the object under it (the highest Priority wins),
    /// keeps the selection, and drives I_UIC3_Clickable / I_UIC3_Draggable objects through press,
    /// drag and release (an object with DisableClick is neither clicked nor dragged). Release
    /// raises UIC3EventTypes.OnPointerUp with the pressed object.
    /// </summary>
    public class UIC3_Pointer_DalsaliaCustom : MonoBehaviour
    {
        public UIC3_Manager uicManager;

        /// <summary>Distance from a wire, in line space, that still counts as on it.</summary>
        public float connectionHitDistance = 4f;

        private I_UIC3_Object pressedObject;

        public Vector3 ScreenPointerPosition => Input.mousePosition;

        /// <summary>
        /// The pointer in the canvas's world space (screen pixels for an overlay canvas).
        /// </summary>
        public Vector3 CanvasPointerPosition
        {
            get
            {
                Vector3 screen = ScreenPointerPosition;
                var canvasRect = uicManager.transform as RectTransform;
                if (uicManager.CanvasCamera != null && canvasRect != null
                    && RectTransformUtility.ScreenPointToWorldPointInRectangle(canvasRect, screen, uicManager.CanvasCamera, out var world))
                {
                    return world;
                }
                return screen;
            }
        }

        private void Awake()
        {
            if (uicManager == null) uicManager = GetComponentInParent<UIC3_Manager>();
        }

        private void Update()
        {
            if (Input.GetMouseButtonDown(0))
            {
                pressedObject = RaycastObject();
                Select(pressedObject);
                if (pressedObject is I_UIC3_Clickable clickable && !clickable.DisableClick)
                {
                    clickable.OnPointerDown();
                }
            }
            else if (Input.GetMouseButton(0) && pressedObject is I_UIC3_Draggable draggable && draggable.EnableDrag
                     && !(pressedObject is I_UIC3_Clickable pressed && pressed.DisableClick))
            {
                draggable.OnDrag();
            }

            if (Input.GetMouseButtonUp(0))
            {
                var released = pressedObject;
                pressedObject = null;
                if (released is I_UIC3_Clickable clickable && !clickable.DisableClick)
                {
                    clickable.OnPointerUp();
                }
                uicManager.UICEvents.TriggerEvent(UIC3EventTypes.OnPointerUp, released);
            }
        }

        /// <summary>
        /// A press on a node or wire selects it (Ctrl adds to the selection); a press on empty
        /// canvas clears it; a press on a connection point leaves it as it is.
        /// </summary>
        private void Select(I_UIC3_Object pressed)
        {
            if (pressed != null && !(pressed is I_UIC3_Selectable)) return;
            bool add = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (!add)
            {
                foreach (var selected in uicManager.selectedUIObjectsList)
                {
                    selected.IsSelect = false;
                }
                uicManager.selectedUIObjectsList.Clear();
            }
            if (pressed is I_UIC3_Selectable selectable && !uicManager.selectedUIObjectsList.Contains(selectable))
            {
                selectable.IsSelect = true;
                uicManager.selectedUIObjectsList.Add(selectable);
            }
        }

        /// <summary>
        /// The object under the pointer with the highest Priority: connection points, then nodes,
        /// then wires; null over empty canvas.
        /// </summary>
        public I_UIC3_Object RaycastObject()
        {
            I_UIC3_Object best = null;
            foreach (var node in uicManager.NodesList)
            {
                if (!IsUnderPointer(node)) continue;
                if (best == null || node.Priority > best.Priority) best = node;
            }
            foreach (var node in uicManager.NodesList)
            {
                foreach (var point in node.connectionPointList)
                {
                    if (IsUnderPointer(point) && (best == null || point.Priority > best.Priority)) best = point;
                }
            }
            if (best != null) return best;

            Vector2 pointer = UIC3_Utility.ToLineSpace(CanvasPointerPosition, uicManager);
            foreach (var connection in uicManager.ConnectionsList)
            {
                var points = connection.line.points;
                float reach = connection.line.width / 2f + connectionHitDistance;
                for (int i = 1; i < points.Count; i++)
                {
                    if (SymeVex.UIToolkit.ConnectionLineHitBox.DistanceToSegment(pointer, points[i - 1], points[i]) <= reach) return connection;
                }
            }
            return null;
        }

        /// <summary>
        /// A connection point of opposite polarity on another node under the pointer (an
        /// in-out point matches either side), or null.
        /// </summary>
        public UIC3_ConnectionPoint_DalsaliaCustom RaycastPointOfOppositPolarity(UIC3_ConnectionPoint_DalsaliaCustom from)
        {
            foreach (var node in uicManager.NodesList)
            {
                if (node == from.node) continue;
                foreach (var point in node.connectionPointList)
                {
                    if (IsOppositePolarity(from.polarityType, point.polarityType) && IsUnderPointer(point))
                    {
                        return point;
                    }
                }
            }
            return null;
        }

        static bool IsOppositePolarity(UIC3_ConnectionPoint_DalsaliaCustom.PolarityTypeEnum a, UIC3_ConnectionPoint_DalsaliaCustom.PolarityTypeEnum b)
        {
            var all = UIC3_ConnectionPoint_DalsaliaCustom.PolarityTypeEnum._all;
            return a == all || b == all || a != b;
        }

        // Hidden node projects turn blocksRaycasts off on their CanvasGroup; their objects are not hit.
        private bool IsUnderPointer(Component target)
        {
            if (!target.gameObject.activeInHierarchy) return false;
            var group = target.GetComponentInParent<CanvasGroup>();
            if (group != null && !group.blocksRaycasts) return false;
            var rect = target.transform as RectTransform;
            return rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, ScreenPointerPosition, uicManager.CanvasCamera);
        }
    }
}
