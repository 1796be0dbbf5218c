/*
 * Resolves two layer IDs through LayerStructureManager.FindLayerFromID, then asks the manager to
 * move the source layer into, above or below the target. The result of each Try call is not
 * returned to the caller.
 */
using SymeVex.Layer;
using UniRx;
using UnityEngine;

namespace SymeVex.Command
{
    /// <summary>
    /// LayerStrcutureManagerの操作
    /// </summary>
    public class LayerStructureManagerCommandHandler : MonoBehaviour
    {
        [SerializeField] private LayerStructureManager layerStructureManager;

        /// <summary>
        /// Exposes the manager so other components can reach the same instance.
        /// </summary>
        public LayerStructureManager LayerStructureManager => layerStructureManager;

        public void AddChild(string sourceID, string targetID)
        {
            var source = layerStructureManager.FindLayerFromID(sourceID);
            var target = layerStructureManager.FindLayerFromID(targetID);
            // A missing source or target ends the call without an error or any feedback.
            if (source == null || target == null)
            {
                return;
            }
            
            layerStructureManager.TryAddChild(source, target);
        }

        public void InsertUp(string sourceID, string targetID)
        {
            var source = layerStructureManager.FindLayerFromID(sourceID);
            var target = layerStructureManager.FindLayerFromID(targetID);
            if (source == null || target == null)
            {
                return;
            }
            
            layerStructureManager.TryInsertAbove(source, target);
        }

        public void InsertDown(string sourceID, string targetID)
        {
            var source = layerStructureManager.FindLayerFromID(sourceID);
            var target = layerStructureManager.FindLayerFromID(targetID);
            if (source == null || target == null)
            {
                return;
            }

            layerStructureManager.TryInsertBelow(source, target);
        }
    }

}
