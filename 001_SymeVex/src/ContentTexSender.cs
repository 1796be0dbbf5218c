/*
 * Picks which source sender supplies a layer's render texture, based on the layer type passed to
 * GetContentTex, and keeps the result in renderTexture.
 */
using UnityEngine;

public class ContentTexSender : MonoBehaviour, IGetContentTexture
{
    [SerializeField]
    RenderTexture renderTexture;

    [SerializeField]
    UnityVideoTexSender unityVideoTexSender;

    [SerializeField]
    PngTexSender pngTexSender;

    [SerializeField]
    KlakHapTexSender klakHapTexSender;

    [SerializeField]
    SpoutInputTexSender spoutInputTexSender;

    [SerializeField]
    CustomContentTexSender customContentTexSender;

    [SerializeField]
    LayerSettingsManager layerSettingsManager;

    [SerializeField]
    LayerInfomation.LayerType layerType;

    /// <summary>
    /// Copies the type from the layer settings into the field; GetContentTex uses its argument, not
    /// this field.
    /// </summary>
    private void Start()
    {
        layerType = layerSettingsManager.layerInfo.Layer_Type;
    }

    /// <summary>
    /// A type with no branch, such as Group, leaves renderTexture unchanged, so the caller gets the
    /// texture last returned or the one set in the inspector.
    /// </summary>
    public RenderTexture GetContentTex(LayerInfomation.LayerType thisLayerType)
    {
        if (thisLayerType == LayerInfomation.LayerType.UnityVideo)
        {
            renderTexture = unityVideoTexSender.GetSourceTex();
        }
        else if (LayerInfomation.LayerType.UnityImage == thisLayerType)
        {
            renderTexture = pngTexSender.GetSourceTex();
        }
        else if (LayerInfomation.LayerType.Hap == thisLayerType)
        {
            renderTexture = klakHapTexSender.GetSourceTex();
        }
        else if(LayerInfomation.LayerType.Spout == thisLayerType)
        {
            renderTexture = spoutInputTexSender.GetSourceTex();
        }
        else if(LayerInfomation.LayerType.Custom == thisLayerType)
        {
            renderTexture = customContentTexSender.GetSourceTex();
        }

        return renderTexture;
    }
}
