/*
 * Turns the current layer tree into a LayerStructureInfomation stamped with this component's
 * version, storing each layer as its own JSON string in tree order.
 */
using UnityEngine;
using System;
using SymeVex.Layer;

namespace SymeVex.Serialize
{
    public class SaveLayerStructure : MonoBehaviour
    {
        [SerializeField] LayerStructureVersion thisLayerStructureVersion;
        [SerializeField] LayerStructureManager layerStructureManager;
        [SerializeField] LayerStructureInfomation layerStructureInfomation = new LayerStructureInfomation();

        public LayerStructureInfomation SerializeLayerStructure()
        {
            LayerStructureInfomation resultLayerStructure = new LayerStructureInfomation();
            resultLayerStructure.layerStructureVersion = thisLayerStructureVersion;
            resultLayerStructure.layerDataJsonList = new System.Collections.Generic.List<string>();
            foreach (LayerAbstract l in layerStructureManager.LayerTree)
            {
                // Null entries in the tree are skipped, not written.
                if (l == null) continue;
                // If getting or serializing a layer throws, a warning is logged and the layer is
                // left out. The saved list can therefore be shorter than the tree while the save
                // still goes ahead.
                try
                {
                    resultLayerStructure.layerDataJsonList.Add(JsonUtility.ToJson(l.GetLayerData()));
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[SaveLayerStructure] skip broken layer: " + ex.Message);
                }
            }
            return resultLayerStructure;
        }



    }
}
