/*
 * A group layer that moves layers out of the master canvas into itself and back again. A layer is
 * a set of items at one index in parallel lists: the master rawImageList, the layer settings list,
 * the layer UI settings list, the property UI object list and the property content children.
 * FetchLayer removes index value from each master list and appends it to this group's lists.
 * ReturnToNormalLayer does the reverse, and OnDestroy returns every layer. The Up and Down methods
 * reorder sibling order and the group lists together, and the dropdown lists master layer names so
 * that its value is a master index.
 */
using System.Collections.Generic;
using UnityEngine;
using Lasp;
using System;
using UnityEngine.UI;
using TMPro;

public class LayerGroupController : MonoBehaviour
{
    /// <summary>
    /// Found by name in Awake; FetchLayer and ReturnToNormalLayer read and edit its public lists
    /// directly.
    /// </summary>
    private MasterCanvasManager masterCanvasManager;
    /// <summary>
    /// The master property list's Content object, reached in Awake through the path
    /// MasterHierarchyManager, Scroll View, Viewport, Content.
    /// </summary>
    private GameObject masterPropertyContent;
    
    [SerializeField]private GameObject GroupParentObj;
    [SerializeField] private Transform groupLayerCanvasTrans;
    [SerializeField] private GameObject softMask;

    //ここでレイヤーのリストを保存
    [SerializeField] private List<RawImage> rawImageList = new List<RawImage>();

    [Header("リスト")]
    [SerializeField] private List<LayerSettingsManager> layerSettingManagerList = new List<LayerSettingsManager>();

    /// <summary>
    /// ExplorerButtonReceiver walks this list, recursing into nested groups.
    /// </summary>
    public List<LayerUISettingsManager> LayerGroupLayerUISettingsManagerList
    {
        get { return layerUISettingsManagerList; }
        private set { layerUISettingsManagerList = value; }
    }

    public List<LayerSettingsManager> LayerSettingManagerList
    {
        get { return layerSettingManagerList; }
        private set { layerSettingManagerList = value; }
    }

    [SerializeField] private List<LayerUISettingsManager> layerUISettingsManagerList = new List<LayerUISettingsManager>();
    [SerializeField] private List<GameObject> layerUIObjList = new List<GameObject>();

     
    [Header("UI")]
    [SerializeField] private TMP_Dropdown dropdownTMP_Fetch;
     [SerializeField] private GameObject propertyUIGroup;
     [SerializeField] private GameObject groupLayerScrollContent;
     [SerializeField] private GameObject content_Toggle;

    /// <summary>
    /// FetchLayer refuses to pull in this RawImage.
    /// </summary>
    [SerializeField] private RawImage fxedRawImage;
    private RawImage rawImage;

    //dropdown選択時変化数値のキー
    private int fetchDropdownValue;

    private void Awake() 
    {
        // The dropdown is filled in Awake right after masterCanvasManager is found, because
        // InitDropdownFetch reads its layer list.
        masterCanvasManager = GameObject.Find("MasterCanvas").GetComponent<MasterCanvasManager>();
        GameObject viewpotGameObj = GameObject.Find("MasterHierarchyManager").transform
                            .Find("Scroll View").gameObject
                            .transform.Find("Viewport").gameObject;
        masterPropertyContent = viewpotGameObj.transform.Find("Content").gameObject;

        InitDropdownFetch();
    }

    public void FetchLayerFromLoadLayers(int value)
    {
        FetchLayer(value);
    }

    private void FetchLayer(int value)
    {
        // An index outside the master rawImageList only logs and returns, before anything has
        // moved.
        try{rawImage = masterCanvasManager.rawImageList[value];}
        catch(ArgumentOutOfRangeException e){Debug.Log(e + "エラー");return;}

        if(rawImage == fxedRawImage)
        {
            Debug.Log("同じ");
            return;
        }
        //ここから

        List<int> precedingPropertyIndices = new List<int>(); 

        int i = 0;
        foreach (var item in masterCanvasManager.propertyManager.propertyUIs)
        {
            
            //今選択されているグループのプロパティならば抜ける
            if(propertyUIGroup == item.PropertyUIGroup)
            {
                break;
            }
            precedingPropertyIndices.Add(i);
            i++;
        }
        //rawimageのremove
        masterCanvasManager.rawImageList.RemoveAt(value);
        //レイヤーのparentをgroupに
        rawImage.gameObject.transform.SetParent(groupLayerCanvasTrans,false);
        //プロパティのparentをグループへ
        masterPropertyContent.transform.GetChild(value).gameObject.transform.SetParent(groupLayerScrollContent.transform,false);
        //LayerSetting//ConfigList生成
        layerSettingManagerList.Add(masterCanvasManager.layersManager.layerSettingsManagerList[value]);
        // Each element is appended before RemoveAt, which shifts later items down. The same value
        // indexes every master list and the property content child, so these must line up index
        // for index.
        masterCanvasManager.layersManager.layerSettingsManagerList.RemoveAt(value);
        //UISettingModuleリスト追加
        layerUISettingsManagerList.Add(masterCanvasManager.layerUIsManager.layerUISettingManagerList[value]);
        masterCanvasManager.layerUIsManager.layerUISettingManagerList.RemoveAt(value);
        //UIobjリスト追加
        layerUIObjList.Add(masterCanvasManager.propertyManager.layerUIObjList[value]);
        masterCanvasManager.propertyManager.layerUIObjList.RemoveAt(value);

        // The master list has just shrunk, so the dropdown is rebuilt to keep its values matching
        // master indices.
        InitDropdownFetch();

        GetAllChild();
    }

