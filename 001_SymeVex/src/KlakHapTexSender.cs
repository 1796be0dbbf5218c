/*
 * Exposes the KlakHap video texture as a layer source.
 */
using UnityEngine;

public class KlakHapTexSender : MonoBehaviour, IGetSourceTexture
{
    [SerializeField]
    private RenderTexture renderTexture;
    [SerializeField]
    private KlakHapController klakHapController;

    private void Start()
    {
        renderTexture = klakHapController.VideoRenderTexture;

    }

    public RenderTexture GetSourceTex()
    {
        // The texture is read fresh on each call because the controller builds a new one whenever
        // SetupVideoPlayer runs.
        renderTexture = klakHapController.VideoRenderTexture;
        return renderTexture;
    }

}
