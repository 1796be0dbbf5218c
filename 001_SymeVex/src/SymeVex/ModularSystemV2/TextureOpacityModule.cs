/*
 * Scales an input render texture by an opacity factor through pass 4 of the shared SymeVex/SRTexFx
 * shader, into an ARGBHalf buffer owned by this module and matched to the input size. The opacity
 * value moves between the serialized record and its wrapper on load, setup, refresh and save.
 * Update renders every frame once SetupEvent has created the material and an upstream texture has
 * arrived. A disconnect clears the input and blanks the output.
 */
using System;
using UniRx;
using UnityEngine;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Fx", "Opacity", "Fade RT opacity (rgb & alpha multiply)", 42, "TextureOpacity", false)]
    public class TextureOpacityModule : Module
    {
        [Serializable]
        public class TextureOpacityModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Stored unclamped; Update clamps it, so 1.5 becomes 1 and -0.2 becomes 0.
            /// </summary>
            public float opacity = 1;
        }

        [SerializeField] private TextureOpacityModuleData opacityData;
        [InputPort("In", "In", 0)]
        public RenderTextureInput inTex = new RenderTextureInput();
        [InputPort("Opacity", "Opacity", 1)]
        public FloatInput opacityInput = new FloatInput(isDelegateInput: true);
        [OutputPort("Out", "Render Texture", 0)]
        public RenderTextureOutput renderOutput = new RenderTextureOutput();

        private static readonly int OpacityId = Shader.PropertyToID("_Opacity");
        /// <summary>
        /// Pass index within SRTexFx; the repeat module uses pass 6 of the same shader.
        /// </summary>
        private const int OpacityPass = 4;

        /// <summary>
        /// An upstream reference only; OnModuleDestroy does not release it.
        /// </summary>
        private RenderTexture texIn;
        private RenderTexture outputBuffer;
        private Material material;
        private UnityEngine.UIElements.VisualElement previewContainer;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            opacityData = new TextureOpacityModuleData();
            opacityData.moduleType = ModuleType.Normal;
            opacityData.moduleID = id;
            return opacityData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out TextureOpacityModuleData decoded))
            {
                opacityData = decoded;
                moduleData = opacityData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // If the shader is missing, material stays null, no subscriptions are made, and Update
            // exits on every frame.
            var shader = Shader.Find("SymeVex/SRTexFx");
            if (shader == null)
            {
                Debug.LogError("[TextureOpacity] Shader 'SymeVex/SRTexFx' not found");
                return;
            }
            material = new Material(shader);

            inTex.OnRenderTextureChanged.Subscribe(rt => texIn = rt).AddTo(this);
            inTex.OnDisconnect.Subscribe(_ =>
            {
                texIn = null;
                if (outputBuffer != null)
                {
                    // Blanks the buffer so downstream does not keep showing the last faded frame.
                    Graphics.Blit(Texture2D.blackTexture, outputBuffer);
                }
            }).AddTo(this);

            // Loads the stored opacity into the wrapper after the subscriptions exist.
            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (opacityData == null) return;
            opacityInput.Value = opacityData.opacity;
        }

        private void Update()
        {
            // Unlike the repeat module there is no height check, since nothing here divides by the
            // texture size.
            if (material == null || texIn == null) return;

            EnsureBuffer(texIn.width, texIn.height);
            // Clamped to 0..1 every frame, so out-of-range wired values stay within the shader's
            // 0..1 range.
            material.SetFloat(OpacityId, Mathf.Clamp01(opacityInput.Value));
            // Renders the input through the opacity pass into the owned buffer.
            Graphics.Blit(texIn, outputBuffer, material, OpacityPass);

            if (Render3D.NodePreviewUI.ShouldTick(this))
                Render3D.NodePreviewUI.SetTexture(previewContainer, outputBuffer);
        }

        private void EnsureBuffer(int width, int height)
        {
            // Reallocates only on a size change; the input's format is ignored.
            if (outputBuffer != null && outputBuffer.width == width && outputBuffer.height == height) return;

            if (outputBuffer != null)
            {
                outputBuffer.Release();
                Destroy(outputBuffer);
            }
            // The format is fixed at ARGBHalf regardless of the input format.
            outputBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf);
            outputBuffer.Create();
            // Downstream receives the new texture here because the previous one has just been
            // destroyed.
            renderOutput.OnNext(outputBuffer);
        }

        public override void InitCustomUI()
        {
            previewContainer = Render3D.NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Throws if md is not a TextureOpacityModuleData; the value is saved unclamped.
            opacityData = (TextureOpacityModuleData)md;
            opacityData.opacity = opacityInput.Value;
            return opacityData;
        }

        protected override void OnModuleDestroy()
        {
            // Frees the buffer and material created by this module.
            if (outputBuffer != null) { outputBuffer.Release(); Destroy(outputBuffer); }
            if (material != null) Destroy(material);
        }
    }
}
