/*
 * Applies a uniform scale, an Euler rotation and a translation about a pivot to each point of an
 * incoming point cloud, and writes the result into one output buffer that is reused every frame.
 * Ten float inputs hold the transform. ApplyDataToWrappers copies their values from the serialized
 * data on load, setup and refresh, and GetDerivedModuleData copies them back. SetupEvent publishes
 * the buffer object once on the output port. After that, Update only rewrites the buffer's
 * contents in place.
 */
using System;
using UnityEngine;
using UniRx;
using SymeVex.UIToolkit;
using Unity.AppUI.UI;
using SymeVex.Render3D;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("3D", "TransformPoints", "TRS transform on point cloud", 18, "TransformPoints")]
    public class TransformPointsModule : Module
    {
        [Serializable]
        public class TransformPointsModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Translation offsets added after rotation.
            /// </summary>
            public float tx, ty, tz;
            /// <summary>
            /// Rotation angles, passed to Quaternion.Euler and therefore in degrees.
            /// </summary>
            public float rx, ry, rz;
            /// <summary>
            /// Pivot point that the scale and rotation happen around.
            /// </summary>
            public float px, py, pz;
            /// <summary>
            /// Defaults to 1, so a fresh module with all other fields at 0 leaves points unchanged.
            /// </summary>
            public float scale = 1.0f;
        }

        [SerializeField]
        private TransformPointsModuleData transformData;

        [InputPort("Points", "PointCloud", 0)]
        public PointCloudInput pointsInput = new PointCloudInput();
        [InputPort("X", "Translate X", 1)]
        public FloatInput txInput = new FloatInput(true);
        [InputPort("Y", "Translate Y", 2)]
        public FloatInput tyInput = new FloatInput(true);
        [InputPort("Z", "Translate Z", 3)]
        public FloatInput tzInput = new FloatInput(true);
        [InputPort("Rot X", "Rotate X", 4)]
        public FloatInput rxInput = new FloatInput(true);
        [InputPort("Rot Y", "Rotate Y", 5)]
        public FloatInput ryInput = new FloatInput(true);
        [InputPort("Rot Z", "Rotate Z", 6)]
        public FloatInput rzInput = new FloatInput(true);
        [InputPort("Scale", "Uniform Scale", 7)]
        public FloatInput scaleInput = new FloatInput(true);
        [InputPort("Pv X", "Pivot X", 8)]
        public FloatInput pxInput = new FloatInput(true);
        [InputPort("Pv Y", "Pivot Y", 9)]
        public FloatInput pyInput = new FloatInput(true);
        [InputPort("Pv Z", "Pivot Z", 10)]
        public FloatInput pzInput = new FloatInput(true);

        [OutputPort("Points", "PointCloud", 0)]
        public PointCloudOutput pointsOutput = new PointCloudOutput();

        // Reused copy of input
        private readonly PointCloud output = new PointCloud();

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            transformData = new TransformPointsModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return transformData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out TransformPointsModuleData data))
            {
                transformData = data;
                // Keeps the base moduleData field pointing at the same loaded instance as
                // transformData.
                moduleData = transformData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            ApplyDataToWrappers();
            // The same output instance is pushed once here; Update mutates it afterwards without
            // calling OnNext again.
            pointsOutput.OnNext(output);
        }

        private void ApplyDataToWrappers()
        {
            if (transformData == null) return;
            txInput.Value = transformData.tx; tyInput.Value = transformData.ty; tzInput.Value = transformData.tz;
            rxInput.Value = transformData.rx; ryInput.Value = transformData.ry; rzInput.Value = transformData.rz;
            scaleInput.Value = transformData.scale;
            pxInput.Value = transformData.px; pyInput.Value = transformData.py; pzInput.Value = transformData.pz;
        }

        private void Update()
        {
            var src = pointsInput.Value;
            if (src == null || src.Count == 0)
            {
                // A missing or empty input empties the output by setting Count to 0, so no stale
                // points remain from an earlier frame.
                output.Count = 0;
                return;
            }

            // Works on a copy, so the upstream cloud is never modified; the output Count now
            // matches src.
            output.CopyFrom(src);

            var euler = new Vector3(rxInput.Value, ryInput.Value, rzInput.Value);
            var rot = Quaternion.Euler(euler);
            var trans = new Vector3(txInput.Value, tyInput.Value, tzInput.Value);
            var piv = new Vector3(pxInput.Value, pyInput.Value, pzInput.Value);
            // Clamps scale to at least 0.0001, so a scale of 0 or -2 becomes 0.0001 instead of
            // collapsing or mirroring the points.
            float s = Mathf.Max(0.0001f, scaleInput.Value);

            for (int i = 0; i < output.Count; i++)
            {
                // The order is: offset from the pivot, scale, rotate, move back to the pivot, then
                // translate. Example: point (2,0,0), pivot (1,0,0), s=2, rz=90, t=(0,0,5) gives
                // (1,0,0), then (2,0,0), then (0,2,0), then (1,2,0), and finally (1,2,5).
                output.Positions[i] = rot * ((output.Positions[i] - piv) * s) + piv + trans;
                // Per-point Euler rotations get the module's angles added axis by axis. Per-point
                // scales are multiplied by the same clamped s used for positions.
                output.Rotations[i] = output.Rotations[i] + euler;
                output.Scales[i] = output.Scales[i] * s;
            }
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast assumes md is this module's data type. The live input values are written
            // into it, so the saved state matches what Update uses.
            transformData = (TransformPointsModuleData)md;
            transformData.tx = txInput.Value; transformData.ty = tyInput.Value; transformData.tz = tzInput.Value;
            transformData.rx = rxInput.Value; transformData.ry = ryInput.Value; transformData.rz = rzInput.Value;
            transformData.scale = scaleInput.Value;
            transformData.px = pxInput.Value; transformData.py = pyInput.Value; transformData.pz = pzInput.Value;
            return transformData;
        }
    }
}
