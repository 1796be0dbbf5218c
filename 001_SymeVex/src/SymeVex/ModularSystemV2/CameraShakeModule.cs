/*
 * Adds trauma-driven shake to an incoming camera value. A trigger sets trauma to 1, and Update
 * lowers it linearly by Decay per second and squares it. While the squared value is large enough,
 * six Perlin noise channels sampled along time offset the position and rotation. The camera is
 * republished on every Update and passes through unchanged when there is no shake.
 */
using System;
using UnityEngine;
using UniRx;
using SymeVex.UIToolkit;
using SymeVex.Render3D;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("3D", "CameraShake", "Trauma-based camera shake", 25, "CameraShake")]
    public class CameraShakeModule : Module
    {
        // ─────────────────────────────────────────────
        // Ports
        // ─────────────────────────────────────────────
        [InputPort("Camera", "Camera In", 0)]
        public CameraDataInput camInput = new CameraDataInput();

        [InputPort("Trig", "Shake Trigger", 1)]
        public TriggerInput shakeTrigger = new TriggerInput();

        [InputPort("Amount", "Position Amount", 2)]
        public FloatInput amountInput = new FloatInput(true);

        [InputPort("Rot", "Rotation Amount", 3)]
        public FloatInput rotAmountInput = new FloatInput(true);

        [InputPort("Freq", "Frequency", 4)]
        public FloatInput frequencyInput = new FloatInput(true);

        [InputPort("Decay", "Decay", 5)]
        public FloatInput decayInput = new FloatInput(true);

        [OutputPort("Camera", "Camera", 0)]
        public CameraDataOutput cameraOutput = new CameraDataOutput();

        // ─────────────────────────────────────────────
        // Serialized Data
        // ─────────────────────────────────────────────
        [Serializable]
        public class CameraShakeModuleData : PolymorphicModuleData
        {
            public float amount = 1f;
            public float rotAmount = 3f;
            public float frequency = 12f;
            public float decay = 1.5f;
        }

        [SerializeField] private CameraShakeModuleData shakeData;

        // ─────────────────────────────────────────────
        // State
        // ─────────────────────────────────────────────
        private float trauma;
        /// <summary>
        /// A per-instance offset into the noise field, so two shake nodes triggered together move
        /// differently.
        /// </summary>
        private float seed;

        // ─────────────────────────────────────────────
        // Lifecycle Methods
        // ─────────────────────────────────────────────
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            shakeData = new CameraShakeModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return shakeData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<CameraShakeModuleData>(baseData, rawJson, out var md))
            {
                shakeData = md;
                moduleData = shakeData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // Keeps the low 16 bits of the instance ID and scales them, giving a seed between 0
            // and about 1114.
            seed = (GetInstanceID() & 0xFFFF) * 0.017f;

            // A trigger resets trauma to full strength instead of adding to it, so repeated hits
            // never stack past 1.
            shakeTrigger.OnTriggerChanged.Subscribe(_ => trauma = 1f).AddTo(this);

            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (shakeData == null) return;
            amountInput.Value = shakeData.amount;
            rotAmountInput.Value = shakeData.rotAmount;
            frequencyInput.Value = shakeData.frequency;
            decayInput.Value = shakeData.decay;
        }

        private void Update()
        {
            // Decay is floored at 0.01 per second, so 0 or a negative value still fades out,
            // taking 100 seconds from full. With decay 1.5, trauma falls from 1 to 0 in about 0.67
            // s and is 0.5 after 0.33 s.
            trauma = Mathf.Max(0f, trauma - Time.deltaTime * Mathf.Max(0.01f, decayInput.Value));
            // Squaring eases the falloff: trauma 0.5 yields only 0.25 shake.
            float shake = trauma * trauma;

            CameraData d = camInput.Value;
            // Below this threshold, which means trauma under 0.01, the input camera passes through
            // untouched.
            if (shake > 0.0001f)
            {
                // Frequency sets how fast the noise is sampled along time, floored at 0.01.
                float t = Time.time * Mathf.Max(0.01f, frequencyInput.Value);
                float posAmt = amountInput.Value * shake;
                float rotAmt = rotAmountInput.Value * shake;

                // Each channel reads the same time at a different seed offset, so the axes move
                // independently. Subtracting 0.5 and scaling by 2 maps the noise to roughly plus
                // or minus the amount.
                Vector3 posNoise = new Vector3(
                    Mathf.PerlinNoise(t, seed) - 0.5f,
                    Mathf.PerlinNoise(t, seed + 10f) - 0.5f,
                    Mathf.PerlinNoise(t, seed + 20f) - 0.5f) * (2f * posAmt);
                Vector3 rotNoise = new Vector3(
                    Mathf.PerlinNoise(t, seed + 30f) - 0.5f,
                    Mathf.PerlinNoise(t, seed + 40f) - 0.5f,
                    Mathf.PerlinNoise(t, seed + 50f) - 0.5f) * (2f * rotAmt);

                d.Position += d.Rotation * posNoise; // along the camera's right/up/forward
                // Multiplying on the right applies the rotation noise in the camera's own frame.
                d.Rotation = d.Rotation * Quaternion.Euler(rotNoise);
            }
            cameraOutput.OnNext(d);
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
            shakeData = (CameraShakeModuleData)md;
            shakeData.amount = amountInput.Value;
            shakeData.rotAmount = rotAmountInput.Value;
            shakeData.frequency = frequencyInput.Value;
            shakeData.decay = decayInput.Value;
            return shakeData;
        }
    }
}
