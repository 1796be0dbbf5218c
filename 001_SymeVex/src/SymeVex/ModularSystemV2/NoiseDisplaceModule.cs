/*
 * Displaces each point of an incoming point cloud by animated 3D Perlin noise every frame, and
 * recolors it by how far it moved. Settings live in NoiseDisplaceModuleData. Initializing or
 * loading stores that object, ApplyDataToWrappers pushes its values into the input wrappers, and
 * GetDerivedModuleData writes the wrapper values back for saving. SetupEvent publishes the single
 * owned output cloud once, and Update then rewrites that same instance in place, so downstream
 * nodes see new positions without a new publish. When the node UI has a preview container, Update
 * also draws the result into a preview renderer that is created on first use.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Lasp;
using SymeVex;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

namespace SymeVex.ModularSystemV2
{
    //ノード名に一致させて自動生成されるModule

    [UIToolkit.NodeCategory("3D", "NoiseDisplace", "Displace points by noise (per-frame)", 12, "NoiseDisplace", false, null)]
    public class NoiseDisplaceModule : Module
    {
        /// <summary>
        /// Persisted settings. On load the same object is also assigned to the base moduleData, so
        /// both fields refer to one instance.
        /// </summary>
        [SerializeField]
        private NoiseDisplaceModuleData noiseData;

        // ----------------------------- Input Ports ------------------------

        [UIToolkit.InputPort("Points", "PointCloud", 0)]
        public PointCloudInput pointsInput = new PointCloudInput();
        [UIToolkit.InputPort("Amount", "Amount", 1)]
        public FloatInput amountInput = new FloatInput(true);
        [UIToolkit.InputPort("Scale", "Scale", 2)]
        public FloatInput scaleInput = new FloatInput(true);
        [UIToolkit.InputPort("Speed", "Speed", 3)]
        public FloatInput speedInput = new FloatInput(true);
        [UIToolkit.InputPort("Color A", "ColorA", 4)]
        public ColorInput colorAInput = new ColorInput(true);
        [UIToolkit.InputPort("Color B", "ColorB", 5)]
        public ColorInput colorBInput = new ColorInput(true);


        // ----------------------------- Output Ports ------------------------
        [UIToolkit.OutputPort("Points", "PointCloud", 0)]
        public PointCloudOutput pointsOutput = new PointCloudOutput();

        // ----------------------------- Private Variables ------------------------
        private readonly Render3D.PointCloud output = new Render3D.PointCloud();
        /// <summary>
        /// Accumulated noise time that grows by deltaTime times Speed, so Speed 0 freezes the
        /// pattern and a negative Speed runs it backward.
        /// </summary>
        private float time;

        // ------------------------------ Init and Save Module ------------------------

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // A fresh node takes the defaults declared in NoiseDisplaceModuleData, such as amount
            // 1 and scale 0.15.
            noiseData = new NoiseDisplaceModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return noiseData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // On success the loaded data replaces both the derived field and the base moduleData,
            // and its values then flow into the inputs. On failure nothing changes and false is
            // returned to the caller.
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out NoiseDisplaceModuleData data))
            {
                noiseData = data;
                moduleData = noiseData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // Stored values reach the inputs before the output is published, so the first Update
            // already reads the saved settings.
            ApplyDataToWrappers();
            pointsOutput.OnNext(output); // 空でもポートを乗っ取り #CONTRACT
        }

        private void ApplyDataToWrappers()
        {
            // Guards against a call before initialization or load has set the data; the wrappers
            // then keep their current values.
            if (noiseData == null) return;

            amountInput.Value = noiseData.amount;
            scaleInput.Value = noiseData.scale;
            speedInput.Value = noiseData.speed;
            colorAInput.Value = noiseData.colorA;
            colorBInput.Value = noiseData.colorB;
        }

        // ------------------------------ Update Functions ------------------------

        private void Update()
        {
            var input = pointsInput.Value;
            // A missing or empty input sets the output count to zero, so last frame's points are
            // not left visible downstream.
            if (input == null || input.Count == 0)
            {
                output.Count = 0;
                return;
            }

            time += Time.deltaTime * speedInput.Value;
            float amount = amountInput.Value;
            // Positions are multiplied by this before sampling, so larger values give finer noise.
            // The floor stops zero or negative input from mapping every point to the same sample.
            float scale = Mathf.Max(0.0001f, scaleInput.Value);
            Vector4 cA = colorAInput.Value;
            Vector4 cB = colorBInput.Value;

            // The loop below writes only into output's arrays, never into input's.
            output.CopyFrom(input);

            for (int i = 0; i < output.Count; i++)
            {
                Vector3 p = output.Positions[i] * scale;
                // ノイズ干渉縞を消すため、成分ごとにオフセット(13.7/57.3/91.1)を加えて独立化
                float nx = Mathf.PerlinNoise(p.y + time, p.z + 13.7f) - 0.5f;
                float ny = Mathf.PerlinNoise(p.z + time, p.x + 57.3f) - 0.5f;
                float nz = Mathf.PerlinNoise(p.x + time, p.y + 91.1f) - 0.5f;
                // PerlinNoise returns roughly 0..1, so after subtracting 0.5 and scaling by
                // amount*2 each axis moves about -amount..amount. For example, amount 1 and a
                // sample of 0.8 move that axis by +0.6.
                Vector3 offset = new Vector3(nx, ny, nz) * (amount * 2f);
                output.Positions[i] += offset;

                // 変位量を "amount 基準の正規化値" で 0..1 に正規化して色補間
                float t = amount > 0.0001f ? Mathf.Clamp01(offset.magnitude / amount) : 0f;
                // The offset length can exceed amount (up to about amount·√3 on a diagonal), which
                // is why the ratio is clamped. For amount 1 and offset (0.3, 0.4, 0) the length is
                // 0.5, so the color is halfway from A to B. Amount at or below 0.0001, including
                // negatives, always gives colorA.
                output.Colors[i] = Vector4.Lerp(cA, cB, t);
            }

            // The preview is drawn only when InitCustomUI has built a container and ShouldTick
            // allows it this frame. The renderer is created lazily on the first tick that needs
            // it.
            if (previewContainer != null && Render3D.NodePreviewUI.ShouldTick(this))
            {
                if (preview == null) preview = new Render3D.MiniPreviewRenderer();
                preview.RenderPoints(output, 0.3f);
                Render3D.NodePreviewUI.SetTexture(previewContainer, preview.Texture);
            }
        }

        // ------------------------------ Preview ------------------------

        private VisualElement previewContainer;
        private Render3D.MiniPreviewRenderer preview;

        public override void InitCustomUI()
        {
            previewContainer = Render3D.NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        protected override void OnModuleDestroy()
        {
            // The null-conditional covers a preview that was never created because no tick ever
            // rendered it.
            preview?.Dispose();
        }


        public override void RefreshFromData() => ApplyDataToWrappers();

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws InvalidCastException if md is another data type. Rebinding the field
            // keeps it pointing at the object that is being saved.
            noiseData = (NoiseDisplaceModuleData)md;

            noiseData.amount = amountInput.Value;
            noiseData.scale = scaleInput.Value;
            noiseData.speed = speedInput.Value;
            noiseData.colorA = colorAInput.Value;
            noiseData.colorB = colorBInput.Value;

            return noiseData;
        }

        // Module data class for persistence
        [Serializable]
        public class NoiseDisplaceModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// These defaults apply to newly created nodes, and to any field that is absent from
            /// loaded data.
            /// </summary>
            public float amount = 1.0f;
            public float scale = 0.15f;
            public float speed = 1.0f;
            public Color colorA = new Color(0.1f, 0.4f, 1.0f);
            public Color colorB = new Color(1.0f, 0.2f, 0.6f);
        }
    }
}
