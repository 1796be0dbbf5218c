/*
 * Reads the color of the input render texture at a UV position through an RTProbe and publishes
 * that color together with its weighted brightness. A probe request is issued on every third
 * frame. The latest result is passed to Publish on every frame, but Publish emits only values that
 * changed, so downstream receives roughly one event per change. Disconnecting the input publishes
 * black.
 */
using System;
using UniRx;
using UnityEngine;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Signal", "TextureSample", "Sample RT at UV → Color", 31, "TextureSample", false)]
    public class TextureSampleModule : Module
    {
        [Serializable]
        public class TextureSampleModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Defaults to the texture centre; Update clamps both coordinates to 0..1.
            /// </summary>
            public float u = 0.5f;
            public float v = 0.5f;
        }

        [SerializeField] private TextureSampleModuleData sampleData;
        [InputPort("In", "Render Texture", 0)]
        public RenderTextureInput inInput = new RenderTextureInput();
        [InputPort("U", "U", 1)]
        public FloatInput uInput = new FloatInput(isDelegateInput: true);
        [InputPort("V", "V", 2)]
        public FloatInput vInput = new FloatInput(isDelegateInput: true);
        [OutputPort("Color", "Sampled Color", 0)]
        public ColorOutput colorOutput = new ColorOutput();
        [OutputPort("Bright", "Brightness", 1)]
        public FloatOutput brightnessOutput = new FloatOutput();

        private RenderTexture inTex;
        /// <summary>
        /// Created in SetupEvent before the input subscription, and inTex can only become non-null
        /// through that subscription, so Update never reaches the probe while it is null.
        /// </summary>
        private RTProbe probe;

        /// <summary>
        /// publishedColor and publishedBrightness cache the last values sent; hasPublished forces
        /// the first call to emit both.
        /// </summary>
        private Color publishedColor;
        private float publishedBrightness;
        private bool hasPublished;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            sampleData = new TextureSampleModuleData();
            sampleData.moduleType = ModuleType.Normal;
            sampleData.moduleID = id;
            return sampleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out TextureSampleModuleData decoded))
            {
                sampleData = decoded;
                moduleData = sampleData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            probe = new RTProbe(1);
            inInput.OnRenderTextureChanged.Subscribe(rt => inTex = rt).AddTo(this);
            inInput.OnDisconnect.Subscribe(_ =>
            {
                inTex = null;
                // Black gives a brightness of 0, so both outputs change unless they were already
                // at those values.
                Publish(Color.black);
            }).AddTo(this);
            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (sampleData == null) return;
            uInput.Value = sampleData.u;
            vInput.Value = sampleData.v;
        }

        private void Update()
        {
            if (inTex == null) return;

            // A new probe request is issued only on frames where frameCount is divisible by 3.
            if (Time.frameCount % 3 == 0)
            {
                float u = Mathf.Clamp01(uInput.Value);
                float v = Mathf.Clamp01(vInput.Value);
                // Texel size in UV units; Max(1) avoids division by zero on a zero-sized texture.
                // A 256-wide texture gives 1/256 ≈ 0.0039.
                var texel = new Vector2(1f / Mathf.Max(1, inTex.width), 1f / Mathf.Max(1, inTex.height));
                // Shifts back by half a texel, so u=0.5 on a 256-wide texture gives an origin x of
                // 0.5 - 0.00195 ≈ 0.498.
                var origin = new Vector2(u - texel.x * 0.5f, v - texel.y * 0.5f);
                probe.Tick(inTex, texel, origin);
            }

            // Runs on every frame, including frames with no new probe request; Publish filters out
            // repeats.
            Publish(probe.Latest);
        }

        private void Publish(Color c)
        {
            // Luma weights of 0.299, 0.587 and 0.114: pure red gives 0.299, and white gives 1.0.
            float bright = c.r * 0.299f + c.g * 0.587f + c.b * 0.114f;
            // Color uses exact equality, so any change in any channel emits.
            if (!hasPublished || c != publishedColor)
            {
                publishedColor = c;
                colorOutput.OnNext(c);
            }
            // Brightness uses an approximate comparison, so tiny float drift does not produce
            // extra events.
            if (!hasPublished || !Mathf.Approximately(bright, publishedBrightness))
            {
                publishedBrightness = bright;
                brightnessOutput.OnNext(bright);
            }
            // Set after both checks so that the first call always emits both outputs.
            hasPublished = true;
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Throws if md is not a TextureSampleModuleData; u and v are saved unclamped.
            sampleData = (TextureSampleModuleData)md;
            sampleData.u = uInput.Value;
            sampleData.v = vInput.Value;
            return sampleData;
        }

        protected override void OnModuleDestroy()
        {
            // Null-conditional because the probe exists only after SetupEvent has run.
            probe?.Dispose();
        }
    }
}
