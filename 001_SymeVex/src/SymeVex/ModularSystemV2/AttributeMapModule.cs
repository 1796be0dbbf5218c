/*
 * Copies the incoming point cloud every frame and rewrites one chosen attribute per point: scale,
 * color, Y rotation, Y position or time offset. A per-point weight comes from one of five modes,
 * is scaled by the clamped T, and is mapped into the Min–Max range with a linear interpolation.
 * The same output cloud is pushed downstream once in SetupEvent and then refilled in place by
 * Update, so consumers see new values through that one reference. Enum choices are saved as ints
 * and clamped back into range whenever data is applied.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;
using SymeVex.Render3D;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory
    (
        category: "3D",
        moduleTitle: "Attribute",
        description: "Write point weight (or a float) into an attribute: size / color / rotation / height",
        priority: 33,
        defaultName: "AttributeMap"
    )]
    public class AttributeMapModule : Module
    {
        public enum TargetAttr { UniformScale, ColorGradient, RotationY, PositionY, TimeOffset }
        public enum WeightMode { Uniform, IndexRamp, DistanceFromOrigin, Random, Points }

        [Serializable]
        public class AttributeMapModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Stored as an int rather than the enum; ApplyDataToWrappers clamps it, so an
            /// out-of-range saved value falls back to the nearest end of the enum.
            /// </summary>
            public int target = (int)TargetAttr.UniformScale;
            public int weight = (int)WeightMode.Points;
            public float t = 1f;
            public float min = 0.5f;
            public float max = 2f;
            public Color colorA = Color.white;
            public Color colorB = new Color(1f, 0.3f, 0.1f);
        }

        [SerializeField] AttributeMapModuleData mapData;
        VisualElement previewContainer;
        MiniPreviewRenderer preview;

        [InputPort("Points", "PointCloud", priority: 0)]
        public PointCloudInput pointsInput = new PointCloudInput();

        [InputPort("T", "T", priority: 1)]
        public FloatInput tInput = new FloatInput(true);

        [InputPort("Min", "Min", priority: 2)]
        public FloatInput minInput = new FloatInput(true);

        [InputPort("Max", "Max", priority: 3)]
        public FloatInput maxInput = new FloatInput(true);

        [InputPort("Color A", "ColorA", priority: 4)]
        public ColorInput colorAInput = new ColorInput(true);

        [InputPort("Color B", "ColorB", priority: 5)]
        public ColorInput colorBInput = new ColorInput(true);

        [OutputPort("Points", "PointCloud", priority: 0)]
        public PointCloudOutput pointsOutput = new PointCloudOutput();

        [Endpoint("target", "Target")]
        public ReactiveProperty<TargetAttr> currentTarget = new ReactiveProperty<TargetAttr>(TargetAttr.UniformScale);

        [Endpoint("weight", "Weight")]
        public ReactiveProperty<WeightMode> currentWeight = new ReactiveProperty<WeightMode>(WeightMode.Points);

        /// <summary>
        /// One instance for the module's whole life; Update refills it rather than replacing it,
        /// which keeps the reference published in SetupEvent valid.
        /// </summary>
        readonly PointCloud output = new PointCloud();

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            mapData = new AttributeMapModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return mapData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out AttributeMapModuleData loaded))
            {
                mapData = loaded;
                // Points the base moduleData at the loaded object too, so later saves and this
                // module share one instance.
                moduleData = mapData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            ApplyDataToWrappers();
            // Published once; later frames reach consumers only because Update mutates this same
            // object.
            pointsOutput.OnNext(output);
        }

        void ApplyDataToWrappers()
        {
            if (mapData == null) return;
            // Clamping maps, for example, a saved 9 to TimeOffset and -1 to UniformScale instead
            // of producing an undefined enum value.
            currentTarget.Value = (TargetAttr)Mathf.Clamp(mapData.target, 0, (int)TargetAttr.TimeOffset);
            currentWeight.Value = (WeightMode)Mathf.Clamp(mapData.weight, 0, (int)WeightMode.Points);
            tInput.Value = mapData.t;
            minInput.Value = mapData.min;
            maxInput.Value = mapData.max;
            colorAInput.Value = mapData.colorA;
            colorBInput.Value = mapData.colorB;
        }

        /// <summary>
        /// Gives the same pseudo-random weight for the same index on every frame, so Random mode
        /// does not flicker; the 24-bit mask divided by 16777215 keeps the result in [0, 1].
        /// </summary>
        static float Hash01(int i)
        {
            unchecked
            {
                uint h = (uint)i * 374761393u + 1442695040u;
                h = (h ^ (h >> 13)) * 1274126177u;
                h = (h ^ (h >> 16)) & 0xFFFFFFu;
                return h / 16777215f;
            }
        }

        void Update()
        {
            PointCloud input = pointsInput.Value;
            if (input == null || input.Count == 0)
            {
                // An empty or missing input only zeroes the count; the attribute arrays are left
                // as they were.
                output.Count = 0;
                return;
            }

            // Starting from a fresh copy each frame means the multiply and add steps below apply
            // once, not cumulatively across frames.
            output.CopyFrom(input);

            // Only T is clamped; Min and Max are not, so Min greater than Max simply inverts the
            // mapping.
            float t = Mathf.Clamp01(tInput.Value);
            float min = minInput.Value;
            float max = maxInput.Value;
            TargetAttr target = currentTarget.Value;
            WeightMode weightMode = currentWeight.Value;
            Vector4 colA = colorAInput.Value;
            Vector4 colB = colorBInput.Value;

            float maxDist = 1f;
            if (weightMode == WeightMode.DistanceFromOrigin)
            {
                float maxSq = 0f;
                for (int i = 0; i < output.Count; i++)
                    maxSq = Mathf.Max(maxSq, output.Positions[i].sqrMagnitude);
                // The 1e-6 floor keeps the divisor above zero when every point sits at the origin:
                // maxDist becomes 0.001 and every weight 0.
                maxDist = Mathf.Sqrt(Mathf.Max(1e-6f, maxSq));
            }

            for (int i = 0; i < output.Count; i++)
            {
                float wt;
                switch (weightMode)
                {
                    case WeightMode.IndexRamp:
                        // With 5 points, indices 0, 2 and 4 get 0, 0.5 and 1; a single point gets
                        // 1 instead of dividing by zero.
                        wt = output.Count > 1 ? (float)i / (output.Count - 1) : 1f; break;
                    case WeightMode.DistanceFromOrigin:
                        wt = output.Positions[i].magnitude / maxDist; break;
                    case WeightMode.Random:
                        wt = Hash01(i); break;
                    case WeightMode.Points:
                        // Weights are read from the input cloud, and a cloud without weights
                        // counts as full weight.
                        wt = (input.HasWeight ? input.Weight[i] : 1f); break;
                    default:
                        wt = 1f; break;
                }

                // Example: t 0.5, weight 0.8, Min 0.5, Max 2 gives w 0.4 and val 0.5 + 1.5 × 0.4 =
                // 1.1.
                float w = t * wt;
                float val = Mathf.Lerp(min, max, w);
                switch (target)
                {
                    case TargetAttr.UniformScale:
                        // Multiplies the existing scale, with a 0.001 floor so a negative or zero
                        // Min cannot collapse or flip the point.
                        output.Scales[i] *= Mathf.Max(0.001f, val);
                        break;
                    case TargetAttr.ColorGradient:
                        // Color blends by w directly, so Min and Max have no effect on this
                        // target.
                        output.Colors[i] = Vector4.Lerp(colA, colB, w);
                        break;
                    case TargetAttr.RotationY:
                        // val is scaled by 360 and added to the Y component: val 0.25 adds 90.
                        output.Rotations[i] += new Vector3(0, val * 360f, 0);
                        break;
                    case TargetAttr.PositionY:
                        output.Positions[i] += new Vector3(0, val, 0);
                        break;
                    case TargetAttr.TimeOffset:
                        // The mapped value is clamped so a wide Min–Max range still yields an
                        // offset within [0, 1].
                        output.TimeOffset[i] = Mathf.Clamp01(val);
                        break;
                }
            }
        }

        public override void InitCustomUI()
        {
            EnumField targetDD = ModuleUIHelper.CreateEnumDropdown<TargetAttr>(currentTarget, this);
            GeneratedNode.AddContent(targetDD);
            ControlEndpointAnchors.Register(this, "target", targetDD);

            EnumField weightDD = ModuleUIHelper.CreateEnumDropdown<WeightMode>(currentWeight, this);
            GeneratedNode.AddContent(weightDD);
            ControlEndpointAnchors.Register(this, "weight", weightDD);

            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        void LateUpdate()
        {
            // Preview work runs only after InitCustomUI has built the container and only when the
            // preview helper asks for a tick; the renderer is created lazily on first use.
            if (previewContainer == null || !NodePreviewUI.ShouldTick(this)) return;
            if (preview == null) preview = new MiniPreviewRenderer();
            preview.RenderPoints(output, 0.3f);
            NodePreviewUI.SetTexture(previewContainer, preview.Texture);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        /// <summary>
        /// Writes the live port and dropdown values into the given data object and adopts it as
        /// this module's data.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            mapData = (AttributeMapModuleData)md;
            mapData.target = (int)currentTarget.Value;
            mapData.weight = (int)currentWeight.Value;
            mapData.t = tInput.Value;
            mapData.min = minInput.Value;
            mapData.max = maxInput.Value;
            mapData.colorA = colorAInput.Value;
            mapData.colorB = colorBInput.Value;
            return mapData;
        }

        protected override void OnModuleDestroy()
        {
            // The renderer may never have been created if no preview was ever drawn.
            preview?.Dispose();
        }
    }
}
