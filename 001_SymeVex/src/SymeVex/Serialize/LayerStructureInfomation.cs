/*
 * Serializable container that pairs a layer-structure version with one JSON string per layer.
 */
using UnityEngine;
using System.Collections.Generic;
using SymeVex.Content;

namespace SymeVex.Serialize
{
    [System.Serializable]
    public class LayerStructureInfomation
    {
        public LayerStructureVersion layerStructureVersion;
        [PackagePolymorphicJson] public List<string> layerDataJsonList = new List<string>();
    }

}
