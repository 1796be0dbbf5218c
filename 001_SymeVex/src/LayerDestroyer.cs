/*
 * Removes one layer by index from every parallel list that tracks it (scene object, layer UI,
 * property UI group and hierarchy entry), then rebuilds the property and hierarchy views. The same
 * index addresses each list except hierarchyUIs, which is offset by one.
 */
using UnityEngine;

public class LayerDestroyer : MonoBehaviour
{
    [Header("リストとか")]
    [SerializeField] private LayersManager layersManager;

    [SerializeField] private LayerUIsManager layerUIsManager;
    [SerializeField] private PropertyManager propertyManager;

    [Header("LayerHierarchy")]
    [SerializeField] private LayerHierarchyManager layerHierarchyManager;

    public void DestroyLayer(int value)
    {
        // The GameObjects are read before the RemoveAt calls below shift the lists.
        var layerObj = layersManager.layerSettingsManagerList[value].gameObject;
        var layerUIObj = layerUIsManager.layerUISettingManagerList[value].gameObject;
        
        // PropertyUIGroupのDestroy
        Destroy(propertyManager.propertyUIs[value].PropertyUIGroup);
        
        // UIの削除
        layerUIsManager.layerUISettingManagerList[value].DestroyThisLayerUI();

        // Layer自体の削除
        Destroy(layerObj);

        // リストから消す
        layersManager.layerSettingsManagerList.RemoveAt(value);
        layerUIsManager.layerUISettingManagerList.RemoveAt(value);
        propertyManager.propertyUIs.RemoveAt(value);

        // propertyの再描画
        propertyManager.InitProperty();
        
        // LayerHierarchyの削除
        Destroy(layerHierarchyManager.hierarchyUIs[value+1].LayerHierarchyUIGroup);
        // Example: value 0 removes hierarchyUIObjList[0] but hierarchyUIs[1].
        layerHierarchyManager.hierarchyUIObjList.RemoveAt(value);
        layerHierarchyManager.hierarchyUIs.RemoveAt(value+1);
        
        // レイヤー階層の再描画
        layerHierarchyManager.InitLayerHierarchy();
    }
}
