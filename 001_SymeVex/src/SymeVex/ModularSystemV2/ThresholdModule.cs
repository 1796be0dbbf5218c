/*
 * Each frame feeds the In value and the threshold into a detector. When the detector reports a
 * fire, a counter is bumped and a trigger is emitted. The detector's Above state goes to the Bool
 * output only when it differs from the previous frame. The threshold value is stored in the
 * threshold input itself: saved data is copied into it on setup, load and refresh, and copied back
 * out on save. The meter UI reads and writes these same values through delegates rather than its
 * own copy.
 */
using System;
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Signal", "Threshold", "float → Bool + rising-edge Trigger", 13, "Threshold")]
    public class ThresholdModule : Module
    {
        [InputPort("In", "In", 0)]
        public FloatInput inInput = new FloatInput(isActive: true);

        [InputPort("Thresh", "Threshold", 1)]
        public FloatInput thresholdInput = new FloatInput(isActive: true);

        [OutputPort("Bool", "Above", 0)]
        public BoolOutput boolOutput = new BoolOutput();

        [OutputPort("Trig", "Rising Edge", 1)]
        public TriggerOutput trigOutput = new TriggerOutput();

        [Serializable]
        public class ThresholdModuleData : PolymorphicModuleData
        {
            public float threshold = 0.5f;
        }

        [SerializeField] private ThresholdModuleData thresholdData;

        private readonly ThresholdMeterUI.Detector detector = new ThresholdMeterUI.Detector(0.03f);
        /// <summary>
        /// Starts false, so the Bool output stays silent until the detector first reports above,
        /// and frames that keep the same state emit nothing.
        /// </summary>
        private bool wasAbove;
        /// <summary>
        /// Only ever increases; the meter UI polls it through its delegate to show activity.
        /// </summary>
        private int fireCount;

        // The center control is handed getter/setter delegates instead of
        // reactives, so it always reads the live values.
        public override void InitCustomUI()
        {
            GeneratedNode.AddContent(new ThresholdMeterUI(
                getValue: () => inInput.Value,
                getThreshold: () => thresholdInput.Value,
                setThreshold: v => thresholdInput.Value = v,
                getFireCount: () => fireCount));
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            thresholdData = new ThresholdModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return thresholdData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // On a failed cast this returns false and leaves the current data and threshold
            // untouched.
            if (TryCast(baseData, rawJson, out ThresholdModuleData loaded))
            {
                thresholdData = loaded;
                // The base field and the typed field must point at the same object so later saves
                // and loads agree.
                moduleData = thresholdData;
                ApplyDataToWrappers();
                return true;
            }

            return false;
        }

        protected override void SetupEvent()
        {
            ApplyDataToWrappers();
        }

        // Pushes the data into the wrappers. Shared by initialization and data
        // reload.
        private void ApplyDataToWrappers()
        {
            // The data is null until initialization or a load has run, so early calls do nothing.
            if (thresholdData == null) return;
            thresholdInput.Value = thresholdData.threshold;
        }

        private void Update()
        {
            // Both inputs are read fresh each frame, so a threshold changed from the meter or a
            // port takes effect on the next frame.
            if (detector.Update(inInput.Value, thresholdInput.Value))
            {
                fireCount++;
                trigOutput.OnNext();
            }

            if (detector.Above != wasAbove)
            {
                boolOutput.OnNext(detector.Above);
                wasAbove = detector.Above;
            }
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        // Copies the live threshold into the module data so it is saved.
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            thresholdData = (ThresholdModuleData)md;
            // The live input, not the stored field, is the value that gets saved, so meter edits
            // persist.
            thresholdData.threshold = thresholdInput.Value;
            return thresholdData;
        }
    }
}
