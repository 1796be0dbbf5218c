/*
 * Exposes the Unity video texture as a layer source.
 */
using UnityEngine;

public class UnityVideoTexSender : MonoBehaviour, IGetSourceTexture
{
    [SerializeField]
    private RenderTexture renderTexture;
    [SerializeField]
    private UnityVideoController unityVideoController;

    private void Start()
    {
        renderTexture = unityVideoController.VideoRenderTexture;

    }

    public RenderTexture GetSourceTex()
    {
        // Read on each call because SetupVideoPlayer replaces the texture.
        renderTexture = unityVideoController.VideoRenderTexture;

        return renderTexture;
    }

}
