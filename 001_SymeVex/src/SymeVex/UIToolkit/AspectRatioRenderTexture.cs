/*
 * A UI Toolkit element that fills its parent and centres one child whose background shows a render
 * texture, drawn scale-to-fit so the texture keeps its own proportions inside the box. The
 * constructor builds that child and hooks layout changes to UpdateAspectRatio, which also runs
 * whenever AspectRatio is set, including from the aspect-ratio UXML attribute through
 * UxmlTraits.Init.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
public class AspectRatioRenderTexture : VisualElement
{
    private VisualElement imageContainer;
    public float AspectRatio
    {
        get
        {
            return aspectRatio;
        }
        set
        {
            aspectRatio = value;
            UpdateAspectRatio();
        }
    }
    public RenderTexture Texture
    {
        set
        {
            // A null texture is ignored, so the previously assigned image stays visible rather
            // than being cleared.
            if (value != null)
            {
                imageContainer.style.backgroundImage =
                    new StyleBackground(Background.FromRenderTexture(value));
            }
        }
    }
    
    private float aspectRatio = 16f / 9f;

    public AspectRatioRenderTexture()
    {
        AddToClassList("aspect-ratio-render-texture");

        style.width = Length.Percent(100f);
        style.height = Length.Percent(100f);

        style.justifyContent = Justify.Center;
        style.alignItems = Align.Center;

        pickingMode = PickingMode.Position;
        imageContainer = new VisualElement();
        imageContainer.AddToClassList("render-texture-container");
        
        imageContainer.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
        
        imageContainer.pickingMode = PickingMode.Position;

        Add(imageContainer);

        // Fires after each layout pass that changes this element's size, which is when
        // resolvedStyle holds real dimensions.
        RegisterCallback<GeometryChangedEvent>(evt =>
        {
           UpdateAspectRatio();
        });
    }

    private void UpdateAspectRatio()
    {
        // Before the first layout the resolved size can be zero; returning here also keeps the
        // width-over-height division below from dividing by zero.
        if (resolvedStyle.width <= 0f || resolvedStyle.height <= 0f)
            return;

        float containerWidth = resolvedStyle.width;
        float containerHeight = resolvedStyle.height;
        
        float containerAspect = containerWidth / containerHeight;

        imageContainer.style.width =  Length.Percent(100f);
        imageContainer.style.height = Length.Percent(100f);
    }
    public new class UxmlFactory : UxmlFactory<AspectRatioRenderTexture, UxmlTraits> { }

    public new class UxmlTraits : VisualElement.UxmlTraits
    {
        UxmlFloatAttributeDescription m_AspectRatio = new()
            { name = "aspect-ratio", defaultValue = 16f / 9f };


        public override void Init(VisualElement ve, IUxmlAttributes bag, CreationContext cc)
        {
            base.Init(ve, bag, cc);
            // The factory only creates AspectRatioRenderTexture, so the cast is expected to
            // succeed; a missing attribute yields the 16:9 default.
            var asp = ve as AspectRatioRenderTexture;

            asp.AspectRatio = m_AspectRatio.GetValueFromBag(bag, cc);
        }
    }
}
}
