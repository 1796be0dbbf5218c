/*
 * Recreates layers from a LayerStructureInfomation, handing each stored JSON string to
 * LayerFactory in list order.
 */
using UnityEngine;
using SymeVex.Layer;
using Crosstales.FB;


namespace SymeVex.Serialize
{
    public class LoadLayerStructure : MonoBehaviour
    {
        [SerializeField] LayerFactory layerFactory;

        public void CreateLayersFromLayerStructureInfomation(LayerStructureInfomation layerStructureInfomation)
        {
            foreach (string s in layerStructureInfomation.layerDataJsonList)
            {
                // Each string is parsed twice. This first pass reads only the shared layerType
                // field, which picks the concrete type for the second parse. JsonUtility ignores
                // JSON fields that the target type lacks.
                PolymorphicLayerData templayerdata = JsonUtility.FromJson<PolymorphicLayerData>(s);
                if (templayerdata.layerType == LayerType.Layer)
                {
                    Layer.Layer.LayerData layerdata = JsonUtility.FromJson<Layer.Layer.LayerData>(s);
                    layerFactory.CreateLayer(layerdata);
                }
                else if (templayerdata.layerType == LayerType.GroupLayer)
                {
                    GroupLayer.GroupLayerData grouplayerdata = JsonUtility.FromJson<GroupLayer.GroupLayerData>(s);
                    layerFactory.CreateGroupLayer(grouplayerdata);
                }
                else
                {
                    // A layerType that is neither Layer nor GroupLayer only logs an error, and
                    // that entry creates no layer.
                    Debug.LogError("だれ？");
                }

            }
        }



    }
}
