/*
 * Builds one material per blend shader and swaps them onto a RawImage, carrying the opacity
 * slider's value into each material's alpha. Start must run before the dropdown or slider
 * handlers, since they index and edit the list it fills.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MixShaderManager : MonoBehaviour
{
    [SerializeField]
    private List<Shader> mixShaders = new List<Shader>();

    [SerializeField]
    private List<Material> mixMat = new List<Material>();

    [SerializeField]
    private RawImage rawImage;

    [Header("Alphaの初期化のためにsliderを参照する")]
    [SerializeField]
    private Slider opacitySlider;

    private void MakeMaterialFromShader()
    {
        int shadersLength = mixShaders.Count;

        for (int i = 0; i < shadersLength; i++)
        {
            Material newMaterial = new Material(mixShaders[i]);

            var newColor = newMaterial.color;
            // New materials start fully transparent until a slider value is applied.
            newColor.a = 0;
            newMaterial.color = newColor;

            mixMat.Add(newMaterial);

        }

    }

    private void SetDefaultMaterial()
    {
        // Needs at least one shader in the list.
        rawImage.material = mixMat[0]; 
    }

    public void SetMaterialFromDropDown(int value)
    {
        // The dropdown index must match the order of mixShaders, and an index at or past the count
        // throws.
        rawImage.material = mixMat[value];
        
        Color newColor = rawImage.material.color;
        newColor.a = opacitySlider.value;
        rawImage.material.color = newColor;

    }

    public void SetOpacityFromSlider(float value)
    {
        // Edits the material held in mixMat, so each blend mode keeps its own alpha.
        Material material = rawImage.material;
        var newColor = material.color;

        newColor.a = value;
        material.color = newColor;
    }

    private void Start()
    {
        MakeMaterialFromShader();
        SetDefaultMaterial();
    }

    void OnDestroy()
    {
        foreach (var fxMatList in mixMat.ToArray())
        {
            Destroy(fxMatList);
        }

    }
}
