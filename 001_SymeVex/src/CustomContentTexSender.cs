/*
 * Holds a render texture supplied through SetRenderTexture and returns it as the source texture.
 */
using UnityEngine;

public class CustomContentTexSender : MonoBehaviour, IGetSourceTexture
{
    [SerializeField]
    RenderTexture renderTexture;
    public RenderTexture GetSourceTex()
    {
        return renderTexture;
    }

    public void SetRenderTexture(RenderTexture renderTex)
    {
        renderTexture = renderTex;
    }
}