    /// <summary>
    /// value indexes rawImageList. Unless the layer is already the last sibling, it moves up by
    /// one, and ListUtil.Replace gets positions value and value+1 for all three group lists.
    /// </summary>
    public void UpLayerInGroup(int value)
    {
        GetAllChild();

        Transform layerTrans =  rawImageList[value].gameObject.transform;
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

    public void DownLayerInGroup(int value)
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
            // A layer at sibling 0 does not move. Otherwise it steps down by one, and the lists
            // get positions value and value-1.
            layerTrans.SetSiblingIndex(indexNum - 1);

            //配列パーツも変える
            DownAllList(value);
        }

        GetAllChild();
    }

    //Upのときにリストの並びも変えるぜ
    private void UpAllList(int value)
    {
        // The settings, UI settings and UI object lists are reordered together.
        ListUtil.Replace<LayerSettingsManager>(LayerSettingManagerList,value, value + 1);
        ListUtil.Replace<LayerUISettingsManager>(layerUISettingsManagerList,value, value + 1);
        ListUtil.Replace<GameObject>(layerUIObjList,value, value + 1);

        InitDropdownFetch();
    }

    private void DownAllList(int value)
    {
        ListUtil.Replace<LayerSettingsManager>(LayerSettingManagerList,value, value - 1);
        ListUtil.Replace<LayerUISettingsManager>(layerUISettingsManagerList,value, value - 1);
        ListUtil.Replace<GameObject>(layerUIObjList,value, value - 1);

        InitDropdownFetch();
    }


    /// <summary>
    /// レイヤーを再取得
    /// </summary>
    private void GetAllChild()
    {
        // Rebuilt from GroupParentObj's children in sibling order, so list positions match sibling
        // indices; a child without a RawImage adds a null entry.
        rawImageList.Clear();
        foreach (Transform child in GroupParentObj.transform)
        {
            var go = child.gameObject;
            rawImageList.Add(go.GetComponent<RawImage>());
        }
    }

    //DropDown設定
    public void InitDropdownFetch()
    {
        // The options mirror the master layer settings list in order, so a chosen option index is
        // a valid master index for FetchLayer.
        dropdownTMP_Fetch.options.Clear();
        foreach (var item in masterCanvasManager.layersManager.layerSettingsManagerList)
        {
            dropdownTMP_Fetch.options.Add(new TMP_Dropdown.OptionData() { text = item.gameObject.name });
        }
        dropdownTMP_Fetch.RefreshShownValue();

    }
    //Dropdownの値をキーで保存
    public void SelectLayerFromDropdown(int value)
    {
        // Stored here and used later by FetchLayerFromButton as a master list index.
        fetchDropdownValue = value;
    }

    //キーを元に再チョイス
    public void FetchLayerFromButton()
    {
        FetchLayer(fetchDropdownValue);
    }

    //レイヤーをグループから脱退させるところ
    private void ReturnToNormalLayer(int value)
    {
        //ここから

        List<int> precedingPropertyIndices = new List<int>(); 

        // Counts the property UIs before the first one belonging to this group; if this group's
        // property is third, the count is 2, and that count goes to UpdateProperty.
        int i = 0;
        foreach (var item in masterCanvasManager.propertyManager.propertyUIs)
        {
            
            //今選択されているグループのプロパティならば抜ける
            if(propertyUIGroup == item.PropertyUIGroup)
            {
                break;
            }
            precedingPropertyIndices.Add(i);
            i++;
        }

        //Propertyと「Image」にparent資源
        RawImage image =  rawImageList[value];
        // A returned layer is appended to the end of each master list rather than put back at its
        // old position.
        masterCanvasManager.rawImageList.Add(image);
        image.gameObject.transform.SetParent(masterCanvasManager.gameObject.transform, false);
        // The property child is taken at the same value as rawImageList, so the group's children
        // and lists must stay aligned.
        GameObject layerChild = groupLayerScrollContent.transform.GetChild(value).gameObject;

        //プロパティのparentを変える
        layerChild.transform.SetParent(masterPropertyContent.transform, false);
        //残されたやつ追加
        masterCanvasManager.layersManager.layerSettingsManagerList.Add(layerSettingManagerList[value]);
        layerSettingManagerList.RemoveAt(value);
        //追加
        masterCanvasManager.layerUIsManager.layerUISettingManagerList.Add(layerUISettingsManagerList[value]);
        layerUISettingsManagerList.RemoveAt(value);
        //追加
        masterCanvasManager.propertyManager.layerUIObjList.Add(layerUIObjList[value]);
        layerUIObjList.RemoveAt(value);

        //レイヤーマネージャーのLayerHierarchyなんちゃら
        masterCanvasManager.propertyManager.UpdateProperty(precedingPropertyIndices.Count);

        InitDropdownFetch();
        GetAllChild();
    }

    public void ReturnToNormalLayerFromButton()
    {
        int i = 0;
        int returned = 0;

        foreach (Transform child in content_Toggle.gameObject.transform)
        {
              if(child.gameObject.GetComponent<Toggle>().isOn == true)
              {
                  Debug.Log(child.gameObject.GetComponent<Toggle>().name);
                  // Each return removes one entry and shifts later ones down, so the index is
                  // reduced by the count already returned: with toggles 0 and 2 on, index 0 is
                  // returned first, and then the original 2 is returned as index 1.
                  ReturnToNormalLayer(i - returned);
                  returned++;
                  //順番変わるごとにもとに戻らなくちゃね
                  child.gameObject.GetComponent<Toggle>().SetIsOnWithoutCallback(false);
              }
            i++; 
        }
    }

    private void OnDestroy() 
    {
        // The count is read once, and layer 0 is returned each time, because every call shrinks
        // and rebuilds rawImageList; three layers mean three calls with 0.
        int i = rawImageList.Count;
        for (int j = 0; j < i; j++)
        {
            ReturnToNormalLayer(0);
        }
    }


}
