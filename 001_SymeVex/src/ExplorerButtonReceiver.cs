/*
 * Takes the material chosen in the explorer and passes it to layer UI settings managers, both
 * top-level ones and ones nested in group layers. Each one's selection state and the material's
 * file type decide which setup method runs. A PNG can also be set as a soft mask image when the
 * mask UI is selected.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// ExplorerButton(Overlay)に機能を付与しているやつ
/// エクスプローラーのボタンが押されたら変化類委任されているgameObjectを操作します
/// エクスプローラーのボタンが押されたら変化類機能を付与
/// </summary>
public class ExplorerButtonReceiver : MonoBehaviour
{
    [SerializeField] private LayerUIsManager layerUIsManager;

    [SerializeField] private MaterialInformation matInfoFromButton;

    [Header("GroupLayer")]
    [SerializeField] private LayersManager layersManager;

    [Header("ExplorerUIsManager")]
    [SerializeField] private GameObject explorerUIsManagerParent;

    //MaterialInformationを探査してLayerUIPrefabへ
    private void SetMatInfo(LayerUISettingsManager layerUISettingsManager, MaterialInformation matInfo)
    {
        Debug.Log("setsetset");

        // Only selected layer UIs load the material: Mp4, Mov and Webm go to the Unity video
        // setup, Hap to the Hap setup, and Png to the image setup. Any other type is ignored,
        // while the mask step below runs whatever the selection.
        if(layerUISettingsManager.isSelect == true)
        {
            //Unity
            if(matInfo.FileType == FileType.Mp4)
            {
                layerUISettingsManager.SetUpUnityVideoUI(matInfo);
            }

            //Mov
            if(matInfo.FileType == FileType.Mov)
            {
                layerUISettingsManager.SetUpUnityVideoUI(matInfo);
            }
            //Webm
            if(matInfo.FileType == FileType.Webm)
            {
                layerUISettingsManager.SetUpUnityVideoUI(matInfo);
            }
            //Hap
            if(matInfo.FileType == FileType.Hap)
            {
                layerUISettingsManager.SetUpKlakHapUI(matInfo);
            }
            //PNGシーケンス、主にエンコした時
            if(matInfo.FileType == FileType.Png)
            {
               layerUISettingsManager.SetUpUnityImageUI(matInfo);
            }
        }

        //マスクモジュールのために
        SetMaskPng(layerUISettingsManager, matInfo);
    }

    void Awake()
    {
        
    }

    /// <summary>
    /// Only PNG materials are used as masks, and only when the layer's soft mask UI is itself
    /// selected.
    /// </summary>
    private void SetMaskPng(LayerUISettingsManager layerUISettingsManager, MaterialInformation matInfo)
    {
        if(matInfo.FileType == FileType.Png && layerUISettingsManager.softMaskUIManager.isSelect == true)
        {
            Debug.Log("動いとる");
            layerUISettingsManager.softMaskUIManager.SetUpSoftMaskImage(matInfo);
        }
    }

    //ここからメディアモジュール制御
    private void MediaModuleMatInfo(MaterialInformation matInfo)
    {
        foreach (var mediaModule in GameObject.FindGameObjectsWithTag("MediaModule"))
        {
            GameObject prefabUI = mediaModule.transform.parent.gameObject;
        }
    }

    //マテリアルの参照先を変える
    public void UpdateMatInfoFromButton(MaterialInformation matInfo)
    {
        // The target toggle is turned on before the material is sent out and off after it. If
        // several children are under the pointer, each one's toggle is turned on, but only the
        // last is turned off.
        SelectTargetLayer selectTargetLayer = null;

        // Only the pointed-at SelectTargetLayer is kept. It is the one whose toggle gets turned
        // off at the end.
        foreach (Transform child in explorerUIsManagerParent.transform)
        {
            if(child.gameObject.TryGetComponent<SelectTargetLayer>(out var component))
            {
                if(component.isPointerOn == true &&
                component.targetToggle != null)
                {
                    selectTargetLayer = component;
                    selectTargetLayer.targetToggle.isOn = true;
                }
            }
        }

        matInfoFromButton = matInfo;

        foreach (var item in layerUIsManager.layerUISettingManagerList)
        {
            SetMatInfo(item, matInfo);
        }

        // Only group layers are handled here; the layers inside them are reached through
        // UpdateMatInfoInGroupLayer.
        foreach (var item in layersManager.layerSettingsManagerList)
        {
            if(item.isLayerGroup == true)
            {
                LayerGroupController layerGroupController =  item.GetComponent<LayerGroupController>();
                UpdateMatInfoInGroupLayer(matInfo, layerGroupController);
            }
        }

        //click => Update は並行処理だから
        MediaModuleMatInfo(matInfo);

        if(selectTargetLayer != null && selectTargetLayer.targetToggle != null)
        {
            Debug.Log(selectTargetLayer.targetToggle+"あいう");
            selectTargetLayer.targetToggle.isOn = false;
        }
    }

    

    //GroupLayersフォルダーないのレイヤー(再帰的呼び出し用)

    private void UpdateMatInfoInGroupLayer(MaterialInformation matInfo, LayerGroupController layerGroupController)
    {
        // Selected items get the full SetMatInfo, which also covers the mask, and unselected items
        // get only the mask step.
        foreach (var item in layerGroupController.LayerGroupLayerUISettingsManagerList)
        {
                if(item.isSelect == true)
                {
                    SetMatInfo(item, matInfo);
                } else
                {
                    SetMaskPng(item, matInfo);
                }

                // Nested groups are handled by calling this method again on their own controller,
                // and the calls stop at items that are not group UIs.
                if(item.IsLayerGroupUI == true)
                {
                    LayerGroupController groupLayerController = item.LayerSettingsManager.LayerGroupController;
                    UpdateMatInfoInGroupLayer(matInfo, groupLayerController);
                }
        }
    }
}
