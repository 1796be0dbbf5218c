/*
 * Builds a layer from a LayerInfomation record and registers it with the layer, UI, property,
 * hierarchy and master canvas managers. CreateLayer instantiates the layer or group prefab under
 * layerManagerObj and stores it in cloneObj. The helper methods then work on that clone through
 * the shared fields cloneObj, cloneLayerSettingsManager, cloneLayerUISettingsManager and
 * layerUIObj. Because of this, SetupLayersManager must run before SetBlendMode and
 * SetAdjustLayerCanvas. SetupLayerUI must run before the property, hierarchy, material and mask
 * steps. The master canvas is refreshed one frame later.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VJUI
{
public class LayerFactory : MonoBehaviour
{
    #region LayerInfo
    /// <summary>
    /// Counters for generated names, starting at 0; id is shared by ordinary and Spout layers, and
    /// group_id is used by groups.
    /// </summary>
    [Header("LayerInfo")]
    int id;
    int group_id;

    #endregion
    #region Layer
    [Header("Layer")]
    [SerializeField]
    GameObject layerManagerObj;

    [SerializeField]
    GameObject layerPrefab;

    #endregion
    #region LayerGroup
    [Header("LayerGroup")]
    [SerializeField]
    GameObject layerGroupPrefab;

    #endregion

    #region LayersManager
    [Header("LayersManager")]
    [SerializeField]
    LayersManager layersManager;
    #endregion

    #region LayerUI
    [Header("LayerUI")]
    [SerializeField]
    GameObject layerUIsManagerObj;

    [SerializeField]
    LayerUIsManager layerUIsManager;

    [SerializeField]
    GameObject layerUIObj;

    #endregion

    #region Property
    [Header("Property")]
    [SerializeField]
    PropertyManager propertyManager;

    #endregion

    #region LayerHierarchy
    [Header("LayerHierarchy")]
    [SerializeField]
    LayerHierarchyManager layerHierarchyManager;

    #endregion

    #region MasterProperty
    [Header("MasterProperty")]
    [SerializeField]
    GameObject masterPropertyContent;

    #endregion

    #region MasterCanvas
    [Header("MasterCanvas")]
    [SerializeField]
    MasterCanvasManager masterCanvasManager;

    #endregion
    /// <summary>
    /// Refer to the layer most recently created; each CreateLayer call overwrites them, so the
    /// helpers apply to that call's clone only.
    /// </summary>
    GameObject cloneObj;

    LayerSettingsManager cloneLayerSettingsManager;

    LayerUISettingsManager cloneLayerUISettingsManager;

    /// <summary>
    /// Only the UnityVideo, Hap, UnityImage, Custom, Group and Spout types create a layer; for any
    /// other type nothing is instantiated, but the master canvas refresh at the end still runs.
    /// </summary>
    public void CreateLayer(LayerInfomation layerInfo)
    {
        if (layerInfo.Layer_Type == LayerInfomation.LayerType.UnityVideo ||
            layerInfo.Layer_Type == LayerInfomation.LayerType.Hap ||
            layerInfo.Layer_Type == LayerInfomation.LayerType.UnityImage ||
            layerInfo.Layer_Type == LayerInfomation.LayerType.Custom)
        {
            // An empty name gets a generated one: with fresh counters, an unnamed video layer
            // becomes "Layer1" and a following unnamed Spout layer "SpoutLayer2", since both
            // branches advance id.
            if (layerInfo.Layer_Name == "")
            {
                id += 1;
                layerInfo.Layer_Name = "Layer" + id.ToString();
          
            }

            cloneObj = Instantiate(layerPrefab, new Vector3(0, 0, 0), Quaternion.identity, layerManagerObj.transform);

            // info is taken after the name is filled in, so it carries the generated name.
            LayerInfomation info = layerInfo;

            //層情報送る
            cloneObj.GetComponent<LayerSettingsManager>().LayerInfo = info;
        
            //各マネージャーへ登録
            SetupLayersManager();
            this.SetupLayerUI(info.WindowTransform, info.WindowScale);
            this.SetupProperty(info);
            this.SetUIInspector_MIDIMapping(info);

            //レイヤーにマテリアルを送る
            this.SetLayerMat(info.MatInfo);

            //層にブレンドを送る
            this.SetBlendMode(info.blendModeIndex);

            //層マスクにマテリアルを送る
            if (layerInfo.MaskMatInfo != null&&
                layerInfo.MaskMatInfo.FilePath != "")
            {
                // Reached only when a mask record exists and has a non-empty path; SetMaskMat also
                // requires the file to exist.
                this.SetMaskMat(info.MaskMatInfo);
            }

            //レイヤーにadjustレイヤーを設定
            this.SetAdjustLayerCanvas(info);

            //レイヤー階層の設定
            this.SetupLayerHierarchy(layerInfo);

        }
        else if (layerInfo.Layer_Type == LayerInfomation.LayerType.Group)
        {
            // Groups use their own prefab and counter, so the first unnamed group is "GroupLayer1"
            // however many layers exist.
            if(layerInfo.Layer_Name == "")
            {
                group_id += 1;
                layerInfo.Layer_Name = "GroupLayer" + group_id.ToString();
            }
 
            cloneObj = Instantiate(layerGroupPrefab, new Vector3(0, 0, 0), Quaternion.identity, layerManagerObj.transform);

            LayerInfomation info = layerInfo;

            //層情報送る
            cloneObj.GetComponent<LayerSettingsManager>().LayerInfo = info;
     
            //各マネージャーのリストに登録
            SetupLayersManager();
            SetupLayerUI(info.WindowTransform, info.WindowScale);
            SetupProperty(info);
            SetUIInspector_MIDIMapping(info);

            //レイヤーにマテリアルを送る
            SetLayerMat(info.MatInfo);

            //層にブレンドを送る
            this.SetBlendMode(info.blendModeIndex);

            //層マスクにマテリアルを送る
            if (layerInfo.MaskMatInfo != null && 
                layerInfo.MaskMatInfo.FilePath != "")
            {
                this.SetMaskMat(info.MaskMatInfo);
            }

            //レイヤーにadjustレイヤーを設定
            SetAdjustLayerCanvas(info);

            //レイヤー階層の設定
            this.SetupLayerHierarchy(info);
        }
        else if(layerInfo.Layer_Type == LayerInfomation.LayerType.Spout)
        {


            if (layerInfo.Layer_Name == "")
            {
                id += 1;
                layerInfo.Layer_Name = "SpoutLayer" + id.ToString();

            }

            cloneObj = Instantiate(layerPrefab, new Vector3(0, 0, 0), Quaternion.identity, layerManagerObj.transform);

            LayerInfomation info = layerInfo;

            //層情報送る
            cloneObj.GetComponent<LayerSettingsManager>().LayerInfo = info;

            //各マネージャーへ登録
            SetupLayersManager();
            this.SetupLayerUI(info.WindowTransform, info.WindowScale);
            this.SetupProperty(info);
            this.SetUIInspector_MIDIMapping(info);

            //レイヤーにマテリアルを送る
            this.SetLayerMat(info.MatInfo);

            //層にブレンドを送る
            this.SetBlendMode(info.blendModeIndex);

            //層マスクにマテリアルを送る
            if (layerInfo.MaskMatInfo != null &&
                layerInfo.MaskMatInfo.FilePath != "")
            {
                this.SetMaskMat(info.MaskMatInfo);
            }

            //レイヤーにadjustレイヤーを設定
            this.SetAdjustLayerCanvas(info);

            //レイヤー階層の設定
            this.SetupLayerHierarchy(layerInfo);
            // The Spout input UI is set up last with a new MaterialInformation that only sets the
            // Spout file type, since SetLayerMat has no Spout case.
            MaterialInformation matInfo = new MaterialInformation();
            matInfo.FileType = FileType.Spout;
            //SpoutInput登録
            cloneObj.GetComponent<LayerSettingsManager>().LayerUISettingsManager.SetUpSpoutInputUI(matInfo);
        }

        StartCoroutine(UpdateMasterCanvas());
        

    }

    /// <summary>
    /// Resumes after the next frame's Update. By then the new clone's Start methods have run, such
    /// as FxedContentController moving its output image under MasterCanvas, so GetAllChild sees the
    /// finished layer.
    /// </summary>
    IEnumerator UpdateMasterCanvas()
    {
        yield return null;
        masterCanvasManager.GetAllChild();
    }

    /// <summary>
    /// Sets cloneLayerSettingsManager, which SetBlendMode and SetAdjustLayerCanvas read, and adds
    /// it to the layers list.
    /// </summary>
    void SetupLayersManager()
    {
        cloneLayerSettingsManager = cloneObj.GetComponent<LayerSettingsManager>();
        layersManager.layerSettingsManagerList.Add(cloneLayerSettingsManager);
    }

    /// <summary>
    /// The dropdown is read before the first await, so a later CreateLayer that replaces
    /// cloneLayerSettingsManager does not change which dropdown this call sets. The method yields
    /// frame by frame until the dropdown has at least index options, yields once more, then sets
    /// the value. Index 0 skips the wait loop.
    /// </summary>
    async void SetBlendMode(int index)
    {
        var dropdownTMP = cloneLayerSettingsManager.BlendModeDropdownTMP;

        while(dropdownTMP.options.Count < index)
        {
            await UniTask.Yield();
        }

        await UniTask.Yield();
        dropdownTMP.value = index;

    }
    void SetupLayerUI(Vector3 layerTransform,Vector3 layerScale)
    {
        // A zero in any axis resets the whole scale, so an unset (0,0,0) and a partial (2,0,1)
        // both become (1,1,1).
        if(layerScale.x == 0 || layerScale.y == 0 || layerScale.z == 0)
        {
            layerScale = new Vector3(1, 1, 1);

        }
        // The Window child is moved out of the clone here, so this runs once per clone; later
        // helpers reach it through layerUIObj.
        layerUIObj = cloneObj.transform.Find("Window").gameObject;
        layerUIObj.transform.SetParent(layerUIsManagerObj.transform,false);

        layerUIObj.transform.localPosition = new Vector3(layerTransform.x, layerTransform.y, layerTransform.z);
        layerUIObj.transform.localScale = new Vector3(layerScale.x, layerScale.y, layerScale.z);

        var layerUISettingsManager = layerUIObj.transform.Find("LayerUI").gameObject;
        layerUIsManager.layerUISettingManagerList.Add(layerUISettingsManager.GetComponent<LayerUISettingsManager>());
        cloneLayerUISettingsManager = layerUISettingsManager.GetComponent<LayerUISettingsManager>();
    }


    void SetupProperty(LayerInfomation layerInfo)
    {
        var layerUISettingManager = layerUIObj.transform.Find("LayerUI").gameObject;
        propertyManager.layerUIObjList.Add(layerUISettingManager);
        PropertyUI propertyUI = new PropertyUI();
        propertyUI.PropertyUIGroup = layerUISettingManager.transform.Find("PropertyUIGroup").gameObject;
        // Gives names such as "Layer1Property"; InitProperty runs again after each addition, with
        // the new entry already in propertyUIs.
        propertyUI.LayerName = layerInfo.Layer_Name + "Property";
        
        propertyManager.propertyUIs.Add(propertyUI);
        propertyManager.InitProperty();

        //マスタープロパティに追加
        AddLayerTOggleContentToMasterProperty(layerUISettingManager);
    }

    /// <summary>
    /// Groups register their HierarchyUIGroup and other layers their DummyHierarchyUIGroup, so
    /// every layer adds one entry to both hierarchy lists, in creation order, before
    /// InitLayerHierarchy runs again.
    /// </summary>
    void SetupLayerHierarchy(LayerInfomation layerInfo)
    {
        if(layerInfo.Layer_Type == LayerInfomation.LayerType.Group)
        {
            var layerUISettingManager = layerUIObj.transform.Find("LayerUI").gameObject;
            layerHierarchyManager.hierarchyUIObjList.Add(layerUISettingManager.transform.Find("HierarchyUIGroup").gameObject);
            LayerHierarchyUI layerHierarchyUI = new LayerHierarchyUI();
            layerHierarchyUI.LayerHierarchyUIGroup = layerUISettingManager.transform.Find("HierarchyUIGroup").gameObject;
            layerHierarchyUI.HierarchyName = layerInfo.Layer_Name;
            layerHierarchyManager.hierarchyUIs.Add(layerHierarchyUI);
            layerHierarchyManager.InitLayerHierarchy();
        }
        else
        {
            var layerUISettingManager = layerUIObj.transform.Find("LayerUI").gameObject;
            layerHierarchyManager.hierarchyUIObjList.Add(layerUISettingManager.transform.Find("DummyHierarchyUIGroup").gameObject);
            LayerHierarchyUI layerHierarchyUI = new LayerHierarchyUI();
            layerHierarchyUI.LayerHierarchyUIGroup = layerUISettingManager.transform.Find("DummyHierarchyUIGroup").gameObject;
            layerHierarchyUI.HierarchyName = layerInfo.Layer_Name;
            layerHierarchyManager.hierarchyUIs.Add(layerHierarchyUI);

            layerHierarchyManager.InitLayerHierarchy();
        }
    }




    /// <summary>
    /// Copies saved MIDI note and knob mappings by index onto the new layer's UIInspector. A null
    /// or empty saved list is skipped through the ?. check, and each inspector list must be at
    /// least as long as the matching saved list.
    /// </summary>
    void SetUIInspector_MIDIMapping(LayerInfomation layerInfo)
    {
        var uiInspector = cloneObj.GetComponent<LayerSettingsManager>().UIInspector;
        if (layerInfo.ToggleUIInfoList?.Count > 0)
        {
            for (int i = 0; i < layerInfo.ToggleUIInfoList.Count; i++)
            {
                int count = i;
                uiInspector.toggleUIInfoList[count].midiNoteInfoList = layerInfo.ToggleUIInfoList[count].midiNoteInfoList;
                uiInspector.toggleUIInfoList[count].midiKnobInfoList = layerInfo.ToggleUIInfoList[count].midiKnobInfoList;
            }
        }

        if (layerInfo.SliderUIInfoList?.Count > 0)
        {
            for (int i = 0; i < layerInfo.SliderUIInfoList.Count; i++)
            {
                int count = i;
                uiInspector.sliderUIInfoList[count].midiNoteInfoList = layerInfo.SliderUIInfoList[count].midiNoteInfoList;
                uiInspector.sliderUIInfoList[count].midiKnobInfoList = layerInfo.SliderUIInfoList[count].midiKnobInfoList;
            }
        }

        if (layerInfo.ButtonUIInfoList?.Count > 0)
        {
            for (int i = 0; i < layerInfo.ButtonUIInfoList.Count; i++)
            {
                int count = i;
                uiInspector.buttonUIInfoList[count].midiNoteInfoList = layerInfo.ButtonUIInfoList[count].midiNoteInfoList;
                uiInspector.buttonUIInfoList[count].midiKnobInfoList = layerInfo.ButtonUIInfoList[count].midiKnobInfoList;
            }
        }

        if (layerInfo.DropdownTMPUIInfoList?.Count > 0)
        {
            for (int i = 0; i < layerInfo.DropdownTMPUIInfoList.Count; i++)
            {
                int count = i;
                uiInspector.dropdownTMPUIInfoList[count].midiNoteInfoList = layerInfo.DropdownTMPUIInfoList[count].midiNoteInfoList;
                uiInspector.dropdownTMPUIInfoList[count].midiKnobInfoList = layerInfo.DropdownTMPUIInfoList[count].midiKnobInfoList;
            }
        }

    }


    /// <summary>
    /// Chooses the content UI by file type. Mp4, Mov and Webm share the Unity video setup, Hap uses
    /// the KlakHap setup and Png the image setup. A null record or any other file type, Spout
    /// included, sets up nothing.
    /// </summary>
    void SetLayerMat(MaterialInformation matInfo)
    {
        if(matInfo == null)
        {
            return;
        }

        if (matInfo.FileType == FileType.Mp4)
        {
            cloneLayerUISettingsManager.SetUpUnityVideoUI(matInfo);
        }
        else if(matInfo.FileType == FileType.Mov)
        {

            cloneLayerUISettingsManager.SetUpUnityVideoUI(matInfo);

        }
        else if (matInfo.FileType == FileType.Webm)
        {
            cloneLayerUISettingsManager.SetUpUnityVideoUI(matInfo);

        }
        else if(matInfo.FileType == FileType.Hap)
        {
            Debug.Log("hap");
            cloneLayerUISettingsManager.SetUpKlakHapUI(matInfo);
        }
        else if(matInfo.FileType == FileType.Png)
        {
            Debug.Log("ong");
            cloneLayerUISettingsManager.SetUpUnityImageUI(matInfo);
        }
    }

    /// <summary>
    /// If the path does not exist on disk, the mask is skipped without error; otherwise the image
    /// goes into the soft mask and the mask is switched on.
    /// </summary>
    void SetMaskMat(MaterialInformation matInfo)
    {
        if (!File.Exists(matInfo.FilePath))
        {
            return;
        }


        cloneLayerUISettingsManager.softMaskUIManager.SetUpSoftMaskImage(matInfo);
        cloneLayerUISettingsManager.softMaskUIManager.SoftMaskController.ToggleSoftMask(true);
    }

    /// <summary>
    /// Each assignment goes through AdjustLayerCanvas's reactive properties, so once that component
    /// subscribes in its Start the layer images move and the input fields follow.
    /// </summary>
    void SetAdjustLayerCanvas(LayerInfomation layerInfo)
    {
        var adjustLayerCanvas = cloneLayerSettingsManager.AdjustLayerCanvas;
        adjustLayerCanvas.xPos.Value = layerInfo.xPos;
        adjustLayerCanvas.yPos.Value = layerInfo.yPos;
        adjustLayerCanvas.xRot.Value = layerInfo.xRot;
        adjustLayerCanvas.yRot.Value = layerInfo.yRot;
        adjustLayerCanvas.zRot.Value = layerInfo.zRot;

        // A zero is written into layerInfo as 1 before use, one axis at a time, so a saved (0, 2)
        // becomes (1, 2), unlike SetupLayerUI, which resets all axes.
        if (layerInfo.xScale == 0)
        {
            layerInfo.xScale = 1;
        }

        if (layerInfo.yScale == 0)
        {
            layerInfo.yScale = 1;
        }

        adjustLayerCanvas.xScale.Value = layerInfo.xScale;
        adjustLayerCanvas.yScale.Value = layerInfo.yScale;
        adjustLayerCanvas.left.Value = layerInfo.left;
        adjustLayerCanvas.right.Value = layerInfo.right;
        adjustLayerCanvas.top.Value = layerInfo.top;
        adjustLayerCanvas.bottom.Value = layerInfo.bottom;
        adjustLayerCanvas.x_Softness.Value = layerInfo.x_Softness;
        adjustLayerCanvas.y_Softness.Value = layerInfo.y_Softness;


    }

    /// <summary>
    /// Moves the layer's LayerToggleContent out of its UI into the master property panel and
    /// activates it, keeping its local layout.
    /// </summary>
    void AddLayerTOggleContentToMasterProperty(GameObject obj)
    {
        var masterContent = obj.transform.Find("LayerToggleContent").gameObject;
        masterContent.transform.SetParent(masterPropertyContent.transform,false);
        masterContent.SetActive(true);
    }

}
}
