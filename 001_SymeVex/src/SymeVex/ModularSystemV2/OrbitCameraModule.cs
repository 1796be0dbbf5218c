/*
 * Builds camera data each frame for a camera that circles a target point on a horizontal circle,
 * offset in height, always looking at the target, and sends it out the Camera port. The orbit
 * angle comes from the Phase input while that port has a live connection; otherwise it comes from
 * a free-running angle advanced by Speed. Saved settings in OrbitCameraModuleData reach the inputs
 * through ApplyDataToWrappers on load, setup and refresh, and GetDerivedModuleData copies the
 * inputs back when saving.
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

    [UIToolkit.NodeCategory("3D", "OrbitCamera", "Orbiting camera (tempo-syncable)", 23, "OrbitCamera", false, null)]
    public class OrbitCameraModule : Module
    {
        /// <summary>
        /// Persisted settings, shared with the base moduleData once loaded.
        /// </summary>
        [SerializeField]
        private OrbitCameraModuleData orbitData;

        // ----------------------------- Input Ports ------------------------

        [UIToolkit.InputPort("Tgt X", "TargetX", 0)]
        public FloatInput targetXInput = new FloatInput(true);
        [UIToolkit.InputPort("Tgt Y", "TargetY", 1)]
        public FloatInput targetYInput = new FloatInput(true);
        [UIToolkit.InputPort("Tgt Z", "TargetZ", 2)]
        public FloatInput targetZInput = new FloatInput(true);
        [UIToolkit.InputPort("Radius", "Radius", 3)]
        public FloatInput radiusInput = new FloatInput(true);
        [UIToolkit.InputPort("Height", "Height", 4)]
        public FloatInput heightInput = new FloatInput(true);
        [UIToolkit.InputPort("Speed", "Speed", 5)]
        public FloatInput speedInput = new FloatInput(true);
        [UIToolkit.InputPort("Phase", "Phase", 6)]
        public FloatInput phaseInput = new FloatInput(true);
        [UIToolkit.InputPort("FOV", "FOV", 7)]
        public FloatInput fovInput = new FloatInput(true);


        // ----------------------------- Output Ports ------------------------
        [UIToolkit.OutputPort("Camera", "Camera", 0)]
        public CameraDataOutput cameraOutput = new CameraDataOutput();

        // ----------------------------- Private Variables ------------------------
        private float freeAngle;
        // ------------------------------ Init and Save Module ------------------------

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // A fresh node starts from the data class defaults: radius 30, height 8, speed 20, fov
            // 60.
            orbitData = new OrbitCameraModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return orbitData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // On success the loaded data replaces both data fields and updates the inputs. On
            // failure nothing changes.
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out OrbitCameraModuleData data))
            {
                orbitData = data;
                moduleData = orbitData;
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
            if (orbitData == null) return;

            targetXInput.Value = orbitData.targetX;
            targetYInput.Value = orbitData.targetY;
            targetZInput.Value = orbitData.targetZ;
            radiusInput.Value = orbitData.radius;
            heightInput.Value = orbitData.height;
            speedInput.Value = orbitData.speed;
            fovInput.Value = orbitData.fov;
        }

        // ------------------------------ Update Functions ------------------------

        private void Update()
        {
            // Phase 接続時: 位相(1 = 1回転)から回転角を求める。
            // 未接続時のみ "Speed" による自由回転へ落とす。
            float angle;
            // The null check covers an input with no port. Only a connection count above zero
            // selects phase mode, so an unconnected Phase is ignored even if its value is nonzero.
            if (phaseInput.Port != null && phaseInput.Port.ActiveConnectionCount.Value > 0)
            {
                // One phase unit is a full turn. For example, phase 0.25 gives π/2, which puts the
                // camera at target + (0, height, radius).
                angle = phaseInput.Value * Mathf.PI * 2f;
            }
            else
            {
                // Speed is in degrees per second, so the default 20 completes a turn in 18
                // seconds. freeAngle is kept between frames and is not advanced while Phase drives
                // the angle, so disconnecting Phase resumes the free orbit where it stopped.
                freeAngle += Time.deltaTime * speedInput.Value * Mathf.Deg2Rad;
                angle = freeAngle;
            }
            Vector3 target = new Vector3(targetXInput.Value, targetYInput.Value, targetZInput.Value);
            // The floor keeps the camera from sitting exactly on the target axis when the radius
            // is zero or negative.
            float r = Mathf.Max(0.01f, radiusInput.Value);
            // Height is added to the target's Y as an offset, not used as an absolute Y.
            Vector3 pos = target + new Vector3(Mathf.Cos(angle) * r, heightInput.Value, Mathf.Sin(angle) * r);
            Vector3 dir = target - pos;

            // Starting from CameraData.Default keeps every field not set below at its default.
            var cam = Render3D.CameraData.Default;
            cam.Position = pos;
            // dir がほぼゼロの時は既定の向きに固定
            cam.Rotation = dir.sqrMagnitude > 0.000001f ? Quaternion.LookRotation(dir) : Quaternion.identity;
            // Clamping keeps the FOV within 1..179 degrees, so entered values such as 0 or 180
            // still give a usable projection.
            cam.Fov = Mathf.Clamp(fovInput.Value, 1f, 179f);

            // Camera data is pushed every frame, whether or not any input changed.
            cameraOutput.OnNext(cam);
        }

        public override void RefreshFromData() => ApplyDataToWrappers();

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws InvalidCastException for another data type. The wrappers' current
            // values then overwrite the stored ones before returning.
            orbitData = (OrbitCameraModuleData)md;

            orbitData.targetX = targetXInput.Value;
            orbitData.targetY = targetYInput.Value;
            orbitData.targetZ = targetZInput.Value;
            orbitData.radius = radiusInput.Value;
            orbitData.height = heightInput.Value;
            orbitData.speed = speedInput.Value;
            orbitData.fov = fovInput.Value;
            return orbitData;
        }

        // Module data class for persistence
        [Serializable]
        public class OrbitCameraModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// The target defaults to the world origin.
            /// </summary>
            public float targetX = 0, targetY = 0, targetZ = 0;
            /// <summary>
            /// Default orbit radius and the height above the target.
            /// </summary>
            public float radius = 30, height = 8;
            /// <summary>
            /// Speed in degrees per second and FOV in degrees.
            /// </summary>
            public float speed = 20, fov = 60;
        }
    }
}
