/*
 * Copies the Inspector settings below into the glitch shader's properties each frame, just before
 * the base class blits the camera image through the material. ExecuteInEditMode makes this run in
 * the editor as well.
 */
using System;
using UnityEngine;

[ExecuteInEditMode]
public class GlitchEffect : CustomImageEffectBase
{
    public override string ShaderName => "GlitchShader/GlitchEffect";

    protected override void UpdateMaterial()
    {
        // Materials have no bool setter, so each toggle is sent as a float: 1 for on, 0 for off.
        // The two branches of each pair cover both cases.
        Material.SetColor("_Color", color);

        //grayscale
        if (GrayScale)
        {
            Material.SetFloat("_GrayScale", 1f);
        }
        else if (GrayScale == false)
        {
            Material.SetFloat("_GrayScale", 0f);
        }

        //UV
        Material.SetFloat("_GlitchXScale", UVGlitchXScale);
        // Each axis gets a strength (Scale, 0 to 1) and a rate (1 to 256).
        Material.SetFloat("_GlitchXNoiseRate", UVGlitchXRate);
        Material.SetFloat("_GlitchYScale", UVGlitchYScale);
        Material.SetFloat("_GlitchYNoiseRate", UVGlitchYRate);

        //Noise
        if (UseNoiseTexture)
        {
            Material.SetFloat("_UseNoiseTex", 1f);
        }
        else if (UseNoiseTexture == false)
        {
            Material.SetFloat("_UseNoiseTex", 0f);
        }
        // The noise texture is assigned even when UseNoiseTexture is off, and tiling and offset
        // apply to that same texture property.
        Material.SetTexture("_NoiseTex", NoiseTexture);
        Material.SetTextureScale("_NoiseTex", tiling);
        Material.SetTextureOffset("_NoiseTex", offset);

        //Scan
        Material.SetFloat("_ScanSpeed", ScanSpeed);
        Material.SetFloat("_ScanPower", ScanPower);

        //Pixel
        if (UVPixelate)
        {
            Material.SetFloat("_UVPixelate", 1f);
        }
        else if (UVPixelate == false)
        {
            Material.SetFloat("_UVPixelate", 0f);
        }
        // PixelateLevel has no limit and defaults to 1000. PixelateRate stays between 1 and 256
        // and defaults to 100.
        Material.SetFloat("_PixelateLevel", PixelateLevel);
        Material.SetFloat("_PixelateRate", PixelateRate);

        //Grain
        Material.SetFloat("_GrainStrength", Grain);

        //Vignette
        Material.SetFloat("_Vignette", Vignette);

        //RGBNoise
        if (RGBNoise)
        {
            Material.SetFloat("_UseRGBNoise", 1f);
        }
        else if (RGBNoise == false)
        {
            Material.SetFloat("_UseRGBNoise", 0f);
        }
        Material.SetFloat("_RGBNoiseScaleX", RGBNoiseXScale);
        Material.SetFloat("_RGBNoiseRateX", RGBNoiseXRate);
        Material.SetFloat("_RGBNoiseScaleY", RGBNoiseYScale);
        Material.SetFloat("_RGBNoiseRateY", RGBNoiseYRate);
        Material.SetFloat("_RGBGrain", RGBGrain);
    }

    /// <summary>
    /// The color picker allows alpha and HDR values, with brightness from 0 to 10.
    /// </summary>
    [Header("Common")]

    [SerializeField, ColorUsage(true, true, 0f, 10f, 0.125f, 3f)]
    Color color = Color.white;

    [SerializeField] bool GrayScale;


    /// <summary>
    /// UpdateMaterial sends every field here by property name, so renaming a shader property means
    /// changing the matching string there.
    /// </summary>
    [Header("UVGlitch")]

    [SerializeField, Range(0f, 1f)] float UVGlitchXScale;

    [SerializeField, Range(1f, 256f)] float UVGlitchXRate = 30f;

    [SerializeField, Range(1f, 256f)] float UVGlitchYRate = 30f;

    [SerializeField, Range(0f, 1f)] float UVGlitchYScale;

    [SerializeField] bool UseNoiseTexture;

    [SerializeField] Texture NoiseTexture;

    /// <summary>
    /// Default (1,1) tiling and zero offset leave the noise texture's mapping unchanged.
    /// </summary>
    [SerializeField] Vector2 tiling = new Vector2(1, 1);

    [SerializeField] Vector2 offset;

    [Header("ScanLine")]
    [Space(5)]

    [SerializeField] float ScanSpeed;

    [SerializeField, Range(0f, 1f)] float ScanPower;


    [Header("UVPixelate")]
    [Space(5)]

    [SerializeField] bool UVPixelate;

    [SerializeField] float PixelateLevel = 1000f;

    [SerializeField, Range(1f, 256f)] float PixelateRate = 100f;


    [Space(5)]
    //共通、Vignetteで使用
    [Header("Vignette")]

    [SerializeField, Range(0f, 1f)] float Vignette = 1.0f;

    [Header("Grain")]
    [Space(5)]

    [SerializeField] float Grain;


    [Header("RGBNoise")]
    [Space(5)]

    [SerializeField] bool RGBNoise;

    /// <summary>
    /// The RGB noise rates start at 1, the lowest value their range allows, while the scale fields
    /// have no limits.
    /// </summary>
    [SerializeField, Range(1f, 256f)] float RGBNoiseXRate = 1f;

    [SerializeField] float RGBNoiseXScale;

    [SerializeField, Range(1f, 256f)] float RGBNoiseYRate = 1f;

    [SerializeField] float RGBNoiseYScale;

    [SerializeField, Range(0f, 1f)] float RGBGrain;



}
