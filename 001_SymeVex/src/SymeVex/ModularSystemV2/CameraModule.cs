/*
 * Builds a camera value from position, Euler rotation, field of view, orthographic size and an
 * orthographic toggle, and publishes it whenever any of them changes. SetupEvent merges the change
 * streams of every input and the toggle into one trigger that calls Publish. It then fills the
 * wrappers from saved data and publishes once, so a value exists before any change.
 * ApplyDataToWrappers and GetDerivedModuleData keep the saved data and the wrappers in step,
 * working in opposite directions.
 */
using System;
using UnityEngine;
using UniRx;
using SymeVex.UIToolkit;
using SymeVex.Render3D;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("3D", "Camera", "Camera value source", 22, "Camera3D")]
    public class CameraModule : Module
    {
        // ─────────────────────────────────────────────
        // Ports
        // ─────────────────────────────────────────────
        [InputPort("X", "PosX", 0)]
        public FloatInput posXInput = new FloatInput(true);

        [InputPort("Y", "PosY", 1)]
        public FloatInput posYInput = new FloatInput(true);

        [InputPort("Z", "PosZ", 2)]
        public FloatInput posZInput = new FloatInput(true);

        [InputPort("Rot X", "RotX", 3)]
        public FloatInput rotXInput = new FloatInput(true);

        [InputPort("Rot Y", "RotY", 4)]
        public FloatInput rotYInput = new FloatInput(true);

        [InputPort("Rot Z", "RotZ", 5)]
        public FloatInput rotZInput = new FloatInput(true);

        [InputPort("FOV", "Fov", 6)]
        public FloatInput fovInput = new FloatInput(true);

        [InputPort("Size", "Ortho Size", 7)]
        public FloatInput orthoSizeInput = new FloatInput(true);

        [OutputPort("Camera", "Camera", 0)]
        public CameraDataOutput cameraOutput = new CameraDataOutput();

        /// <summary>
        /// Set from saved data or from the toggle built in InitCustomUI; any change republishes
        /// through the merged stream.
        /// </summary>
        public ReactiveProperty<bool> orthographic = new ReactiveProperty<bool>(false);

        // ─────────────────────────────────────────────
        // Serialized Data
        // ─────────────────────────────────────────────
        [Serializable]
        public class CameraModuleData : PolymorphicModuleData
        {
            public float posX;
            public float posY;
            /// <summary>
            /// With zero rotation a Unity camera faces +Z, so the default position at z = -30 looks
            /// toward the origin.
            /// </summary>
            public float posZ = -30f;
            public float rotX;
            public float rotY;
            public float rotZ;
            public float fov = 60f;
            public bool orthographic;
            public float orthoSize = 10f;
        }

        // ─────────────────────────────────────────────
        // State
        // ─────────────────────────────────────────────
        [SerializeField] private CameraModuleData cameraData;

        // ─────────────────────────────────────────────
        // Lifecycle Methods
        // ─────────────────────────────────────────────
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            cameraData = new CameraModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return cameraData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<CameraModuleData>(baseData, rawJson, out var md))
            {
                cameraData = md;
                moduleData = cameraData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // AsUnitObservable drops the values so that streams of different types can merge;
            // Publish reads every current value itself.
            var anyChange = Observable.Merge(
                posXInput.OnFloatChanged.AsUnitObservable(),
                posYInput.OnFloatChanged.AsUnitObservable(),
                posZInput.OnFloatChanged.AsUnitObservable(),
                rotXInput.OnFloatChanged.AsUnitObservable(),
                rotYInput.OnFloatChanged.AsUnitObservable(),
                rotZInput.OnFloatChanged.AsUnitObservable(),
                fovInput.OnFloatChanged.AsUnitObservable(),
                orthoSizeInput.OnFloatChanged.AsUnitObservable(),
                orthographic.AsUnitObservable());

            // AddTo ties the subscription to this module's lifetime.
            anyChange.Subscribe(_ => Publish()).AddTo(this);

            // The subscription is in place before the wrappers are filled. The explicit Publish
            // guarantees an output even if none of those writes emits a change.
            ApplyDataToWrappers();
            Publish();
        }

        private void Publish()
        {
            // Starting from Default leaves Near and Far at their default values, since no input
            // sets them.
            CameraData d = CameraData.Default;
            d.Position = new Vector3(posXInput.Value, posYInput.Value, posZInput.Value);
            // Unity applies these Euler angles as Z first, then X, then Y.
            d.Rotation = Quaternion.Euler(rotXInput.Value, rotYInput.Value, rotZInput.Value);
            // FOV is kept within 1..179, so 0 becomes 1 and 200 becomes 179. The clamp affects
            // only the output, not the saved value.
            d.Fov = Mathf.Clamp(fovInput.Value, 1f, 179f);
            d.Orthographic = orthographic.Value;
            // Ortho size is floored at 0.01, so a zero or negative size never reaches the output.
            d.OrthoSize = Mathf.Max(0.01f, orthoSizeInput.Value);
            cameraOutput.OnNext(d);
        }

        // ─────────────────────────────────────────────
        // UI Generation
        // ─────────────────────────────────────────────
        public override void InitCustomUI()
        {
            GeneratedNode.AddContent(ModuleUIHelper.CreateToggle(orthographic, this, "Orthographic (2D)"));
        }

        private void ApplyDataToWrappers()
        {
            if (cameraData == null) return;
            posXInput.Value = cameraData.posX;
            posYInput.Value = cameraData.posY;
            posZInput.Value = cameraData.posZ;
            rotXInput.Value = cameraData.rotX;
            rotYInput.Value = cameraData.rotY;
            rotZInput.Value = cameraData.rotZ;
            fovInput.Value = cameraData.fov;
            orthoSizeInput.Value = cameraData.orthoSize;
            orthographic.Value = cameraData.orthographic;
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
            // The cast assumes md is a CameraModuleData; any other type throws.
            cameraData = (CameraModuleData)md;
            cameraData.posX = posXInput.Value;
            cameraData.posY = posYInput.Value;
            cameraData.posZ = posZInput.Value;
            cameraData.rotX = rotXInput.Value;
            cameraData.rotY = rotYInput.Value;
            cameraData.rotZ = rotZInput.Value;
            cameraData.fov = fovInput.Value;
            cameraData.orthoSize = orthoSizeInput.Value;
            cameraData.orthographic = orthographic.Value;
            return cameraData;
        }
    }
}
