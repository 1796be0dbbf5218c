/*
 * Produces one render texture per frame from up to two inputs. The input subscriptions cache the
 * latest A and B textures, and Update reads them every frame. With only A, Update copies A into an
 * output buffer sized to A. With both, it blits A through a blend pass of the SRTexFx material,
 * passing B, the mode and the clamped mix as shader parameters. The output buffer is reallocated
 * only when A's size changes, and each new buffer is pushed once on the Out port. Mode and mix
 * round-trip through serialized data, which is clamped on load and written back on save.
 */
using System;
using Cysharp.Threading.Tasks;
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Blends two RenderTextures.
    /// A drives the output: when only A is connected it passes through unchanged; when A is
    /// disconnected, Out is cleared to black.
    ///
    /// Mode switches to Add / Multiply / Screen / Difference / Subtract for the current pair.
    ///
    /// Mix is passed to the shader clamped to 0..1.
    /// </summary>
    [NodeCategory("Composite", "BlendRT", "Blend two RTs (add/mul/screen/diff/sub)", 35, "BlendRT")]
    public class BlendRTModule : Module
    {
        /// <summary>Blend operation; its value is passed to the shader's _Mode.</summary>
        public enum BlendMode
        {
            /// <summary>
            /// The declaration order fixes the integers saved in data and sent to _Mode (Add is 0
            /// through Subtract 4), so reordering the members changes how saved graphs and the
            /// shader read them.
            /// </summary>
            Add,
            Multiply,
            Screen,
            Difference,
            Subtract
        }

        [InputPort("A", "A", 0)]
        public RenderTextureInput inA = new RenderTextureInput();

        [InputPort("B", "B", 1)]
        public RenderTextureInput inB = new RenderTextureInput();

        [InputPort("Mix", "Mix", 2)]
        public FloatInput mixInput = new FloatInput(true);

        [OutputPort("Out", "Render Texture", 0)]
        public RenderTextureOutput renderOutput = new RenderTextureOutput();

        /// <summary>
        /// The key "mode" is the same one InitCustomUI registers with ControlEndpointAnchors for
        /// the dropdown.
        /// </summary>
        [Endpoint("mode", "Blend Mode", 0)]
        public ReactiveProperty<BlendMode> currentMode =
            new ReactiveProperty<BlendMode>(BlendMode.Add);

        [SerializeField] private BlendRTModuleData blendData;

        /// <summary>
        /// Property IDs are resolved once, so the per-frame material setters in Update avoid string
        /// lookups.
        /// </summary>
        private static readonly int SecondTexId = Shader.PropertyToID("_SecondTex");
        private static readonly int ModeId = Shader.PropertyToID("_Mode");
        private static readonly int MixId = Shader.PropertyToID("_Mix");

        // Shader pass index of the blend.
        private const int BlendPass = 1;

        private RenderTexture texA, texB;
        /// <summary>
        /// Owned by this module: created in EnsureBuffer, released on resize and on destroy, and
        /// the same object is the one pushed to renderOutput.
        /// </summary>
        private RenderTexture outputBuffer;
        private Material material;
        private VisualElement previewContainer;

        #region Blend Editor

        [Serializable]
        public class BlendRTModuleData : PolymorphicModuleData
        {
            public int mode = 0;
            public float mix = 1f;
        }

        #endregion

        #region Data Lifecycle

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            blendData = new BlendRTModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return blendData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<BlendRTModuleData>(baseData, rawJson, out var typedData))
            {
                blendData = typedData;
                moduleData = blendData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // Without the shader, material stays null and no subscriptions are made, so Update
            // returns on its first check and the node produces nothing.
            var shader = Shader.Find("SymeVex/SRTexFx");
            if (shader == null)
            {
                Debug.LogError("[BlendRT] Shader 'SymeVex/SRTexFx' not found");
                return;
            }
            material = new Material(shader);

            inA.OnRenderTextureChanged.Subscribe(rt => texA = rt).AddTo(this);
            inB.OnRenderTextureChanged.Subscribe(rt => texB = rt).AddTo(this);

            // Update returns early while texA is null, so without this blit the buffer would keep
            // A's last frame for downstream readers; clearing it makes Out black.
            inA.OnDisconnect.Subscribe(_ =>
            {
                texA = null;
                if (outputBuffer != null) Graphics.Blit(Texture2D.blackTexture, outputBuffer);
            }).AddTo(this);
            inB.OnDisconnect.Subscribe(_ => texB = null).AddTo(this);

            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (blendData == null) return;

            // Stored ints outside the enum are clamped into it, e.g. 7 becomes Subtract (4) and -2
            // becomes Add (0).
            currentMode.Value = (BlendMode)Mathf.Clamp(blendData.mode, 0,
                Enum.GetValues(typeof(BlendMode)).Length - 1);
            mixInput.Value = blendData.mix;
        }

        #endregion

        #region Blending Logic

        void Update()
        {
            if (material == null || texA == null) return;

            // The output follows A's dimensions; B is sampled at whatever size it has.
            EnsureBuffer(texA.width, texA.height);

            if (texB == null)
            {
                // Only A connected: pass it through.
                Graphics.Blit(texA, outputBuffer);
            }
            else
            {
                material.SetTexture(SecondTexId, texB);
                material.SetFloat(ModeId, (float)currentMode.Value);
                // Mix is clamped only on its way to the shader, e.g. 1.7 is sent as 1, while
                // GetDerivedModuleData still stores 1.7.
                material.SetFloat(MixId, Mathf.Clamp01(mixInput.Value));
                Graphics.Blit(texA, outputBuffer, material, BlendPass);
            }

            if (NodePreviewUI.ShouldTick(this))
                NodePreviewUI.SetTexture(previewContainer, outputBuffer);
        }

        private void EnsureBuffer(int width, int height)
        {
            // When the size matches, the existing buffer is reused and nothing is emitted, so
            // downstream sees a new texture only when A's dimensions change.
            if (outputBuffer != null && outputBuffer.width == width && outputBuffer.height == height) return;

            if (outputBuffer != null)
            {
                outputBuffer.Release();
                Destroy(outputBuffer);
            }
            outputBuffer = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            outputBuffer.Create();
            // Downstream modules receive the buffer object itself once; later frames draw into it
            // in place.
            renderOutput.OnNext(outputBuffer);
        }

        #endregion

        #region UI

        public override void InitCustomUI()
        {
            var enumField = ModuleUIHelper.CreateEnumDropdown(currentMode, this);
            GeneratedNode.AddContent(enumField);
            ControlEndpointAnchors.Register(this, "mode", enumField);

            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Adopts the data object passed in and writes the live mode and mix into it, so the
            // next load restores them.
            blendData = (BlendRTModuleData)md;
            blendData.mode = (int)currentMode.Value;
            blendData.mix = mixInput.Value;
            return blendData;
        }

        protected override void OnModuleDestroy()
        {
            // Both the buffer and the material were created by this module, so it releases and
            // destroys them here.
            if (outputBuffer != null)
            {
                outputBuffer.Release();
                Destroy(outputBuffer);
            }
            if (material != null)
                Destroy(material);
        }

        #endregion
    }
}
