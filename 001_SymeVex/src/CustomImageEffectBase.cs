/*
 * Base class for camera post effects. Awake builds a material from the shader the subclass names,
 * and each frame the subclass fills that material before the camera image is blitted through it.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
public abstract class CustomImageEffectBase : MonoBehaviour
{
    public abstract string ShaderName { get; }

    Material m_Material;

    protected abstract void UpdateMaterial();

    protected Material Material => m_Material;

    /// <summary>
    /// Subclasses that override Awake must call this one, or Material stays unset when
    /// OnRenderImage runs.
    /// </summary>
    protected virtual void Awake()
    {
        var shader = Shader.Find(ShaderName);
        m_Material = new Material(shader);
    }

    /// <summary>
    /// エフェクトがかかる描画
    /// </summary>
    protected virtual void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        UpdateMaterial();
        Graphics.Blit(source, destination, m_Material);
    }
}
