/*
 * Exposes the PNG layer's render texture as a source.
 */
using UnityEngine;

public class PngTexSender : MonoBehaviour, IGetSourceTexture
{
    [SerializeField]
    private RenderTexture renderTexture;
    [SerializeField]
    private PngController pngController;

    private void Start()
    {
        renderTexture = pngController.PngRenderTexture;

    }

    public RenderTexture GetSourceTex()
    {
        // Re-read on each call because SetUpImage replaces the texture.
        renderTexture = pngController.PngRenderTexture;
        return renderTexture;
    }

}
