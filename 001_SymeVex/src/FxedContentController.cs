/*
 * Sets up a layer's effects path in Start. The layer's content texture is shown on the input
 * RawImage. fxCamera renders into a new texture of the layer's size, and fxedRawImage shows that
 * texture. fxedRawImage is then moved under the scene's MasterCanvas. UpdateContentTex later swaps
 * only the input texture, for example when the layer's content type changes.
 */
using UnityEngine;
using UnityEngine.UI;

public class FxedContentController : MonoBehaviour
{
    [SerializeField]
    LayerSettingsManager layerSettingsManager;

    [SerializeField]
    int x_width;

    [SerializeField]
    int y_height;   

    [SerializeField]
    ContentTexSender contentTexSender;

    [SerializeField]
    RawImage rawImage;

    [SerializeField]
    Camera fxCamera;

    [SerializeField]
    RenderTexture renderTexture;
    public RenderTexture _RenderTexture
    {
        get { return renderTexture; }
        private set { renderTexture = value; }
    }

    [SerializeField]
    RenderTexture fxRenderTexture;
    public RenderTexture _FxRenderTexture
    {
        get { return fxRenderTexture; }
        private set { fxRenderTexture = value; }
    }

    [SerializeField]
    RawImage fxedRawImage;

    [SerializeField]
    Canvas masterCanvas;

    [SerializeField]
    bool isLayerGroup;
    private void Start()
    {
        x_width = layerSettingsManager.Local_x_width;
        y_height = layerSettingsManager.Local_y_height;
        
        // Group layers get their own blank ARGB32 texture, with no depth buffer, at the layer
        // size. Other layers take the Spout texture, or the Unity video texture for every other
        // type, until UpdateContentTex replaces it.
        if (isLayerGroup)
        {
            renderTexture = new RenderTexture(x_width, y_height, 0, RenderTextureFormat.ARGB32);
            renderTexture.Create();
        }
        else
        {
            if(layerSettingsManager.layerInfo.Layer_Type == LayerInfomation.LayerType.Spout)
            {
                renderTexture = contentTexSender.GetContentTex(LayerInfomation.LayerType.Spout);
   
            }
            else
            {
                renderTexture = contentTexSender.GetContentTex(LayerInfomation.LayerType.UnityVideo);
            }

        }

        //FX入力RawImage
        RectTransform rectTransform = rawImage.GetComponent<RectTransform>();
        Vector2 size = rectTransform.sizeDelta;
        size = new Vector2(x_width, y_height);
        rectTransform.sizeDelta = size;
        rawImage.texture = renderTexture;

        //FX出力RawImage
        fxRenderTexture = new RenderTexture(x_width, y_height, 0, RenderTextureFormat.ARGB32);
        fxRenderTexture.Create();
        fxCamera.targetTexture = fxRenderTexture;

        RectTransform fxedRectTransform = fxedRawImage.GetComponent<RectTransform>();
        fxedRectTransform.sizeDelta = new Vector2(x_width, y_height);
        fxedRawImage.texture = fxRenderTexture;

        //Canvasに登録
        masterCanvas = GameObject.Find("MasterCanvas").GetComponent<Canvas>();
        fxedRawImage.transform.SetParent(masterCanvas.transform,false);

    }

    public void UpdateContentTex(LayerInfomation.LayerType layerType)
    {
        renderTexture = contentTexSender.GetContentTex(layerType);
        rawImage.texture = renderTexture;
    }

}
