/*
 * Finds the brightest pixel of an incoming render texture and sends its normalized position and
 * brightness to three float outputs. An RTProbe reads a 32×32 sample every third frame, and its
 * raw-data callback scans that sample and stores the result in the latest* fields. Update calls
 * Publish every frame, which sends a value only when it differs from the last one sent.
 * Disconnecting resets to the centre with zero brightness and publishes at once, because Update
 * does nothing while no texture is held.
 */
using System;
using UniRx;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Signal", "Brightest Point", "Brightest point position → values", 31, "BrightestPoint")]
    public class BrightestPointModule : Module
    {
        private const int ProbeSize = 32;

        [InputPort("In", "In", 0)]
        public RenderTextureInput inInput = new();
        [OutputPort("X", "X", 0)]
        public FloatOutput xOutput = new();
        [OutputPort("Y", "Y", 1)]
        public FloatOutput yOutput = new();
        [OutputPort("Bright", "Brightness", 2)]
        public FloatOutput brightnessOutput = new();

        [SerializeField] private BrightestPointModuleData pointData;

        [Serializable]
        public class BrightestPointModuleData : PolymorphicModuleData { }

        private RenderTexture inTex;
        private RTProbe probe;
        private float latestX = 0.5f;
        private float latestY = 0.5f;
        private float latestBrightness;
        /// <summary>
        /// Starting at -1, outside the 0..1 range the values take, makes the first Publish send all
        /// three outputs.
        /// </summary>
        private float publishedX = -1f;
        private float publishedY = -1f;
        private float publishedBrightness = -1f;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            pointData = new BrightestPointModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return pointData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast<BrightestPointModuleData>(baseData, rawJson, out var d)) return false;
            pointData = d;
            moduleData = pointData;
            return true;
        }

        protected override void SetupEvent()
        {
            probe = new RTProbe(ProbeSize);
            probe.OnRawData += (data, size) =>
            {
                int maxIndex = 0;
                // Starting below zero lets even an all-black sample pick a pixel, and the strict >
                // below keeps the first of several equal maxima.
                int maxBrightness = -1;
                for (int i = 0; i < data.Length; i++)
                {
                    // The weights sum to 1000, so with channels in 0..255 the score peaks at
                    // 255000, which the division below maps into 0..1.
                    int b = data[i].r * 299 + data[i].g * 587 + data[i].b * 114;
                    if (b > maxBrightness) { maxBrightness = b; maxIndex = i; }
                }
                // Row-major index to pixel centre in 0..1: with size 32 and maxIndex 100, x = (4 +
                // 0.5) / 32 = 0.140625 and y = (3 + 0.5) / 32 = 0.109375.
                latestX = (maxIndex % size + 0.5f) / size;
                latestY = (maxIndex / size + 0.5f) / size;
                latestBrightness = maxBrightness / 255000f;
            };

            inInput.OnRenderTextureChanged.Subscribe(rt => inTex = rt).AddTo(this);
            inInput.OnDisconnect.Subscribe(_ =>
            {
                inTex = null;
                latestX = 0.5f; latestY = 0.5f; latestBrightness = 0f;
                Publish();
            }).AddTo(this);
        }

        private void Update()
        {
            if (inTex == null) return;
            if (Time.frameCount % 3 == 0)
                probe.Tick(inTex);
            Publish();
        }

        private void Publish()
        {
            if (!Mathf.Approximately(latestX, publishedX)) { publishedX = latestX; xOutput.OnNext(latestX); }
            if (!Mathf.Approximately(latestY, publishedY)) { publishedY = latestY; yOutput.OnNext(latestY); }
            if (!Mathf.Approximately(latestBrightness, publishedBrightness))
            { publishedBrightness = latestBrightness; brightnessOutput.OnNext(latestBrightness); }
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            pointData = (BrightestPointModuleData)md;
            return pointData;
        }

        protected override void OnModuleDestroy()
        {
            probe?.Dispose();
            inInput.Dispose();
        }
    }
}
