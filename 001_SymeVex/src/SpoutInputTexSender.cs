/*
 * Exposes the Spout input texture as a layer source.
 */
using UnityEngine;

public class SpoutInputTexSender : MonoBehaviour, IGetSourceTexture
{
    [SerializeField]
    private RenderTexture renderTexture;
    [SerializeField]
    private SpoutInputController spoutInputController;

    private void Start()
    {
        renderTexture = spoutInputController.SpoutRenderTexture;

    }

    public RenderTexture GetSourceTex()
    {
        // Fetched on each call because SetupSpoutInput creates a new texture.
        renderTexture = spoutInputController.SpoutRenderTexture;

        return renderTexture;
    }

}
