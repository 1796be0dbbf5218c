/*
 * Drives the settings UI for one layer: it picks which source panel is shown, wires the matching
 * playback controller and records the source in the layer's settings. Start looks up the
 * LayerFactory by object name and renames itself after the layer. It then starts a loop that waits
 * for the fixed content RawImage to get a texture before sharing it with the preview. Each SetUp
 * method follows the same steps: return for layer groups, show one of five panels, set up one
 * controller and clear the rest, store the material info and layer type, refresh the content
 * texture, then drop selection. DestroyThisLayerUI removes the related scene objects together.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using VJUI;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;

public class LayerUISettingsManager : MonoBehaviour
{
    #region Inspectorでセットする

    /// <summary>
    /// When true, every SetUp method returns at once, so a group UI never shows or changes a
    /// source.
    /// </summary>
    [SerializeField] bool isLayerGroup;

    [SerializeField] LayerFactory layerFactory;

    #region Layer本体

    [Header("Layer本体")] [SerializeField] private GameObject layerObj;

    [SerializeField]
    private LayerSettingsManager layerSettingsManager;

    #endregion

    #region UI生成に必要な参照

    [Header("UI生成に必要な参照")] [SerializeField]
    private RawImage fxedRawImage;

    [SerializeField] RawImage previewRawIamge;

    [SerializeField] Toggle previewToggle;

    #endregion


    #region Layerが選択されているか

    /// <summary>
    /// Written directly by SelectThisLayer and set back to false at the end of each SetUp method.
    /// </summary>
    [Header("Layerが選択されているか")] [SerializeField]
    public bool isSelect;

    #endregion

    #region 位置制御など

    [Header("位置制御など")] [SerializeField]
    private FxedContentController fxedContentController;

    #endregion

    #region 表示・非表示のObj

    [Header("表示・非表示のObj")] [SerializeField] private GameObject unityVideoObj;

    [SerializeField] private GameObject klakHapObj;

    [SerializeField] private GameObject unityImageObj;

    [SerializeField] private GameObject spoutInputObj;

    [SerializeField] private GameObject customContentObj;

    #endregion

    #region Layerのオブジェクト

    [Header("Layerのオブジェクト")] [SerializeField]
    private UnityVideoController unityVideoController;

    [SerializeField] private KlakHapController klakHapController;

    [SerializeField] private PngController pngController;

    [SerializeField] private SpoutInputController spoutInputController;

    #endregion

    #region Propertyのオブジェクト

    [Header("Propertyのオブジェクト")] [SerializeField]
    private PropertyManager propertyManager;

    #endregion

    [Header("MasterPropertyに追加オブジェクト")] [SerializeField]
    private TMPro.TMP_Text textTMP;


    #region SoftMaskのオブジェクト

    [Header("SoftMaskのオブジェクト")] [SerializeField]
    public SoftMaskUIManager softMaskUIManager;

    #endregion

    #region destroyするために参照する

    [Header("destroyするために参照する")] [SerializeField]
    private GameObject layerUIPosControllerObj;

    [SerializeField] private RawImage rawImage;
    [SerializeField] private Camera _camera;
    [SerializeField] private GameObject layerToggleContentObj;

    #endregion

    #endregion

    #region プロパティ

    public bool IsLayerGroupUI => isLayerGroup;

    public LayerSettingsManager LayerSettingsManager => layerSettingsManager;

    #endregion

    void Start()
    {
        #region LayerFactoryを探す

        // Replaces any Inspector value; if no active object named LayerFactory exists, Find
        // returns null and GetComponent on it throws.
        layerFactory = GameObject.Find("LayerFactory").GetComponent<LayerFactory>();

        #endregion

        #region 作ったGameObjectにマテリアル名をつける　＆　マテリアル名をセット

        // Example: a layer object named Layer1 makes this object Layer1UI, and the label shows
        // Layer1.
        gameObject.name = layerObj.name + "UI";
        textTMP.text = layerObj.name;

        #endregion

        GetRenderTextureForPreview().Forget();
    }

    async UniTaskVoid GetRenderTextureForPreview()
    {
        // Checks once per frame; nothing in this class assigns the texture, so the loop ends only
        // once another component does.
        while (fxedRawImage.texture == null)
        {
            await UniTask.Yield();
        }

        // The preview gets the same texture object, not a copy, so it shows the same frames as the
        // fixed content.
        previewRawIamge.texture = fxedRawImage.texture;
        fxedRawImage.gameObject.name = layerObj.name + "RawImage";
    }

    public void SelectThisLayer(bool b)
    {
        isSelect = b;
    }

    /// <summary>
    /// Only the UnityVideo panel and controller are brought up; the other sources are hidden and
    /// cleared so a single source feeds the layer.
    /// </summary>
    public void SetUpUnityVideoUI(MaterialInformation matInfo)
    {
        if (isLayerGroup)
        {
            return;
        }

        unityVideoObj.SetActive(true);
        klakHapObj.SetActive(false);
        unityImageObj.SetActive(false);
        spoutInputObj.SetActive(false);
        customContentObj.SetActive(false);

        // Exactly one controller is set up and the other three are cleared, matching the one panel
        // made active above.
        unityVideoController.SetupVideoPlayer();
        klakHapController.SetClearVideoPlayer();
        pngController.SetClearImage();
        spoutInputController.SetClearSpoutInput();

        #region マテリアルの情報をパブリック変数に保存

        layerSettingsManager.LayerInfo.MatInfo = matInfo; // マテリアル情報を保存
        layerSettingsManager.LayerInfo.Layer_Type = LayerInfomation.LayerType.UnityVideo; // マテリアルのファイルの種類に応じてマテリアルタイプをセット

        #endregion

        #region 操作用コントローラーにマテリアルの情報をセットする

        // The file path reaches the controller only after SetupVideoPlayer has run on it.
        unityVideoController.SetVideoURL(matInfo.FilePath);

        #endregion


        #region 操作用コントローラーのレンダーテクスチャを更新する

        // Passes the same type just stored in LayerInfo, so the content controller and the saved
        // layer info agree.
        fxedContentController.UpdateContentTex(LayerInfomation.LayerType.UnityVideo);

        #endregion

        #region カラー・マテリアル情報をセットする際に選択状態にしてしまっている。それによってレンダーテクスチャを更新しようとしてうまくいかず、白い画面になるので回避する処理を書く

        // Runs last, after the texture update, and turns the toggle off through
        // SetIsOnWithoutCallback rather than through isOn.
        isSelect = false;
        previewToggle.SetIsOnWithoutCallback(false);

        #endregion
    }

    /// <summary>
    /// Same sequence as SetUpUnityVideoUI, using the Hap panel, KlakHapController and
    /// LayerType.Hap.
    /// </summary>
    public void SetUpKlakHapUI(MaterialInformation matInfo)
    {
        if (isLayerGroup)
        {
            return;
        }

        unityVideoObj.SetActive(false);
        klakHapObj.SetActive(true);
        unityImageObj.SetActive(false);
        spoutInputObj.SetActive(false);
        customContentObj.SetActive(false);

        klakHapController.SetupVideoPlayer();
        unityVideoController.SetClearVideoPlayer();
        pngController.SetClearImage();
        spoutInputController.SetClearSpoutInput();

        #region マテリアルの情報をパブリック変数に保存

        layerSettingsManager.LayerInfo.MatInfo = matInfo; // マテリアル情報を保存
        layerSettingsManager.LayerInfo.Layer_Type = LayerInfomation.LayerType.Hap; // マテリアルのファイルの種類に応じてマテリアルタイプをセット

        #endregion

        #region 操作用コントローラーにマテリアルの情報をセットする

        klakHapController.SetVideoURL(matInfo.FilePath);

        #endregion


        #region 操作用コントローラーのレンダーテクスチャを更新する

        fxedContentController.UpdateContentTex(LayerInfomation.LayerType.Hap);

        #endregion

        #region カラー・マテリアル情報をセットする際に選択状態にしてしまっている。それによってレンダーテクスチャを更新しようとしてうまくいかず、白い画面になるので回避する処理を書く

        isSelect = false;
        previewToggle.SetIsOnWithoutCallback(false);

        #endregion
    }

    /// <summary>
    /// Same sequence for still images: PngController is set up and receives the path through
    /// SetPngURL, and the type is UnityImage.
    /// </summary>
    public void SetUpUnityImageUI(MaterialInformation matInfo)
    {
        if (isLayerGroup)
        {
            return;
        }

        unityVideoObj.SetActive(false);
        klakHapObj.SetActive(false);
        unityImageObj.SetActive(true);
        spoutInputObj.SetActive(false);
        customContentObj.SetActive(false);

        klakHapController.SetClearVideoPlayer();
        unityVideoController.SetClearVideoPlayer();
        pngController.SetUpImage();
        spoutInputController.SetClearSpoutInput();

        #region マテリアルの情報をパブリック変数に保存

        layerSettingsManager.LayerInfo.MatInfo = matInfo; // マテリアル情報を保存
        layerSettingsManager.LayerInfo.Layer_Type = LayerInfomation.LayerType.UnityImage; // マテリアルのファイルの種類に応じてマテリアルタイプをセット

        #endregion

        #region 操作用コントローラーにマテリアルの情報をセットする

        pngController.SetPngURL(matInfo.FilePath);

        #endregion


        #region 操作用コントローラーのレンダーテクスチャを更新する

        fxedContentController.UpdateContentTex(LayerInfomation.LayerType.UnityImage);

        #endregion

        #region カラー・マテリアル情報をセットする際に選択状態にしてしまっている。それによってレンダーテクスチャを更新しようとしてうまくいかず、白い画面になるので回避する処理を書く

        isSelect = false;
        previewToggle.SetIsOnWithoutCallback(false);

        #endregion
    }

    /// <summary>
    /// Spout input takes no file path: matInfo is only stored, and SpoutInputController is set up
    /// without a URL.
    /// </summary>
    public void SetUpSpoutInputUI(MaterialInformation matInfo)
    {
        if (isLayerGroup)
        {
            return;
        }

        unityVideoObj.SetActive(false);
        klakHapObj.SetActive(false);
        unityImageObj.SetActive(false);
        spoutInputObj.SetActive(true);
        customContentObj.SetActive(false);

        klakHapController.SetClearVideoPlayer();
        unityVideoController.SetClearVideoPlayer();
        pngController.SetClearImage();
        spoutInputController.SetupSpoutInput();

        #region マテリアルの情報をパブリック変数に保存

        layerSettingsManager.LayerInfo.MatInfo = matInfo; // マテリアル情報を保存
        layerSettingsManager.LayerInfo.Layer_Type = LayerInfomation.LayerType.Spout; // マテリアルのファイルの種類に応じてマテリアルタイプをセット

        #endregion


        #region 操作用コントローラーのレンダーテクスチャを更新する

        fxedContentController.UpdateContentTex(LayerInfomation.LayerType.Spout);

        #endregion

        #region カラー・マテリアル情報をセットする際に選択状態にしてしまっている。それによってレンダーテクスチャを更新しようとしてうまくいかず、白い画面になるので回避する処理を書く

        isSelect = false;
        previewToggle.SetIsOnWithoutCallback(false);

        #endregion
    }

    /// <summary>
    /// Custom content shows its own panel but calls SetUpImage on PngController, and, as with
    /// Spout, passes no file path to any controller.
    /// </summary>
    public void SetUpCustomContentUI(MaterialInformation matInfo)
    {
        if(isLayerGroup)
        {
            return;
        }
        
        unityVideoObj.SetActive(false);
        klakHapObj.SetActive(false);
        unityImageObj.SetActive(false);
        spoutInputObj.SetActive(false);
        customContentObj.SetActive(true);

        klakHapController.SetClearVideoPlayer();
        unityVideoController.SetClearVideoPlayer();
        pngController.SetUpImage();
        spoutInputController.SetClearSpoutInput();

        #region マテリアルの情報をパブリック変数に保存

        layerSettingsManager.LayerInfo.MatInfo = matInfo; // マテリアル情報を保存
        layerSettingsManager.LayerInfo.Layer_Type = LayerInfomation.LayerType.Custom; // マテリアルのファイルの種類に応じてマテリアルタイプをセット

        #endregion


        #region 操作用コントローラーのレンダーテクスチャを更新する

        fxedContentController.UpdateContentTex(LayerInfomation.LayerType.Custom);

        #endregion

        #region カラー・マテリアル情報をセットする際に選択状態にしてしまっている。それによってレンダーテクスチャを更新しようとしてうまくいかず、白い画面になるので回避する処理を書く

        isSelect = false;
        previewToggle.SetIsOnWithoutCallback(false);

        #endregion
    }

    /// <summary>
    /// このインスタンスについて全てのUIを破壊する
    /// </summary>
    public void DestroyThisLayerUI()
    {
        // Unity carries out Destroy at the end of the current frame, so this order does not change
        // what is removed; the camera, RawImage, position controller and toggle content go
        // together with this UI object.
        Destroy(_camera.gameObject);

        Destroy(rawImage.gameObject);

        Destroy(layerUIPosControllerObj.gameObject);
        Destroy(layerToggleContentObj);
        Destroy(gameObject);
    }
}
