/*
 * Keeps the top-level layer order. The order comes from the RawImage children of masterCanvas in
 * sibling order, and the layer settings, layer UI settings, property UI and hierarchy UI lists are
 * kept in the same order. UpLayer and DownLayer move a layer one sibling step, reorder those
 * lists, then rebuild the property and hierarchy UIs. LayerGroupController reads and edits the
 * public lists directly when it moves layers into and out of groups.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;

using static LayerInfomation;

using Cysharp.Threading.Tasks;

/// <summary>
/// 作ったレイヤーを管理
/// シーン上のMasterCanvasObjに配置
/// すべてのレイヤーの管理
/// </summary>
public class MasterCanvasManager : MonoBehaviour
{
    [SerializeField] private Canvas masterCanvas;
    
    //レイヤーの順番は.Layerのリストで管理する
    [Header("リストとか")]
    [SerializeField] public LayersManager layersManager;
    [SerializeField] public LayerUIsManager layerUIsManager;
    [SerializeField] public PropertyManager propertyManager;
    [SerializeField] public LayerHierarchyManager layerHierarchyManager;
    /// <summary>
    /// Rebuilt by GetAllChild, so each position equals the child's sibling index under
    /// masterCanvas.
    /// </summary>
    [SerializeField] public List<RawImage> rawImageList = new List<RawImage>();
    
   
    //レイヤーを上げる
    public void UpLayer(int value)
    {
        GetAllChild();

        Transform layerTrans =  rawImageList[value].gameObject.transform;
        // The list was refreshed just above, so value is read against the current children. A
        // higher sibling index draws later in uGUI, so moving up brings a layer forward, and the
        // last layer cannot move up.
        int indexNum = layerTrans.GetSiblingIndex();

        Debug.Log("Up" + indexNum);

        //次のレイヤーがない場合
        if (indexNum == rawImageList.Count - 1)
        {
        } else
        {
            //一個ずらす
            layerTrans.SetSiblingIndex(indexNum + 1);
            //配列パーツも変える
            UpAllList(value);
        }

        GetAllChild();
    }

    //レイヤーを下げる
    public void DownLayer(int value)
    {
        GetAllChild();

        Transform layerTrans =  rawImageList[value].gameObject.transform;
        int indexNum = layerTrans.GetSiblingIndex();

        layerTrans.SetSiblingIndex(indexNum);

        Debug.Log("Down" + indexNum);

        //次のレイヤーがない場合
        if(indexNum == 0)
        {

        } else 
        {
            // A layer at sibling 0 does not move; otherwise it steps back by one and the lists
            // follow.
            layerTrans.SetSiblingIndex(indexNum - 1);

            //配列パーツも変える
            DownAllList(value);
        }

        GetAllChild();
    }

    //Upのときにリストの並びも変えるぜ
    private void UpAllList(int value)
    {
        ListUtil.Replace<LayerSettingsManager>(layersManager.layerSettingsManagerList,value, value + 1);
        ListUtil.Replace<LayerUISettingsManager>(layerUIsManager.layerUISettingManagerList,value, value + 1);
        ListUtil.Replace<PropertyUI>(propertyManager.propertyUIs, value, value + 1);
        // InitProperty is called only after the property list has been reordered.
        propertyManager.InitProperty();

        // The hierarchy list is shifted by one compared with the others: for value 2, the other
        // lists use positions 2 and 3, while the hierarchy uses 3 and 4.
        ListUtil.Replace<LayerHierarchyUI>(layerHierarchyManager.hierarchyUIs, value + 1, value + 2);
        layerHierarchyManager.InitLayerHierarchy();
    }

    //Downのときにリストの並びも変えるぜ
    private void DownAllList(int value)
    {
        ListUtil.Replace<LayerSettingsManager>(layersManager.layerSettingsManagerList,value, value - 1);
        ListUtil.Replace<LayerUISettingsManager>(layerUIsManager.layerUISettingManagerList,value, value - 1);
        ListUtil.Replace<PropertyUI>(propertyManager.propertyUIs, value, value - 1);
        propertyManager.InitProperty();

        // For value 2, the other lists use positions 2 and 1, while the hierarchy uses 2 and 3.
        ListUtil.Replace<LayerHierarchyUI>(layerHierarchyManager.hierarchyUIs, value, value + 1);
        layerHierarchyManager.InitLayerHierarchy();
    }

    //追加するときにレイヤーを再取得
    public void GetAllChild()
    {
        // Public so that callers can refresh the list after they add layers; a child without a
        // RawImage adds a null entry.
        rawImageList.Clear();
        foreach (Transform child in masterCanvas.transform)
        {
            var go = child.gameObject;
            rawImageList.Add(go.GetComponent<RawImage>());
        }
    }
   
}
