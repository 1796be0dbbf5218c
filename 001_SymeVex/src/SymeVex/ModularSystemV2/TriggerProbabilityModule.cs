/*
 * Each trigger on In passes to Out with chance equal to the probability. The draw comes from a
 * System.Random seeded from Seed, so the same seed and the same trigger sequence reproduce the
 * same pass pattern. The probability (clamped to 0..1) and the seed each live in a reactive
 * property. Each property is synced both ways with its port and with the saved data. Changing the
 * seed rebuilds the generator and clears the pass statistics that the status label shows as a
 * percentage.
 */
using System;
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;
using UObject = UnityEngine.Object;
using UnityUI = UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Signal", "Trigger Probability", "Pass triggers with a probability", 18, "TriggerProbability")]
    public class TriggerProbabilityModule : Module
    {
        private const float DefaultProbability = 0.5f;
        private const int DefaultSeed = 1;

        [InputPort("In", "In", 0)]
        public TriggerInput inTrigger = new TriggerInput(isActive: true);

        [InputPort("Prob", "Probability", 1)]
        public FloatInput probabilityInput = new FloatInput(isActive: true);

        [InputPort("Seed", "Seed", 2)]
        public IntInput seedInput = new IntInput(isActive: true);

        [OutputPort("Out", "Out", 0)]
        public TriggerOutput outTrigger = new TriggerOutput();

        [Serializable]
        public class TriggerProbabilityModuleData : PolymorphicModuleData
        {
            public float probability = DefaultProbability;
            public int seed = DefaultSeed;
        }

        [SerializeField] private TriggerProbabilityModuleData probabilityData;
        public readonly ReactiveProperty<float> currentProbability = new ReactiveProperty<float>(DefaultProbability);
        public readonly ReactiveProperty<int> currentSeed = new ReactiveProperty<int>(DefaultSeed);

        /// <summary>
        /// Replaced whenever the seed changes, which restarts its sequence from the beginning.
        /// </summary>
        private System.Random rng = new System.Random(DefaultSeed);
        /// <summary>
        /// These two counts feed the percentage in the status label and are reset on a seed change.
        /// </summary>
        private int passCount;
        private int totalCount;
        /// <summary>
        /// Unlike the pass statistics, this is not reset on a seed change, so the LED keeps
        /// tracking every pass.
        /// </summary>
        private int fireCount;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            probabilityData = new TriggerProbabilityModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return probabilityData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (TryCast(baseData, rawJson, out TriggerProbabilityModuleData loaded))
            {
                probabilityData = loaded;
                moduleData = probabilityData;
                ApplyDataToWrappers();
                return true;
            }

            return false;
        }

        protected override void SetupEvent()
        {
            currentProbability.Subscribe(value =>
            {
                float clamped = Mathf.Clamp01(value);
                // An out-of-range value is overwritten; the callback then runs again with the
                // clamped value and syncs it to the port.
                if (!Mathf.Approximately(clamped, value))
                {
                    currentProbability.Value = clamped;
                    return;
                }

                if (!Mathf.Approximately(probabilityInput.Value, clamped)) probabilityInput.Value = clamped;
            }).AddTo(this);

            probabilityInput.OnFloatChanged.Subscribe(value => currentProbability.Value = value).AddTo(this);

            currentSeed.Subscribe(value =>
            {
                if (seedInput.Value != value) seedInput.Value = value;
                // ReactiveProperty notifies only on a new value, so reloading data with the same
                // seed does not restart the sequence. Only a different seed does.
                rng = new System.Random(value);
                passCount = 0;
                totalCount = 0;
            }).AddTo(this);

            seedInput.OnIntChanged.Subscribe(value => currentSeed.Value = value).AddTo(this);

            inTrigger.OnTriggerChanged.Subscribe(_ =>
            {
                totalCount++;
                // NextDouble returns a value in [0,1), and the trigger passes when the draw is
                // below p. So p 0 never passes, p 1 always passes, and p 0.25 passes on draws
                // under 0.25.
                if (rng.NextDouble() >= Mathf.Clamp01(currentProbability.Value)) return;

                passCount++;
                fireCount++;
                outTrigger.OnNext();
            }).AddTo(this);

            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (probabilityData == null) return;

            currentProbability.Value = Mathf.Clamp01(probabilityData.probability);
            currentSeed.Value = probabilityData.seed;
        }

        public override void InitCustomUI()
        {
            var ui = new UnityUI.VisualElement();

            var probField = ModuleUIHelper.CreateSlider(currentProbability, this, 0f, 1f);
            probField.label = "Prob";
            probField.AddToClassList("non-draggable-node-ui");
            ui.Add(probField);
            RegisterMidiControl("probability", v =>
            {
                // The MIDI value maps directly onto the probability with no scaling.
                currentProbability.Value = Mathf.Clamp01(v);
            }, probField);

            var seedField = ModuleUIHelper.CreateIntField(currentSeed, this);
            seedField.label = "Seed";
            seedField.AddToClassList("non-draggable-node-ui");
            ui.Add(seedField);

            ui.Add(new TriggerStatusLabel(
                () => totalCount == 0
                    ? "-- %"
                    : $"{passCount * 100 / totalCount} %  ({passCount}/{totalCount})",
                () => fireCount));

            GeneratedNode.AddContent(ui);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            probabilityData = (TriggerProbabilityModuleData)md;
            probabilityData.probability = Mathf.Clamp01(currentProbability.Value);
            // The seed is saved as is; any int is accepted.
            probabilityData.seed = currentSeed.Value;
            return probabilityData;
        }

        protected override void OnModuleDestroy()
        {
            inTrigger.Dispose();
            probabilityInput.Dispose();
            seedInput.Dispose();
        }
    }
}
