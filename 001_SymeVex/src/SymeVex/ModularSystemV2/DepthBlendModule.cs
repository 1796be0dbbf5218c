/*
 * Composites two video textures, A and B, through shader passes that also read optional per-pixel
 * depth and normal maps, and produces four textures: composite, mask, depth and normal. Saved
 * parameters are clamped into reactive properties. Bias and softness are then kept in sync both
 * ways with their float input ports. Each frame, Update pushes every input and parameter into a
 * material built from a Resources shader and blits into output textures sized to the reference
 * input. Those textures are reallocated and republished only when the size changes.
 * OnModuleDestroy frees the textures and material and disposes the input ports.
 */
using System;
using UnityEngine;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Composite", "Depth Blend", "Merge two videos as if in one 3D space (per-pixel z-compare)", 40, "DepthBlend")]
    public class DepthBlendModule : Module
    {
        /// <summary>
        /// Persisted parameters. Stored values are not trusted to be in range: ApplyDataToState
        /// clamps each one before it reaches the shader.
        /// </summary>
        [Serializable]
        public class DepthBlendModuleData : PolymorphicModuleData
        {
            public float bias;
            /// <summary>
            /// Matches the initial value of currentSoftness, so a fresh module and a freshly
            /// created data object agree.
            /// </summary>
            public float softness = 0.05f;
            /// <summary>
            /// The keys have no input port. They change only through the sliders and MIDI, and are
            /// clamped to KeyMin..KeyMax (0 to 0.3) on load.
            /// </summary>
            public float keyA;
            public float keyB;
        }
        // ---------------------------------------------------------------
        // Ports
        // ---------------------------------------------------------------
        [InputPort("A", "A", 0)]
        public RenderTextureInput inputA = new RenderTextureInput();

        /// <summary>
        /// The depth and normal ports are optional. When one is empty, Update binds a black texture
        /// and sets the matching _Use flag to 0.
        /// </summary>
        [InputPort("Depth A", "DepthA", 1)]
        public RenderTextureInput depthAInput = new RenderTextureInput();

        [InputPort("B", "B", 2)]
        public RenderTextureInput inputB = new RenderTextureInput();

        [InputPort("Depth B", "DepthB", 3)]
        public RenderTextureInput depthBInput = new RenderTextureInput();

        /// <summary>
        /// Bias and softness values that arrive here are clamped to their ranges by the
        /// subscriptions in SetupEvent, and the clamped value is written back to the port.
        /// </summary>
        [InputPort("Bias", "Bias", 4)]
        public FloatInput biasInput = new FloatInput(free: true);

        [InputPort("Softness", "Softness", 5)]
        public FloatInput softnessInput = new FloatInput(free: true);

        [InputPort("Normal A", "NormalA", 6)]
        public RenderTextureInput normalAInput = new RenderTextureInput();

        [InputPort("Normal B", "NormalB", 7)]
        public RenderTextureInput normalBInput = new RenderTextureInput();

        /// <summary>
        /// The outputs emit a texture reference only when EnsureOutputs reallocates. Per-frame
        /// updates reach consumers through the same texture objects.
        /// </summary>
        [OutputPort("Out", "Out", 0)]
        public RenderTextureOutput output = new RenderTextureOutput();

        [OutputPort("Mask", "Mask", 1)]
        public RenderTextureOutput maskOutput = new RenderTextureOutput();

        [OutputPort("Depth", "Depth", 2)]
        public RenderTextureOutput depthOutput = new RenderTextureOutput();

        [OutputPort("Normal", "Normal", 3)]
        public RenderTextureOutput normalOutput = new RenderTextureOutput();

        // ---------------------------------------------------------------
        // State
        // ---------------------------------------------------------------
        [SerializeField] private DepthBlendModuleData depthBlendData;

        /// <summary>
        /// These properties are the values the shader receives each frame and the values
        /// GetDerivedModuleData saves.
        /// </summary>
        public readonly ReactiveProperty<float> currentBias = new ReactiveProperty<float>(0f);
        public readonly ReactiveProperty<float> currentSoftness = new ReactiveProperty<float>(0.05f);
        public readonly ReactiveProperty<float> currentKeyA = new ReactiveProperty<float>(0f);
        public readonly ReactiveProperty<float> currentKeyB = new ReactiveProperty<float>(0f);

        /// <summary>
        /// Stays null if the shader fails to load, and Update then does nothing.
        /// </summary>
        private Material material;
        private RenderTexture outputTexture;
        private RenderTexture maskTexture;
        private RenderTexture depthTexture;
        private RenderTexture normalTexture;

        private static readonly int TexAId = Shader.PropertyToID("_TexA");
        private static readonly int TexBId = Shader.PropertyToID("_TexB");
        private static readonly int DepthAId = Shader.PropertyToID("_DepthA");
        private static readonly int DepthBId = Shader.PropertyToID("_DepthB");
        private static readonly int UseDepthAId = Shader.PropertyToID("_UseDepthA");
        private static readonly int UseDepthBId = Shader.PropertyToID("_UseDepthB");
        private static readonly int BiasId = Shader.PropertyToID("_Bias");
        private static readonly int SoftnessId = Shader.PropertyToID("_Softness");
        private static readonly int KeyAId = Shader.PropertyToID("_KeyA");
        private static readonly int KeyBId = Shader.PropertyToID("_KeyB");
        private static readonly int NormalAId = Shader.PropertyToID("_NormalA");
        private static readonly int NormalBId = Shader.PropertyToID("_NormalB");
        private static readonly int UseNormalAId = Shader.PropertyToID("_UseNormalA");
        private static readonly int UseNormalBId = Shader.PropertyToID("_UseNormalB");
        private static readonly int WeightOverrideId = Shader.PropertyToID("_WeightOverride");
        private static readonly int UseWeightOverrideId = Shader.PropertyToID("_UseWeightOverride");

        /// <summary>
        /// Pass indices passed to Graphics.Blit; each must match the pass order inside the
        /// SRDepthBlend shader.
        /// </summary>
        private const int CompositePass = 0;
        private const int MaskPass = 1;
        private const int DepthPass = 2;
        private const int NormalPass = 3;
        private const float BiasMin = -1f;
        private const float BiasMax = 1f;
        private const float SoftnessMin = 0f;
        private const float SoftnessMax = 1f;
        private const float KeyMin = 0f;
        private const float KeyMax = 0.3f;

        // ---------------------------------------------------------------
        // Serialization
        // ---------------------------------------------------------------
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // The new data carries the field defaults (bias 0, softness 0.05, keys 0), which are
            // pushed straight into the live state.
            depthBlendData = new DepthBlendModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            ApplyDataToState(depthBlendData);
            return depthBlendData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            DepthBlendModuleData typed;
            // On a failed cast the method returns false and leaves the previous data and state
            // untouched.
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out typed))
            {
                return false;
            }
            depthBlendData = typed;
            ApplyDataToState(depthBlendData);
            // Also stored as the base moduleData so the base class holds the same typed instance
            // that later saves write into.
            moduleData = depthBlendData;
            return true;
        }

        /// <summary>
        /// Clamps every field into its range; for example, a saved bias of 2.5 becomes 1 and a
        /// softness of -0.2 becomes 0. Only bias and softness are mirrored to ports, because the
        /// keys have none.
        /// </summary>
        private void ApplyDataToState(DepthBlendModuleData value)
        {
            currentBias.Value = Mathf.Clamp(value.bias, BiasMin, BiasMax);
            currentSoftness.Value = Mathf.Clamp(value.softness, SoftnessMin, SoftnessMax);
            currentKeyA.Value = Mathf.Clamp(value.keyA, KeyMin, KeyMax);
            currentKeyB.Value = Mathf.Clamp(value.keyB, KeyMin, KeyMax);
            biasInput.Value = currentBias.Value;
            softnessInput.Value = currentSoftness.Value;
        }

        protected override void SetupEvent()
        {
            // Without the shader, no material is created; the subscriptions below are still set
            // up, but Update returns early every frame.
            Shader shader = Resources.Load<Shader>("SRDepthBlend");
            if (shader == null)
            {
                Debug.LogError("[DepthBlend] Resources/SRDepthBlend shader was not found.");
            }
            else
            {
                material = new Material(shader);
            }

            // Port to property. A value from a connection is clamped before it reaches
            // currentBias; e.g. 1.4 sets currentBias to 1, and the port is reset to 1 only because
            // the clamped value differs.
            biasInput.OnFloatChanged.Subscribe(delegate (float value)
            {
                float clamped = Mathf.Clamp(value, BiasMin, BiasMax);
                currentBias.Value = clamped;
                if (!Mathf.Approximately(clamped, value))
                {
                    biasInput.Value = clamped;
                }
            }).AddTo(this);

            // Property to port. A UniRx ReactiveProperty emits its current value on subscribe, so
            // the port is initialised here too. An out-of-range value written by a slider or MIDI
            // is corrected in place, then mirrored to the port.
            currentBias.Subscribe(delegate (float value)
            {
                float clamped = Mathf.Clamp(value, BiasMin, BiasMax);
                if (!Mathf.Approximately(clamped, value))
                {
                    currentBias.Value = clamped;
                }
                biasInput.Value = clamped;
            }).AddTo(this);

            // Same clamp-and-write-back pattern as bias, over the 0 to 1 range.
            softnessInput.OnFloatChanged.Subscribe(delegate (float value)
            {
                float clamped = Mathf.Clamp(value, SoftnessMin, SoftnessMax);
                currentSoftness.Value = clamped;
                if (!Mathf.Approximately(clamped, value))
                {
                    softnessInput.Value = clamped;
                }
            }).AddTo(this);

            // Mirrors currentSoftness to the port after correcting out-of-range values, as the
            // bias subscription does.
            currentSoftness.Subscribe(delegate (float value)
            {
                float clamped = Mathf.Clamp(value, SoftnessMin, SoftnessMax);
                if (!Mathf.Approximately(clamped, value))
                {
                    currentSoftness.Value = clamped;
                }
                softnessInput.Value = clamped;
            }).AddTo(this);

            // Only disconnecting A or B clears the outputs at once. If the other input remains,
            // the next Update renders from it.
            inputA.OnDisconnect.Subscribe(delegate (Unit __)
            {
                ClearOutputs();
            }).AddTo(this);

            inputB.OnDisconnect.Subscribe(delegate (Unit __)
            {
                ClearOutputs();
            }).AddTo(this);
        }

        private void Update()
        {
            if (material == null)
            {
                return;
            }

            RenderTexture rawA = inputA.Value;
            RenderTexture rawB = inputB.Value;
            // A takes priority as the reference that sets the output size. If A is 1920x1080 and B
            // is 1280x720, every output is 1920x1080.
            RenderTexture reference = rawA != null ? rawA : rawB;
            if (reference == null)
            {
                // With neither video connected, the existing textures are blanked, but their
                // references stay published.
                ClearOutputs();
                return;
            }

            EnsureOutputs(reference.width, reference.height);

            RenderTexture depthA = depthAInput.Value;
            RenderTexture depthB = depthBInput.Value;
            RenderTexture normalAInputValue = normalAInput.Value;
            RenderTexture normalBInputValue = normalBInput.Value;
            // True exactly when one of A or B is connected, since the case with both null has
            // already returned.
            bool useWeightOverride = rawA == null || rawB == null;

            material.SetTexture(TexAId, rawA != null ? (Texture)rawA : Texture2D.blackTexture);
            material.SetTexture(TexBId, rawB != null ? (Texture)rawB : Texture2D.blackTexture);
            material.SetTexture(DepthAId, depthA != null ? (Texture)depthA : Texture2D.blackTexture);
            material.SetTexture(DepthBId, depthB != null ? (Texture)depthB : Texture2D.blackTexture);
            material.SetFloat(UseDepthAId, depthA != null ? 1f : 0f);
            material.SetFloat(UseDepthBId, depthB != null ? 1f : 0f);
            material.SetFloat(BiasId, currentBias.Value);
            material.SetFloat(SoftnessId, currentSoftness.Value);
            material.SetFloat(KeyAId, currentKeyA.Value);
            material.SetFloat(KeyBId, currentKeyB.Value);
            material.SetTexture(NormalAId, normalAInputValue != null ? (Texture)normalAInputValue : Texture2D.blackTexture);
            material.SetTexture(NormalBId, normalBInputValue != null ? (Texture)normalBInputValue : Texture2D.blackTexture);
            material.SetFloat(UseNormalAId, normalAInputValue != null ? 1f : 0f);
            material.SetFloat(UseNormalBId, normalBInputValue != null ? 1f : 0f);
            material.SetFloat(UseWeightOverrideId, useWeightOverride ? 1f : 0f);
            // With only A the override weight is 0, and with only B it is 1; both are set even
            // when the override flag is off.
            material.SetFloat(WeightOverrideId, rawA != null ? 0f : 1f);

            if (useWeightOverride)
            {
                // With one input the composite skips the shader and is a plain copy of that input.
                // The mask is solid black when A is the survivor and solid white when B is.
                Graphics.Blit(reference, outputTexture);
                Graphics.Blit(rawA != null ? (Texture)Texture2D.blackTexture : (Texture)Texture2D.whiteTexture, maskTexture);
            }
            else
            {
                // A null source is used because the material samples the textures bound above
                // rather than the blit source.
                Graphics.Blit(null, outputTexture, material, CompositePass);
                Graphics.Blit(null, maskTexture, material, MaskPass);
            }

            // Depth and normal always go through their shader passes, even in the single-input
            // case.
            Graphics.Blit(null, depthTexture, material, DepthPass);
            Graphics.Blit(null, normalTexture, material, NormalPass);
        }

        private void EnsureOutputs(int width, int height)
        {
            // Only outputTexture's size is checked, since all four textures are always created and
            // released together.
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height)
            {
                return;
            }

            // Frees the old textures before new ones are allocated at the new size.
            ReleaseOutputs();

            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                name = "Depth Blend Output",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            outputTexture.Create();

            maskTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                name = "Depth Blend Mask",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            maskTexture.Create();

            // Depth uses a single float channel, and normals use half-precision RGBA so that
            // values keep finer steps than 8-bit channels.
            depthTexture = new RenderTexture(width, height, 0, RenderTextureFormat.RFloat)
            {
                name = "Depth Blend Depth",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            depthTexture.Create();

            normalTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf)
            {
                name = "Depth Blend Normal",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            normalTexture.Create();

            // New textures are blanked first and then published, so downstream modules switch to
            // the new references instead of holding released ones.
            ClearOutputs();
            output.OnNext(outputTexture);
            maskOutput.OnNext(maskTexture);
            depthOutput.OnNext(depthTexture);
            normalOutput.OnNext(normalTexture);
        }

        private void ClearOutputs()
        {
            // The active render target is saved and restored so that clearing does not redirect
            // later rendering elsewhere.
            RenderTexture previous = RenderTexture.active;
            if (outputTexture != null)
            {
                RenderTexture.active = outputTexture;
                GL.Clear(true, true, Color.black);
            }
            if (maskTexture != null)
            {
                RenderTexture.active = maskTexture;
                GL.Clear(true, true, Color.black);
            }
            if (depthTexture != null)
            {
                RenderTexture.active = depthTexture;
                GL.Clear(true, true, Color.black);
            }
            if (normalTexture != null)
            {
                RenderTexture.active = normalTexture;
                // Cleared to (0.5, 0.5, 1), which in the common 0-to-1 normal encoding is a vector
                // facing straight out, rather than black.
                GL.Clear(true, true, new Color(0.5f, 0.5f, 1f, 1f));
            }
            RenderTexture.active = previous;
        }

        private void ReleaseOutputs()
        {
            // Each texture is released, destroyed and set to null so that EnsureOutputs
            // reallocates on the next size check.
            if (outputTexture != null)
            {
                outputTexture.Release();
                Destroy(outputTexture);
                outputTexture = null;
            }
            if (maskTexture != null)
            {
                maskTexture.Release();
                Destroy(maskTexture);
                maskTexture = null;
            }
            if (depthTexture != null)
            {
                depthTexture.Release();
                Destroy(depthTexture);
                depthTexture = null;
            }
            if (normalTexture != null)
            {
                normalTexture.Release();
                Destroy(normalTexture);
                normalTexture = null;
            }
        }

        // ---------------------------------------------------------------
        // UI
        // ---------------------------------------------------------------
        public override void InitCustomUI()
        {
            VisualElement root = new VisualElement();

            // The slider is bound to currentBias. The MIDI callback maps its 0-to-1 input
            // linearly, so 0.5 gives a bias of 0, and writes through the property so the port
            // follows.
            Slider biasSlider = ModuleUIHelper.CreateSlider(currentBias, this, BiasMin, BiasMax);
            biasSlider.label = "Bias";
            biasSlider.showInputField = true;
            root.Add(biasSlider);
            RegisterMidiControl("bias", delegate (float normalized)
            {
                currentBias.Value = Mathf.Lerp(BiasMin, BiasMax, normalized);
            }, biasSlider);

            Slider softnessSlider = ModuleUIHelper.CreateSlider(currentSoftness, this, SoftnessMin, SoftnessMax);
            softnessSlider.label = "Softness";
            softnessSlider.showInputField = true;
            root.Add(softnessSlider);
            // A normalized 0.5 gives softness 0.5, since this range is already 0 to 1.
            RegisterMidiControl("softness", delegate (float normalized)
            {
                currentSoftness.Value = Mathf.Lerp(SoftnessMin, SoftnessMax, normalized);
            }, softnessSlider);

            // The keys use the shared MIDI slider helper over 0 to 0.3 and have no port to keep in
            // sync.
            AddMidiSlider(root, "Key A", currentKeyA, KeyMin, KeyMax, "keyA");
            AddMidiSlider(root, "Key B", currentKeyB, KeyMin, KeyMax, "keyB");

            GeneratedNode.AddContent(root);
        }

        public override void RefreshFromData()
        {
            // The data is null until OnInitializeDerivedModuleData or TryLoadModuleData has run,
            // and there is nothing to refresh before then.
            if (depthBlendData == null)
            {
                return;
            }
            ApplyDataToState(depthBlendData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws InvalidCastException if a different data type is passed. The live
            // property values overwrite the instance, which also becomes this module's data.
            depthBlendData = (DepthBlendModuleData)md;
            depthBlendData.bias = currentBias.Value;
            depthBlendData.softness = currentSoftness.Value;
            depthBlendData.keyA = currentKeyA.Value;
            depthBlendData.keyB = currentKeyB.Value;
            return depthBlendData;
        }

        protected override void OnModuleDestroy()
        {
            // GPU resources are freed first, then every input port is disposed; the UniRx
            // subscriptions were tied to this module through AddTo.
            ReleaseOutputs();
            if (material != null)
            {
                Destroy(material);
            }

            inputA.Dispose();
            inputB.Dispose();
            depthAInput.Dispose();
            depthBInput.Dispose();
            biasInput.Dispose();
            softnessInput.Dispose();
            normalAInput.Dispose();
            normalBInput.Dispose();
        }
    }
}
