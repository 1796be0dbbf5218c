/*
 * Blends two incoming camera values by T and publishes the result on every Update, whether or not
 * anything changed. T is the only saved setting: it is copied into the wrapper on load, setup and
 * refresh, and read back when saving.
 */
using System;
using UnityEngine;
using UniRx;
using SymeVex.UIToolkit;
using SymeVex.Render3D;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("3D", "CameraLerp", "Blend cameras A/B by T", 24, "CameraLerp")]
    public class CameraLerpModule : Module
    {
        // ─────────────────────────────────────────────
        // Ports
        // ─────────────────────────────────────────────
        [InputPort("A", "Camera A", 0)]
        public CameraDataInput camAInput = new CameraDataInput();

        [InputPort("B", "Camera B", 1)]
        public CameraDataInput camBInput = new CameraDataInput();

        [InputPort("T", "T", 2)]
        public FloatInput tInput = new FloatInput(true);

        [OutputPort("Camera", "Camera", 0)]
        public CameraDataOutput cameraOutput = new CameraDataOutput();

        // ─────────────────────────────────────────────
        // Serialized Data
        // ─────────────────────────────────────────────
        [Serializable]
        public class CameraLerpModuleData : PolymorphicModuleData
        {
            public float t;
        }

        [SerializeField] private CameraLerpModuleData lerpData;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            lerpData = new CameraLerpModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return lerpData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<CameraLerpModuleData>(baseData, rawJson, out var md))
            {
                lerpData = md;
                moduleData = lerpData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (lerpData == null) return;
            tInput.Value = lerpData.t;
        }

        private void Update()
        {
            CameraData a = camAInput.Value;
            CameraData b = camBInput.Value;
            // T is clamped to 0..1, so 1.7 returns camera B exactly.
            float t = Mathf.Clamp01(tInput.Value);

            // Any field not assigned below keeps its Default value.
            CameraData result = CameraData.Default;
            result.Position = Vector3.Lerp(a.Position, b.Position, t);
            // Slerp moves along the shorter arc between the two orientations, so the blend turns
            // at a steady rate from A to B.
            result.Rotation = Quaternion.Slerp(a.Rotation, b.Rotation, t);
            result.Fov = Mathf.Lerp(a.Fov, b.Fov, t);
            result.Near = Mathf.Lerp(a.Near, b.Near, t);
            result.Far = Mathf.Lerp(a.Far, b.Far, t);
            // The projection type cannot be blended, so it switches at the midpoint: t = 0.49
            // keeps A's setting and t = 0.5 takes B's.
            result.Orthographic = t < 0.5f ? a.Orthographic : b.Orthographic;
            // The ortho size still changes smoothly, even across the switch of the projection
            // flag.
            result.OrthoSize = Mathf.Lerp(a.OrthoSize, b.OrthoSize, t);

            cameraOutput.OnNext(result);
        }

        // ─────────────────────────────────────────────
        // UI Refresh / Cleanup
        // ─────────────────────────────────────────────
        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            lerpData = (CameraLerpModuleData)md;
            // Saves the raw wrapper value; the clamp in Update does not apply here.
            lerpData.t = tInput.Value;
            return lerpData;
        }
    }
}
