/*
 * Builds a datamosh effect from a source texture. Each frame, shader pass 0 compares the source
 * with the previous source frame at the chosen block size and writes a motion texture at
 * one-eighth resolution. Pass 1 then combines the source, the current accumulation texture and
 * either those vectors or an override flow field, writing into the other accumulation texture, and
 * the two swap roles every frame. A reset, requested by keyframe, disable, load, resize or source
 * disconnect, copies the source into both accumulators and the previous frame so the smear starts
 * over. When the Motion output has connections, the motion texture is also scaled through a second
 * shader into a flow field.
 */
using System;
using Newtonsoft.Json;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Smears previous frames along estimated motion vectors.
    /// </summary>
    [NodeCategory("Record", "Datamosh", "Smears previous frames along estimated motion vectors", 6, "Datamosh", false, null)]
    public class DatamoshModule : Module
    {
        /// <summary>
        /// Each value is a pixel block size, sent to the shader as the float _BlockSize.
        /// </summary>
        public enum BlockSize
        {
            Small8 = 8,
            Medium16 = 16,
            Large32 = 32
        }

        [InputPort("Source", "Source", 0)]
        public RenderTextureInput source = new RenderTextureInput();
        [InputPort("Keyframe", "Keyframe", 1)]
        public TriggerInput keyframe = new TriggerInput(true);
        [InputPort("Amount", "Amount", 2)]
        public FloatInput amountInput = new FloatInput(true);
        [InputPort("Enable", "Enable", 3)]
        public BoolInput enableInput = new BoolInput(true);
        [InputPort("Motion Override", "MotionOverride", 4)]
        public FlowFieldInput motionOverride = new FlowFieldInput();

        [OutputPort("Out", "Out", 0)]
        public RenderTextureOutput output = new RenderTextureOutput();
        [OutputPort("Motion", "Motion", 1)]
        public FlowFieldOutput motionOutput = new FlowFieldOutput();

        /// <summary>
        /// Kept in 0..1 here and capped again at 0.97 when sent to the shader.
        /// </summary>
        public readonly ReactiveProperty<float> currentAmount = new ReactiveProperty<float>(0.8f);
        public readonly ReactiveProperty<BlockSize> currentBlockSize = new ReactiveProperty<BlockSize>(BlockSize.Medium16);
        /// <summary>
        /// Kept in 0..64; it scales both the shader's displacement and the motion output gain.
        /// </summary>
        public readonly ReactiveProperty<float> currentVectorScale = new ReactiveProperty<float>(8f);
        public readonly ReactiveProperty<int> currentSeed = new ReactiveProperty<int>(1);
        /// <summary>
        /// When false, Update copies the source straight to the output.
        /// </summary>
        public readonly ReactiveProperty<bool> currentEnabled = new ReactiveProperty<bool>(true);

        [Serializable]
        public class DatamoshModuleData : PolymorphicModuleData
        {
            public float amount = 0.8f;
            public BlockSize blockSize = BlockSize.Medium16;
            public float vectorScale = 8f;
            public int seed = 1;
            public bool enabled = true;
        }

        [SerializeField] private DatamoshModuleData data;

        /// <summary>
        /// Pass index of the SRField material that scales motion into the flow-field output.
        /// </summary>
        private const int FieldScalePass = 2;

        private Material material;
        private Material fieldMaterial;
        /// <summary>
        /// Last source frame, compared with the current one to get motion.
        /// </summary>
        private RenderTexture previousTexture;
        /// <summary>
        /// One-eighth-resolution, two-channel half-float motion from pass 0.
        /// </summary>
        private RenderTexture motionTexture;
        /// <summary>
        /// Scaled copy of the motion texture, wrapped and published as the Motion output.
        /// </summary>
        private RenderTexture motionFieldTexture;
        /// <summary>
        /// The two accumulators are ping-ponged so a pass never reads and writes the same texture.
        /// </summary>
        private RenderTexture accumulationA;
        private RenderTexture accumulationB;
        private RenderTexture outputTexture;
        /// <summary>
        /// Picks which accumulator is read this frame; it flips after each pass.
        /// </summary>
        private bool readFromA = true;
        /// <summary>
        /// Starts true so the first frame with a source seeds every texture.
        /// </summary>
        private bool resetRequested = true;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new DatamoshModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                seed = NewSeed()
            };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out DatamoshModuleData typed))
            {
                return false;
            }

            data = typed;
            Apply(data);
            moduleData = data;
            // A reset is requested so old accumulated frames do not carry into the loaded
            // settings.
            resetRequested = true;
            return true;
        }

        private void Apply(DatamoshModuleData value)
        {
            currentAmount.Value = Mathf.Clamp01(value.amount);
            // Enum.IsDefined rejects saved numbers outside the enum; a saved 12 falls back to
            // Medium16.
            currentBlockSize.Value = Enum.IsDefined(typeof(BlockSize), value.blockSize) ? value.blockSize : BlockSize.Medium16;
            currentVectorScale.Value = Mathf.Clamp(value.vectorScale, 0f, 64f);
            currentSeed.Value = value.seed;
            currentEnabled.Value = value.enabled;

            amountInput.Value = currentAmount.Value;
            enableInput.Value = currentEnabled.Value;
        }

        protected override void SetupEvent()
        {
            // Without this shader the material stays null and Update returns at once, so nothing
            // is rendered.
            Shader shader = Resources.Load<Shader>("Datamosh");
            if (shader == null)
            {
                Debug.LogError("[Datamosh] Resources/Datamosh shader was not found.");
            }
            else
            {
                material = new Material(shader);
            }

            // Without this shader only the Motion output is skipped; the main effect still runs.
            Shader fieldShader = Resources.Load<Shader>("SRField");
            if (fieldShader == null)
            {
                Debug.LogError("[Datamosh] Resources/SRField shader was not found.");
            }
            else
            {
                fieldMaterial = new Material(fieldShader);
            }

            amountInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp01(v);
                currentAmount.Value = clamped;
                // Writes the clamped amount back to the port only when it differs, so the next
                // notification is already in range.
                if (!Mathf.Approximately(clamped, v))
                {
                    amountInput.Value = clamped;
                }
            }).AddTo(this);
            // Reflects UI and MIDI amount changes on the input port.
            currentAmount.Subscribe(v => amountInput.Value = v).AddTo(this);

            enableInput.OnBoolChanged.Subscribe(v => currentEnabled.Value = v).AddTo(this);
            currentEnabled.Subscribe(v =>
            {
                // The equality check stops the port and property from notifying each other in a
                // loop.
                if (enableInput.Value != v)
                {
                    enableInput.Value = v;
                }

                if (!v)
                {
                    // Turning the effect off requests a reset, so turning it back on starts from a
                    // clean frame.
                    resetRequested = true;
                }
            }).AddTo(this);

            currentVectorScale.Subscribe(v =>
            {
                float clamped = Mathf.Clamp(v, 0f, 64f);
                if (!Mathf.Approximately(clamped, v))
                {
                    // Re-sets the property with the clamped value, which passes unchanged on the
                    // next notification.
                    currentVectorScale.Value = clamped;
                }
            }).AddTo(this);

            // A keyframe trigger wipes the smear at the next Update.
            keyframe.OnTriggerChanged.Subscribe(_ => resetRequested = true).AddTo(this);
            source.OnDisconnect.Subscribe(_ =>
            {
                // After a disconnect the output goes black, motion is zeroed and the next source
                // starts fresh.
                resetRequested = true;
                ClearOutput();
                ClearMotionField();
            }).AddTo(this);
        }

        private void Update()
        {
            RenderTexture currentSource = source.Value;
            // With no source or no material the output keeps whatever it last held.
            if (currentSource == null || material == null)
            {
                return;
            }

            EnsureTextures(currentSource.width, currentSource.height);

            if (!currentEnabled.Value)
            {
                // Bypass keeps the output live and requests a reset each frame for the moment it
                // is re-enabled.
                Graphics.Blit(currentSource, outputTexture);
                ClearMotionField();
                resetRequested = true;
                return;
            }

            if (resetRequested)
            {
                // Seeding all three from the same frame gives zero motion and no smear on the
                // first pass.
                Graphics.Blit(currentSource, accumulationA);
                Graphics.Blit(currentSource, accumulationB);
                Graphics.Blit(currentSource, previousTexture);
                resetRequested = false;
            }

            material.SetTexture("_PreviousTex", previousTexture);
            material.SetFloat("_BlockSize", (int)currentBlockSize.Value);
            // Pass 0 writes into the one-eighth-size motion texture.
            Graphics.Blit(currentSource, motionTexture, material, 0);
            // The field is computed only while something is connected to Motion; Port can be null
            // before the node exists.
            if (fieldMaterial != null && motionOutput.Port != null && motionOutput.Port.Connections.Count > 0)
            {
                // Turns per-frame motion into a per-second rate; scale 8 at 60 fps (0.0167 s)
                // gives a gain near 480, and the 0.001 floor caps it at 8000 for a scale of 8.
                fieldMaterial.SetFloat("_Gain", currentVectorScale.Value / Mathf.Max(Time.deltaTime, 0.001f));
                fieldMaterial.SetFloat("_RotateRad", 0f);
                Graphics.Blit(motionTexture, motionFieldTexture, fieldMaterial, FieldScalePass);
            }

            RenderTexture readTexture = readFromA ? accumulationA : accumulationB;
            RenderTexture writeTexture = readFromA ? accumulationB : accumulationA;
            material.SetTexture("_AccumTex", readTexture);
            FlowField overrideField = motionOverride.Value;
            bool useOverrideVectors = overrideField != null && overrideField.Texture != null;
            // A connected flow field with a texture replaces the estimated motion.
            material.SetTexture("_MotionTex", useOverrideVectors ? overrideField.Texture : motionTexture);
            // The 0.97 cap keeps some of the current source in every pass even at amount 1.
            material.SetFloat("_Amount", Mathf.Min(currentAmount.Value, 0.97f));
            // Override vectors are multiplied by deltaTime, the reverse of the gain above; scale 8
            // at 0.0167 s gives about 0.13, while estimated motion uses the scale as is.
            material.SetFloat("_VectorScale", useOverrideVectors ? currentVectorScale.Value * Time.deltaTime : currentVectorScale.Value);
            material.SetFloat("_Seed", currentSeed.Value);
            Graphics.Blit(currentSource, writeTexture, material, 1);

            // Flipping after the write makes the next frame read what was just written.
            readFromA = !readFromA;
            Graphics.Blit(writeTexture, outputTexture);
            // Stored after both passes so the next frame's motion compares against this frame.
            Graphics.Blit(currentSource, previousTexture);
        }

        private void EnsureTextures(int width, int height)
        {
            // All textures are created together, so checking one of them is enough.
            if (previousTexture != null && previousTexture.width == width && previousTexture.height == height)
            {
                return;
            }

            ReleaseTextures();
            previousTexture = CreateTexture(width, height, RenderTextureFormat.ARGB32, "Datamosh Previous");
            accumulationA = CreateTexture(width, height, RenderTextureFormat.ARGB32, "Datamosh A");
            accumulationB = CreateTexture(width, height, RenderTextureFormat.ARGB32, "Datamosh B");
            // Integer division floors and Max keeps at least 1 pixel; 1920x1080 gives 240x135, and
            // 4x4 gives 1x1.
            motionTexture = CreateTexture(Mathf.Max(1, width / 8), Mathf.Max(1, height / 8), RenderTextureFormat.RGHalf, "Datamosh Motion");
            motionFieldTexture = CreateTexture(Mathf.Max(1, width / 8), Mathf.Max(1, height / 8), RenderTextureFormat.RGHalf, "Datamosh Motion Field");
            outputTexture = CreateTexture(width, height, RenderTextureFormat.ARGB32, "Datamosh Output");
            // New textures hold no history, so the ping-pong restarts and a reset is requested to
            // seed them.
            readFromA = true;
            resetRequested = true;
            // Downstream modules are handed the new output texture and a new flow field that wraps
            // the new motion field texture.
            output.OnNext(outputTexture);
            motionOutput.OnNext(new FlowField(motionFieldTexture));
        }

        private static RenderTexture CreateTexture(int width, int height, RenderTextureFormat format, string name)
        {
            RenderTexture texture = new RenderTexture(width, height, 0, format)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = name
            };
            texture.Create();
            return texture;
        }

        private void ClearOutput()
        {
            if (outputTexture == null)
            {
                return;
            }

            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = previous;
        }

        private void ClearMotionField()
        {
            if (motionFieldTexture == null)
            {
                return;
            }

            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = motionFieldTexture;
            // Color.clear writes all-zero channels, unlike the black used for the colour output.
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = previous;
        }

        private void ReleaseTextures()
        {
            ReleaseTexture(ref previousTexture);
            ReleaseTexture(ref motionTexture);
            ReleaseTexture(ref motionFieldTexture);
            ReleaseTexture(ref accumulationA);
            ReleaseTexture(ref accumulationB);
            ReleaseTexture(ref outputTexture);
        }

        /// <summary>
        /// Taking the field by ref lets this set the field itself to null after destroying it.
        /// </summary>
        private void ReleaseTexture(ref RenderTexture texture)
        {
            if (texture == null)
            {
                return;
            }

            texture.Release();
            Destroy(texture);
            texture = null;
        }

        public override void InitCustomUI()
        {
            var container = new VisualElement();

            var blockEnum = ModuleUIHelper.CreateEnumDropdown<BlockSize>(currentBlockSize, this);
            container.Add(blockEnum);

            var enableToggle = ModuleUIHelper.CreateToggle(currentEnabled, this, "Enable");
            container.Add(enableToggle);
            // MIDI values above 0.5 enable the effect; values at or below 0.5 disable it.
            RegisterMidiControl("enable", v => currentEnabled.Value = v > 0.5f, enableToggle);

            var amountSlider = ModuleUIHelper.CreateSlider(currentAmount, this, 0f, 1f);
            amountSlider.label = "Amount";
            amountSlider.showInputField = true;
            container.Add(amountSlider);
            RegisterMidiControl("amount", v => currentAmount.Value = Mathf.Clamp01(v), amountSlider);

            container.Add(new Label("Vector Scale"));
            container.Add(ModuleUIHelper.CreateFloatField(currentVectorScale, this, "F2"));

            container.Add(new Label("Seed"));
            container.Add(ModuleUIHelper.CreateIntField(currentSeed, this));

            // The button and MIDI values above 0.5 request a reset the same way the keyframe input
            // does.
            var keyframeButton = ModuleUIHelper.CreateButton("Keyframe", () => resetRequested = true);
            container.Add(keyframeButton);
            RegisterMidiControl("keyframe", v => { if (v > 0.5f) resetRequested = true; }, keyframeButton);

            GeneratedNode.AddContent(container);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Copies the live settings into the supplied data object and keeps it as this module's
            // data.
            data = (DatamoshModuleData)md;
            data.amount = currentAmount.Value;
            data.blockSize = currentBlockSize.Value;
            data.vectorScale = currentVectorScale.Value;
            data.seed = currentSeed.Value;
            data.enabled = currentEnabled.Value;
            return data;
        }

        protected override void OnModuleDestroy()
        {
            // Frees every render texture, destroys both materials and disposes the input ports.
            ReleaseTextures();
            if (material != null)
            {
                Destroy(material);
            }
            if (fieldMaterial != null)
            {
                Destroy(fieldMaterial);
            }
            source.Dispose();
            keyframe.Dispose();
            amountInput.Dispose();
            enableInput.Dispose();
            motionOverride.Dispose();
        }
    }
}
