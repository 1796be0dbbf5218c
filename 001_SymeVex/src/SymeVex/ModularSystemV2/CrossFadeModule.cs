/*
 * Blends two render-texture inputs into one output texture using the CrossFade shader from
 * Resources, weighted by a mix value kept in 0..1. SetupEvent creates an output buffer at the
 * global resolution, publishes it and records the latest texture from each input. Update then
 * blits texture A into the buffer with B and the mix set on the material, resizing the buffer to
 * the input size and republishing it when that size changes. The mix value is shared by the port,
 * the node field, the control slider and the persisted data, and OnModuleDestroy frees the buffer
 * and material.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Composite", "CrossFade", "crossfade", 2, "CrossFade", false)]
    public class CrossFadeModule : Module
    {
        [InputPort("A", "Texture A", 0)]
        public RenderTextureInput inputA = new RenderTextureInput();

        [InputPort("B", "Texture B", 1)]
        public RenderTextureInput inputB = new RenderTextureInput();

        /// <summary>
        /// Values arriving here are clamped to 0..1 and the clamped value is written back to the
        /// port.
        /// </summary>
        [InputPort("Mix", "Mix", 2)]
        public FloatInput mixInput = new FloatInput(false);

        [OutputPort("Out", "Out", 0)]
        public RenderTextureOutput renderTextureOutput = new RenderTextureOutput();

        /// <summary>
        /// Shared by the port, the node's float field, the control slider and the saved data.
        /// </summary>
        public ReactiveProperty<float> mixValue = new ReactiveProperty<float>(0.5f);

        [SerializeField]
        private CrossFadeModuleData crossFadeModuleData;

        /// <summary>
        /// Last textures received from each input; either may be null until that input delivers
        /// one.
        /// </summary>
        private RenderTexture textureA;
        private RenderTexture textureB;
        /// <summary>
        /// Owned by this module; EnsureBuffer replaces it whenever the input size changes.
        /// </summary>
        private RenderTexture outputBuffer;
        private Material blendMaterial;

        [Serializable]
        public class CrossFadeModuleData : PolymorphicModuleData
        {
            public float mix;
        }

        /// <summary>
        /// New data and the live value both start at an even 0.5 mix.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            crossFadeModuleData = new CrossFadeModuleData();
            crossFadeModuleData.moduleType = ModuleType.Normal;
            crossFadeModuleData.moduleID = id;
            crossFadeModuleData.mix = 0.5f;
            mixValue.Value = 0.5f;
            return crossFadeModuleData;
        }

        /// <summary>
        /// Returns false without touching the current mix when the cast fails.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out CrossFadeModuleData typedData))
            {
                crossFadeModuleData = typedData;
                mixValue.Value = crossFadeModuleData.mix;
                moduleData = crossFadeModuleData;
                return true;
            }

            return false;
        }

        protected override void SetupEvent()
        {
            // Initial size comes from the global settings; Update resizes it to match the inputs
            // once one arrives.
            int width = GlobalSettings.Instance.Global_x_width;
            int height = GlobalSettings.Instance.Global_y_height;
            outputBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            outputBuffer.Create();

            Shader shader = Resources.Load<Shader>("CrossFade");
            blendMaterial = new Material(shader);

            inputA.OnRenderTextureChanged
                .Subscribe(rt => textureA = rt)
                .AddTo(this);

            inputB.OnRenderTextureChanged
                .Subscribe(rt => textureB = rt)
                .AddTo(this);

            mixInput.Value = mixValue.Value;

            // For example, 1.4 stores 1 in mixValue and rewrites the port to 1; in-range values
            // are not written back.
            mixInput.OnFloatChanged
                .Subscribe(value =>
                {
                    float clamped = Mathf.Clamp01(value);
                    mixValue.Value = clamped;
                    if (!Mathf.Approximately(clamped, value))
                    {
                        mixInput.Value = clamped;
                    }
                })
                .AddTo(this);

            // Published right away so downstream nodes have a texture before any input arrives.
            renderTextureOutput.OnNext(outputBuffer);
        }

        /// <summary>
        /// Skips rendering until the material exists and at least one input has a texture.
        /// </summary>
        private void Update()
        {
            if (blendMaterial == null)
                return;

            if (textureA == null && textureB == null)
                return;

            // The output follows A's size, or B's when only B is connected.
            RenderTexture reference = textureA != null ? textureA : textureB;
            EnsureBuffer(reference.width, reference.height);

            blendMaterial.SetTexture("_TexB", textureB);
            blendMaterial.SetFloat("_Mix", mixValue.Value);

            // B and the mix are set on every call, so changes take effect on the next Update.
            Graphics.Blit(textureA, outputBuffer, blendMaterial);
        }

        /// <summary>
        /// Does nothing when the size already matches; otherwise the old buffer is released and
        /// destroyed, for example on a switch from 1920x1080 to 1280x720, and the new one is
        /// published so downstream nodes pick it up.
        /// </summary>
        private void EnsureBuffer(int width, int height)
        {
            if (outputBuffer != null && outputBuffer.width == width && outputBuffer.height == height)
                return;

            if (outputBuffer != null)
            {
                outputBuffer.Release();
                UnityEngine.Object.Destroy(outputBuffer);
            }

            outputBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            outputBuffer.Create();
            renderTextureOutput.OnNext(outputBuffer);
        }

        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            // Shows the mix to two decimal places.
            var mixField = ModuleUIHelper.CreateFloatField(mixValue, this, "F2");
            var mixRow = CreateLabeledRow("Mix", mixField);
            container.Add(mixRow);

            GeneratedNode.AddContent(container);
        }

        /// <summary>
        /// Lays out a fixed-width 50 px label with the field stretched across the rest of the row.
        /// </summary>
        private VisualElement CreateLabeledRow(string labelText, VisualElement field)
        {
            var row = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center,
                    marginTop = 2,
                    marginBottom = 2
                }
            };

            var label = new Label(labelText)
            {
                style =
                {
                    width = 50,
                    fontSize = 11
                }
            };
            row.Add(label);

            field.style.flexGrow = 1;
            row.Add(field);

            return row;
        }

        /// <summary>
        /// Slider limited to 0..1, bound to the same mixValue as the node field.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var container = new VisualElement();

            var mixSlider = ModuleUIHelper.CreateSlider(mixValue, this, 0f, 1f);
            mixSlider.label = "Mix";
            mixSlider.showInputField = true;
            container.Add(mixSlider);

            return container;
        }

        /// <summary>
        /// Adopts the passed instance and stores the current mix in it.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            crossFadeModuleData = (CrossFadeModuleData)md;
            crossFadeModuleData.mix = mixValue.Value;
            md = crossFadeModuleData;
            return md;
        }

        /// <summary>
        /// Frees the GPU buffer and material this module created.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            if (outputBuffer != null)
            {
                outputBuffer.Release();
                UnityEngine.Object.Destroy(outputBuffer);
            }

            if (blendMaterial != null)
            {
                UnityEngine.Object.Destroy(blendMaterial);
            }
        }
    }
}
