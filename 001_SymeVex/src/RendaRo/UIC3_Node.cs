using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RendaRo
{
    /// <summary>
    /// A block on the node canvas. Its connection points register themselves in
    /// connectionPointList; dragging moves the block and redraws its wires.
    /// </summary>
    public class UIC3_Node : MonoBehaviour, I_UIC3_Selectable, I_UIC3_Draggable, I_UIC3_Clickable
    {
        public UIC3_Manager uicManager;
        public List<UIC3_ConnectionPoint_DalsaliaCustom> connectionPointList = new List<UIC3_ConnectionPoint_DalsaliaCustom>();

        private Vector3 dragOffset;

        public string ID => name;
        public Color ObjectColor { get; set; }
        public int Priority => 1;
        public bool IsSelect { get; set; }
        public bool EnableDrag { get; set; } = true;
        public bool DisableClick { get; set; }

        private void Awake()
        {
            // Points add themselves in their Start; a copy must not keep the original's points.
            connectionPointList.Clear();
            if (uicManager == null) uicManager = GetComponentInParent<UIC3_Manager>();
            if (uicManager != null) uicManager.AddNode(this);
        }

        public void OnPointerDown()
        {
            dragOffset = transform.position - uicManager.pointerDalsaliaCustom.CanvasPointerPosition;
            transform.SetAsLastSibling();
        }

        public void OnDrag()
        {
            if (!EnableDrag) return;
            transform.position = uicManager.pointerDalsaliaCustom.CanvasPointerPosition + dragOffset;
            foreach (var point in connectionPointList)
            {
                foreach (var connection in point.connectionsList)
                {
                    connection.UpdateLine();
                }
            }
        }

        public void OnPointerUp()
        {
        }

        /// <summary>
        /// Nodes linked to this one through its points of the given polarity, once per connection.
        /// </summary>
        public List<UIC3_Node> GetEntitiesConnectedToPolarity(UIC3_ConnectionPoint_DalsaliaCustom.PolarityTypeEnum polarity)
        {
            var nodes = new List<UIC3_Node>();
            foreach (var point in connectionPointList)
            {
                if (point.polarityType == polarity)
                {
                    nodes.AddRange(point.GetConnectedEntities());
                }
            }
            return nodes;
        }

        /// <summary>
        /// Unlinks every wire of the node, leaves the manager and destroys the node.
        /// </summary>
        public void Remove()
        {
            foreach (var point in connectionPointList.ToArray())
            {
                foreach (var connection in point.connectionsList.ToArray())
                {
                    connection.Remove();
                }
            }
            if (uicManager != null)
            {
                uicManager.NodesList.Remove(this);
                uicManager.selectedUIObjectsList.Remove(this);
            }
            Destroy(gameObject);
        }
    }
}
