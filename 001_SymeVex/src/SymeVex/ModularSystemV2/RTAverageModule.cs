/*
 * Turns an incoming render texture into two signal outputs: its average color and that color's
 * brightness. The input port only stores the latest texture, and Update does the work. Every third
 * frame Update asks an RTProbe to shrink the texture and read it back. On each frame it then
 * passes the probe's last finished average to Publish. Publish is the only place that emits, and
 * it sends a value downstream only when it differs from the last one sent, so a still picture
 * produces no repeated events.
 */
using System;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;


namespace SymeVex.ModularSystemV2
{
    [NodeCategory(
        topCategory: "Signal",
        subCategory: "RTAverage",
        description: "RT average color/brightness → value",
        order: 30,
        shortTitle: "RTAverage"
    )]
    public class RTAverageModule : Module
    {
        [SerializeField]
        RTAverageModuleData averageData;

        [InputPort("In", "Render Texture", 0)]
        public RenderTextureInput inInput = new RenderTextureInput();

        [OutputPort("Color", "Average Color", 0)]
        public ColorOutput colorOutput = new ColorOutput();

        [OutputPort("Bright", "Brightness", 1)]
        public FloatOutput brightnessOutput = new FloatOutput();

        RenderTexture inTex;

        RTProbe probe;

        /// <summary>
        /// These hold the last values sent on each output. hasPublished forces the first Publish to
        /// emit both outputs, even if they equal the field defaults.
        /// </summary>
        Color publishedColor;
        float publishedBrightness;
        bool hasPublished;

        [Serializable]
        public class RTAverageModuleData : PolymorphicModuleData
        {
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            averageData = new RTAverageModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return averageData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out RTAverageModuleData derived))
            {
                averageData = derived;
                moduleData = averageData;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // The probe uses its default size, so each readback averages a 16×16 downscale of the
            // input.
            probe = new RTProbe();

            inInput.OnRenderTextureChanged
                .Subscribe(rt => inTex = rt)
                .AddTo(this);
            // Disconnecting clears the texture, which stops Update. It also pushes black once, so
            // downstream sees color black and brightness 0 instead of the last value.
            inInput.OnDisconnect
                .Subscribe(_ => { inTex = null; Publish(Color.black); })
                .AddTo(this);
        }

        private void Update()
        {
            if (inTex == null)
            {
                return;
            }

            // Sampling every third frame limits GPU readbacks. Tick also refuses while an earlier
            // readback is pending, so some of these frames start nothing.
            if (Time.frameCount % 3 == 0)
            {
                probe.Tick(inTex);
            }

            // This runs every frame, even without a new readback, and Publish filters out
            // unchanged values. Latest stays black until the first readback completes.
            Publish(probe.Latest);
        }

        private void Publish(Color c)
        {
            // This is a weighted sum using the Rec. 601 luma weights. For example, pure red
            // (1,0,0) gives 0.299 and white gives 1.0.
            float brightness = c.r * 0.299f + c.g * 0.587f + c.b * 0.114f;
            if (!hasPublished || c != publishedColor)
            {
                publishedColor = c;
                colorOutput.OnNext(c);
            }
            // Brightness is compared with Mathf.Approximately, so float noise does not cause it to
            // be re-sent.
            if (!hasPublished || !Mathf.Approximately(brightness, publishedBrightness))
            {
                publishedBrightness = brightness;
                brightnessOutput.OnNext(brightness);
            }
            hasPublished = true;
        }
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            averageData = (RTAverageModuleData)md;
            return averageData;
        }
        protected override void OnModuleDestroy()
        {
            // The null-conditional covers a probe that was never created because SetupEvent did
            // not run. Dispose frees the probe's render texture.
            probe?.Dispose();
        }
    }
}
