/*
 * Smears a source image along a flow field using two half-float accumulation textures that swap
 * roles each frame. Each frame, the source, the previous accumulation, the flow field, strength,
 * persistence and delta time go through one SRField pass into the other buffer, and the result is
 * copied into a separate published output texture. Strength (0–8) and persistence (0–1) live in
 * reactive properties that are mirrored to their float ports. Reset requests can come from the
 * trigger port, the button, MIDI, loading, a source disconnect or a size change. Each one only
 * sets a flag, and the next Update then reseeds both buffers from the current source. SetupEvent
 * must run before Update so that the material exists.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory(
        "Field",
        "Flow Smear",
        "Advects the previous frame along a flow field (paint-smear feedback)",
        5,
        "FlowSmear",
        false,
        null
    )]
    public class FlowSmearModule : Module
    {
        /// <summary>
        /// Pass index handed to Graphics.Blit to choose the SRField pass that renders the smear.
        /// </summary>
        private const int AdvectPass = 5;

        [SerializeField] private FlowSmearModuleData data;
        public readonly ReactiveProperty<float> currentStrength = new ReactiveProperty<float>(1f);
        public readonly ReactiveProperty<float> currentPersistence = new ReactiveProperty<float>(0.92f);

        private Material material;
        /// <summary>
        /// Two buffers alternate as read and write targets, so the pass never samples the texture
        /// it is drawing into. readFromA records which buffer holds the latest result.
        /// </summary>
        private RenderTexture accumulationA;
        private RenderTexture accumulationB;
        /// <summary>
        /// A separate output lets consumers keep one stable texture while A and B keep swapping.
        /// </summary>
        private RenderTexture outputTexture;
        private bool readFromA = true;
        /// <summary>
        /// This starts true, so the first frame with a source seeds the buffers before anything is
        /// smeared.
        /// </summary>
        private bool resetRequested = true;

        [InputPort(uniqueId: "Source", displayName: "Source", index: 0)]
        public RenderTextureInput source = new RenderTextureInput();

        [InputPort(uniqueId: "Flow", displayName: "Flow", index: 1)]
        public FlowFieldInput flowInput = new FlowFieldInput();

        [InputPort(uniqueId: "Strength", displayName: "Strength", index: 2)]
        public FloatInput strengthInput = new FloatInput(allowExternalInput: true);

        [InputPort(uniqueId: "Persistence", displayName: "Persistence", index: 3)]
        public FloatInput persistenceInput = new FloatInput(allowExternalInput: true);

        [InputPort(uniqueId: "Reset", displayName: "Reset", index: 4)]
        public TriggerInput reset = new TriggerInput(allowExternalInput: true);

        [OutputPort(uniqueId: "Out", displayName: "Out", index: 0)]
        public RenderTextureOutput output = new RenderTextureOutput();

        public RenderTexture OutputTexture => outputTexture;

        [Serializable]
        public class FlowSmearModuleData : PolymorphicModuleData
        {
            public float strength = 1f;
            public float persistence = 0.92f;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new FlowSmearModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!TryCast(baseData, rawJson, out FlowSmearModuleData loaded)) return false;
            data = loaded;
            Apply(data);
            moduleData = data;
            // Loading new settings also discards the accumulated history, so the next frame starts
            // again from the source.
            resetRequested = true;
            return true;
        }

        private void Apply(FlowSmearModuleData value)
        {
            // Saved values are clamped on load: a strength of 10 becomes 8, and a persistence of
            // -0.2 becomes 0.
            currentStrength.Value = Mathf.Clamp(value.strength, 0f, 8f);
            currentPersistence.Value = Mathf.Clamp01(value.persistence);
            strengthInput.Value = currentStrength.Value;
            persistenceInput.Value = currentPersistence.Value;
        }

        protected override void SetupEvent()
        {
            var shader = Resources.Load<Shader>("SRField");
            if (shader == null)
            {
                Debug.LogError("[FlowSmear] Resources/SRField shader was not found.");
            }
            else
            {
                material = new Material(shader);
            }

            // Port values are clamped into currentStrength. If clamping changed a value, the port
            // is rewritten so it shows the clamped number.
            strengthInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp(v, 0f, 8f);
                currentStrength.Value = clamped;
                if (!Mathf.Approximately(clamped, v)) strengthInput.Value = clamped;
            }).AddTo(this);
            currentStrength.Subscribe(v => strengthInput.Value = v).AddTo(this);

            // Persistence follows the same pattern, but its range is 0 to 1.
            persistenceInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp01(v);
                currentPersistence.Value = clamped;
                if (!Mathf.Approximately(clamped, v)) persistenceInput.Value = clamped;
            }).AddTo(this);
            currentPersistence.Subscribe(v => persistenceInput.Value = v).AddTo(this);

            // The trigger only sets the flag. Several triggers within one frame therefore produce
            // a single reseed in the next Update.
            reset.OnTriggerChanged.Subscribe(_ => resetRequested = true).AddTo(this);
            // Losing the source requests a reseed and blanks the output, since Update stops
            // drawing while there is no source.
            source.OnDisconnect.Subscribe(_ =>
            {
                resetRequested = true;
                ClearOutput();
            }).AddTo(this);
        }

        private void Update()
        {
            RenderTexture input = source.Value;
            // Without a source or material, nothing runs and the accumulation buffers stay as they
            // were.
            if (input == null || material == null) return;
            // This runs before the reset check because recreating the textures sets
            // resetRequested, so new buffers are seeded in the same frame.
            EnsureTextures(input.width, input.height);

            if (resetRequested)
            {
                // Both buffers get the source image, so whichever one is read next starts from the
                // current picture and not from undefined texture contents.
                Graphics.Blit(input, accumulationA);
                Graphics.Blit(input, accumulationB);
                resetRequested = false;
            }

            // With readFromA true, A is read and B is written; after the flip below, the next
            // frame reads B and writes A.
            RenderTexture src = readFromA ? accumulationA : accumulationB;
            RenderTexture dst = readFromA ? accumulationB : accumulationA;
            FlowField field = flowInput.Value;
            material.SetTexture("_AccumTex", src);
            // When no field is connected, the built-in black texture is bound, so the shader still
            // receives a valid flow texture.
            material.SetTexture("_FlowTex", field != null && field.Texture != null ? field.Texture : Texture2D.blackTexture);
            // Time.deltaTime changes every frame, so it is set on each Update and not once at
            // setup.
            material.SetFloat("_DeltaTime", Time.deltaTime);
            material.SetFloat("_Strength", currentStrength.Value);
            material.SetFloat("_Persistence", currentPersistence.Value);
            // The source is the blit's main texture, and the previous accumulation is bound
            // separately as _AccumTex. The combined result lands in dst.
            Graphics.Blit(input, dst, material, AdvectPass);
            // The flip must come after the render so that this frame's dst becomes the next
            // frame's src.
            readFromA = !readFromA;
            // Copying into the output means consumers see the newest frame through the same
            // texture object every time.
            Graphics.Blit(dst, outputTexture);
        }

        private void EnsureTextures(int width, int height)
        {
            // Only A is checked because all three textures are always created and released
            // together.
            if (accumulationA != null && accumulationA.width == width && accumulationA.height == height) return;
            ReleaseTextures();
            accumulationA = CreateTexture(width, height, RenderTextureFormat.ARGBHalf, "FlowSmear A");
            accumulationB = CreateTexture(width, height, RenderTextureFormat.ARGBHalf, "FlowSmear B");
            outputTexture = CreateTexture(width, height, RenderTextureFormat.ARGBHalf, "FlowSmear Output");
            // New buffers restart at A and are marked for seeding. The new output texture is
            // published once per recreation.
            readFromA = true;
            resetRequested = true;
            output.OnNext(outputTexture);
        }

        /// <summary>
        /// Shared factory: bilinear filtering, clamped edges, no depth buffer, and the texture is
        /// created on the GPU immediately.
        /// </summary>
        private static RenderTexture CreateTexture(int width, int height, RenderTextureFormat format, string name)
        {
            var texture = new RenderTexture(width, height, 0, format)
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
            if (outputTexture == null) return;
            var prev = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = prev;
        }

        public override void InitCustomUI()
        {
            var root = new VisualElement();

            var strengthSlider = ModuleUIHelper.CreateSlider(currentStrength, this, 0f, 8f);
            strengthSlider.label = "Strength";
            root.Add(strengthSlider);
            // MIDI 0 to 1 maps linearly onto the strength range, so 0.5 gives 4.
            RegisterMidiControl("strength", v => currentStrength.Value = Mathf.Lerp(0f, 8f, v), strengthSlider);

            var persistenceSlider = ModuleUIHelper.CreateSlider(currentPersistence, this, 0f, 1f);
            persistenceSlider.label = "Persistence";
            root.Add(persistenceSlider);
            // MIDI values are already in persistence's 0–1 range, so they are only clamped.
            RegisterMidiControl("persistence", v => currentPersistence.Value = Mathf.Clamp01(v), persistenceSlider);

            var resetButton = ModuleUIHelper.CreateButton("Reset", () => resetRequested = true);
            root.Add(resetButton);
            // A MIDI value above 0.5 counts as a press: 0.6 requests a reset and 0.4 is ignored.
            RegisterMidiControl("reset", v =>
            {
                if (v > 0.5f) resetRequested = true;
            }, resetButton);

            GeneratedNode.AddContent(root);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws if md is not this module's data type.
            data = (FlowSmearModuleData)md;
            data.strength = currentStrength.Value;
            data.persistence = currentPersistence.Value;
            return data;
        }

        private void ReleaseTextures()
        {
            ReleaseTexture(ref accumulationA);
            ReleaseTexture(ref accumulationB);
            ReleaseTexture(ref outputTexture);
        }

        /// <summary>
        /// The texture is taken by ref so the caller's field is set to null, and EnsureTextures
        /// then sees it as missing.
        /// </summary>
        private void ReleaseTexture(ref RenderTexture texture)
        {
            if (texture == null) return;
            texture.Release();
            UnityEngine.Object.Destroy(texture);
            texture = null;
        }

        protected override void OnModuleDestroy()
        {
            // All three render textures and the material are freed before the ports are disposed.
            ReleaseTextures();
            if (material != null) UnityEngine.Object.Destroy(material);
            source.Dispose();
            flowInput.Dispose();
            strengthInput.Dispose();
            persistenceInput.Dispose();
            reset.Dispose();
        }
    }
}
