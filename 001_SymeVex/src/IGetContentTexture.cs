/*
 * Contract that returns a RenderTexture for a given layer type.
 */
using UnityEngine;

public interface IGetContentTexture
{
    RenderTexture GetContentTex(LayerInfomation.LayerType thisLayerType);
}
