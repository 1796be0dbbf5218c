/*
 * Keeps the set of selected items and applies deletion to them. Select, Deselect and
 * ClearSelection keep each item's IsSelected flag and its OnSelected/OnDeselected callbacks in
 * step with the set. DeleteSelected takes the selected nodes and edges and deletes them through an
 * undoable command when a CommandManager exists. It then clears the selection.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace SymeVex.UIToolkit
{
    public class SelectionManager : MonoBehaviour
    {
        public static SelectionManager instance;
        private HashSet<ISelectable> selectedItems = new HashSet<ISelectable>();

        /// <summary>
        /// The first instance survives scene loads; any later instance destroys its whole
        /// GameObject.
        /// </summary>
        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        public void Select(ISelectable item, bool addToSelection = false)
        {
            if (item == null) return;

            // Replacing the selection deselects everything first, so reselecting the only selected
            // item fires OnDeselected and then OnSelected on it.
            if (!addToSelection)
            {
                ClearSelection();
            }

            // Already-selected items are left alone when adding, so their callbacks do not fire
            // twice.
            if (!selectedItems.Contains(item))
            {
                selectedItems.Add(item);
                item.IsSelected = true;
                item.OnSelected();
            }
        }

        public void Deselect(ISelectable item)
        {
            if (item != null && selectedItems.Contains(item))
            {
                selectedItems.Remove(item);
                item.IsSelected = false;
                item.OnDeselected();
            }
        }

        public void ClearSelection()
        {
            // Iterating a copy keeps callbacks that change the selection from breaking this loop.
            foreach (var item in selectedItems.ToList())
            {
                item.IsSelected = false;
                item.OnDeselected();
            }
            selectedItems.Clear();
        }

        public IEnumerable<NodeBehaviour> GetSelectedNodes()
        {
            return selectedItems.OfType<NodeBehaviour>();
        }

        public IEnumerable<EdgeConnection> GetSelectedEdges()
        {
            return selectedItems.OfType<EdgeConnection>();
        }

        public void DeleteSelected()
        {
            // Deletion is refused outright while the active project is read-only.
            if (EdgeManager.instance != null && EdgeManager.instance.IsActiveProjectReadOnly)
            {
                return;
            }

            var selectedNodes = GetSelectedNodes().ToList();
            var selectedEdges = GetSelectedEdges().ToList();

            if (selectedNodes.Count == 0 && selectedEdges.Count == 0)
            {
                Debug.Log("[SelectionManager] Nothing to delete");
                return;
            }

            if (CommandManager.instance != null)
            {
                var command = new DeleteSelectionCommand(selectedNodes, selectedEdges);
                CommandManager.instance.Execute(command);
            }
            else
            {
                Debug.LogWarning("[SelectionManager] CommandManager not found, deleting directly");
                
                // Without a command nothing can be undone; edges go first, and then each
                // NodeBehaviour component is destroyed.
                foreach (var edge in selectedEdges)
                {
                    edge.Delete();
                }
                
                foreach (var node in selectedNodes)
                {
                    if (node != null)
                    {
                        Destroy(node);
                    }
                }
            }

            ClearSelection();
        }
    }
}
