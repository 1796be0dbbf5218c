/*
 * Each rendered frame, a serialized render texture is drawn through one material into an
 * intermediate texture, and that texture is then drawn through a second material onto the screen.
 * The camera's own incoming image is not read.
 */
using UnityEngine;

public class CanvasTest : MonoBehaviour
{
    [SerializeField] RenderTexture renderTexture;
    [SerializeField] Material mat;
    [SerializeField] Material adjustMat;
    [SerializeField] Vector2 scale;
    [SerializeField] Vector2 offset;
    [SerializeField] RenderTexture midRenderTex;
    // Start is called before the first frame update
    void Start()
    {
        scale = Vector2.one;
        // The intermediate texture is built once in Start at 1920x1080 with no depth buffer, and
        // OnRenderImage overwrites it every frame.
        midRenderTex = new RenderTexture(1920, 1080, 0, RenderTextureFormat.ARGB32);
        midRenderTex.Create();
    }

    private void OnRenderImage(RenderTexture src, RenderTexture dest)
    {
        Graphics.Blit(renderTexture, midRenderTex,mat);
        Graphics.Blit(midRenderTex, dest,adjustMat);
    }
}
