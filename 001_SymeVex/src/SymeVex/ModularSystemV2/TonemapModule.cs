/*
 * Tonemaps an input render texture into an 8-bit output of the same size. Each frame the input is
 * blitted into outputBuffer through a fixed pass of the SymeVex/SRPost shader, with the exposure
 * value set. The buffer is recreated and published again whenever the input size changes, and it
 * is cleared to black when the input disconnects. Nothing runs if the shader cannot be found.
 */
using UniRx;
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Module: Tonemap
    /// Apply ACES tonemap to an HDR RenderTexture: RT(HDR) → RT(LDR RGBA8)。
    /// </summary>
    [NodeCategory("Fx", "Tonemap", "ACES tonemap (HDR → LDR)", 21, "Tonemap")]
    public class TonemapModule : Module
    {
        /// <summary>
        /// Only exposure is saved. It is copied into the Exposure port on load and read back from
        /// it on save.
        /// </summary>
        [System.Serializable]
        public class TonemapModuleData : PolymorphicModuleData
        {
            public float exposure = 1f;
        }

        [InputPort("In", "Render Texture", 0)] public RenderTextureInput inInput = new RenderTextureInput();
        [InputPort("Exposure", "Exposure", 1)] public FloatInput exposureInput = new FloatInput(true);

        [OutputPort("Out", "Render Texture", 0)] public RenderTextureOutput renderOutput = new RenderTextureOutput();

        [SerializeField] private TonemapModuleData tonemapData;

        private RenderTexture inTex;
        /// <summary>
        /// The output texture this module owns. Downstream nodes receive it through renderOutput
        /// only when EnsureBuffer creates or recreates it.
        /// </summary>
        private RenderTexture outputBuffer;
        private Material material;
        private VisualElement previewContainer;

        /// <summary>
        /// Pass index of the SRPost shader used for the blit.
        /// </summary>
        const int TonemapPass = 3;
        /// <summary>
        /// The property ID is cached once, so the per-frame SetFloat avoids a string lookup.
        /// </summary>
        static readonly int ExposureId = Shader.PropertyToID("_Exposure");

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            tonemapData = new TonemapModuleData { moduleType = ModuleType.Normal, moduleID = id };

            return tonemapData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out TonemapModuleData loadedData))
            {
                tonemapData = loadedData;
                moduleData = tonemapData;
                ApplyDataToWrappers();

                return true;
            }

            return false;
        }

        protected override void SetupEvent()
        {
            var shader = Shader.Find("SymeVex/SRPost");

            if (shader == null)
            {
                // Returning here leaves material null and sets up no subscriptions. Update then
                // exits every frame and no output is ever published.
                Debug.LogError("[Tonemap] Shader 'SymeVex/SRPost' not found");

                return;
            }

            material = new Material(shader);

            inInput.OnRenderTextureChanged.Subscribe(rt => inTex = rt).AddTo(this);
            inInput.OnDisconnect.Subscribe(_ =>
            {
                inTex = null;

                if (outputBuffer != null)
                {
                    // Clears the last tonemapped frame, so downstream nodes holding the buffer
                    // stop showing stale content. The buffer itself is kept.
                    Graphics.Blit(Texture2D.blackTexture, outputBuffer);
                }
            }).AddTo(this);

            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (tonemapData == null)
            {
                return;
            }

            exposureInput.Value = tonemapData.exposure;
        }

        private void Update()
        {
            if (material == null || inTex == null)
            {
                return;
            }

            // Matches the output to the input size before drawing; for example, a 1920×1080 input
            // gets a 1920×1080 ARGB32 buffer.
            EnsureBuffer(inTex.width, inTex.height);

            if (outputBuffer == null)
            {
                return;
            }

            // Negative exposure is clamped to 0.
            material.SetFloat(ExposureId, Mathf.Max(0f, exposureInput.Value));
            Graphics.Blit(inTex, outputBuffer, material, TonemapPass);

            // The preview updates only on frames that NodePreviewUI allows.
            if (NodePreviewUI.ShouldTick(this))
            {
                NodePreviewUI.SetTexture(previewContainer, outputBuffer);
            }
        }

        public override void InitCustomUI()
        {
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        private void EnsureBuffer(int width, int height)
        {
            // If the size is unchanged, the existing buffer is reused, which avoids an allocation
            // every frame.
            if (outputBuffer != null && outputBuffer.width == width && outputBuffer.height == height)
            {
                return;
            }

            if (outputBuffer != null)
            {
                outputBuffer.Release();
                Destroy(outputBuffer);
            }

            outputBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            outputBuffer.Create();
            // It must be emitted again because the old texture was destroyed, and downstream nodes
            // have to switch to the new instance.
            renderOutput.OnNext(outputBuffer);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            tonemapData = (TonemapModuleData)md;
            tonemapData.exposure = exposureInput.Value;

            return tonemapData;
        }

        protected override void OnModuleDestroy()
        {
            // Frees the buffer and material created in EnsureBuffer and SetupEvent.
            if (outputBuffer != null)
            {
                outputBuffer.Release();
                Destroy(outputBuffer);
            }

            if (material != null)
            {
                Destroy(material);
            }
        }
    }
}
