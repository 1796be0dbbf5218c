/*
 * Smooths a float input toward its target every frame, using the attack time while the input is
 * above the smoothed value and the release time while it is at or below it. Attack and release are
 * kept both in the serialized data and in their input ports. ApplyDataToWrappers copies the data
 * into the ports on load, setup and refresh, and GetDerivedModuleData copies the ports back when
 * saving. The smoothed value is sent on the output only when it changes.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Signal", "Smooth", "Asymmetric exponential smoothing", 1, "Smooth")]
    public class SmoothModule : Module
    {
        [InputPort("In", "In", 0)]
        public FloatInput inInput = new FloatInput(true);

        [InputPort("Attack", "Attack", 1)]
        public FloatInput attackInput = new FloatInput(true);

        [InputPort("Release", "Release", 2)]
        public FloatInput releaseInput = new FloatInput(true);

        [OutputPort("Out", "Smoothed", 0)]
        public FloatOutput output = new FloatOutput();

        [Serializable]
        public class SmoothModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// These defaults are in seconds, because Update divides the frame time by them.
            /// </summary>
            public float attack = 0.05f;
            public float release = 0.3f;
        }

        [SerializeField] private SmoothModuleData smoothData;
        private float current;
        private float lastPublished;
        /// <summary>
        /// Starts false so the first frame publishes even when the smoothed value equals
        /// lastPublished's default of zero.
        /// </summary>
        private bool hasPublished;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            smoothData = new SmoothModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return smoothData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out SmoothModuleData loadedData))
            {
                smoothData = loadedData;
                moduleData = smoothData;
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
            if (smoothData == null) return;
            attackInput.Value = smoothData.attack;
            releaseInput.Value = smoothData.release;
        }

        public override void InitCustomUI()
        {
            // Input level first, then the eased output — both track every frame
            GeneratedNode.AddContent(ModuleUIHelper.CreateMiniValueBar(() => inInput.Value, 0f, 1f, new Color(0.3f, 0.3f, 0.38f)));
            GeneratedNode.AddContent(ModuleUIHelper.CreateMiniValueBar(() => current, 0f, 1f));
        }

        private void Update()
        {
            float target = inInput.Value;
            float time = target > current ? attackInput.Value : releaseInput.Value;

            // A zero, negative or near-zero time snaps straight to the target, which also avoids
            // dividing by zero below.
            if (time <= 0.0001f)
            {
                current = target;
            }
            else
            {
                // The weight kept on the old value is exp(-dt/time). For example, attack 0.05 s
                // and dt 0.05 s give about 0.368, so a jump from 0 to 1 reaches about 0.632 in one
                // frame. Two frames of 0.025 s give the same result.
                current = Mathf.Lerp(target, current, Mathf.Exp(-Time.deltaTime / time));
            }

            // Mathf.Approximately filters out float noise, so subscribers get no further events
            // once the value settles.
            if (hasPublished && Mathf.Approximately(current, lastPublished)) return;
            lastPublished = current;
            hasPublished = true;
            output.OnNext(current);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            smoothData = (SmoothModuleData)md;
            smoothData.attack = attackInput.Value;
            smoothData.release = releaseInput.Value;
            return smoothData;
        }
    }
}
