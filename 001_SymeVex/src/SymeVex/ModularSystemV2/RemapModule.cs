/*
 * Maps a float from an input range onto an output range every frame, with optional clamping, and
 * publishes the result only when it changes. The range bounds and the clamp flag are stored in two
 * places: the serialized RemapModuleData and the port wrappers and reactive property.
 * ApplyDataToWrappers copies the data into the wrappers on load, setup and refresh, and
 * GetDerivedModuleData copies the wrappers back into the data on save. Update reads only the
 * wrappers, and the node UI shows a clamp toggle and a bar driven by the last published value.
 */
using UnityEngine;
using SymeVex.UIToolkit;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Signal", "Remap", "Range remap with clamp", 10, nodeName: "Remap")]
    public class RemapModule : Module
    {
        /// <summary>
        /// Saved state. The defaults map 0..1 onto 0..1 with clamping on.
        /// </summary>
        [System.Serializable]
        public class RemapModuleData : PolymorphicModuleData
        {
            public float inMin = 0;
            public float inMax = 1;
            public float outMin = 0;
            public float outMax = 1;
            public bool clamp = true;
        }

        [SerializeField]
        RemapModuleData remapData;

        [InputPort("In", "In", 0)]
        public FloatInput inInput = new(true);
        [InputPort("In Min", "InMin", 1)]
        public FloatInput inMinInput = new(true);
        [InputPort("In Max", "InMax", 2)]
        public FloatInput inMaxInput = new(true);
        [InputPort("Out Min", "OutMin", 3)]
        public FloatInput outMinInput = new(true);
        [InputPort("Out Max", "OutMax", 4)]
        public FloatInput outMaxInput = new(true);

        [OutputPort("Out", "Remapped", 0)]
        public FloatOutput output = new();

        /// <summary>
        /// Held as a reactive property so the toggle built in InitCustomUI can bind to it. It is
        /// written back to the data in GetDerivedModuleData.
        /// </summary>
        public ReactiveProperty<bool> clamp = new(true);

        /// <summary>
        /// Together with hasPublished, this suppresses repeated publishes. hasPublished forces the
        /// first value out even when it equals the initial 0.
        /// </summary>
        float lastOutput;
        bool hasPublished;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            remapData = new RemapModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return remapData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            RemapModuleData loaded;
            // On a failed cast the current data and wrappers are left as they were, and false is
            // returned.
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out loaded))
            {
                remapData = loaded;
                moduleData = remapData;
                ApplyDataToWrappers();
                return true;
            }

            return false;
        }

        protected override void SetupEvent()
        {
            ApplyDataToWrappers();
        }

        void ApplyDataToWrappers()
        {
            // Guards against a call made before any data has been created or loaded.
            if (remapData == null)
            {
                return;
            }

            // The In value itself is not saved, so only the bounds and the clamp flag are
            // restored.
            inMinInput.Value = remapData.inMin;
            inMaxInput.Value = remapData.inMax;
            outMinInput.Value = remapData.outMin;
            outMaxInput.Value = remapData.outMax;
            clamp.Value = remapData.clamp;
        }

        public override void InitCustomUI()
        {
            // The bar shows where the output sits within the output range.
            // A zero-width output range has no placement, so the bar stays empty then.
            GeneratedNode.AddContent(ModuleUIHelper.CreateToggle(clamp, this, "Clamp"));
            GeneratedNode.AddContent(ModuleUIHelper.CreateMiniValueBar(() =>
            {
                float outRange = outMaxInput.Value - outMinInput.Value;
                return Mathf.Abs(outRange) < 1e-6f
                    ? 0f
                    : (lastOutput - outMinInput.Value) / outRange;
            }));
        }

        void Update()
        {
            // A near-zero input span gives t = 0, so the output rests at outMin instead of
            // dividing by zero. For example, in 0.25 with inMin 0 and inMax 1 gives t = 0.25, and
            // a reversed range of inMin 1 and inMax 0 gives t = 0.75.
            float inRange = inMaxInput.Value - inMinInput.Value;
            float t = Mathf.Abs(inRange) < 1e-6f ? 0f : (inInput.Value - inMinInput.Value) / inRange;
            // With clamp on, in 1.5 over 0..1 becomes t = 1 and yields outMax. With clamp off, t
            // stays 1.5 and extrapolates, giving 25 for an output range of 10..20.
            if (clamp.Value)
            {
                t = Mathf.Clamp01(t);
            }

            // For example, t = 0.25 into 10..20 gives 12.5.
            float remapped = outMinInput.Value + (outMaxInput.Value - outMinInput.Value) * t;

            if (hasPublished && Mathf.Approximately(remapped, lastOutput))
            {
                return;
            }

            lastOutput = remapped;
            hasPublished = true;
            output.OnNext(remapped);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast expects this module's own data type. Every saved field is then overwritten
            // from the current wrapper values.
            remapData = (RemapModuleData)md;
            remapData.inMin = inMinInput.Value;
            remapData.inMax = inMaxInput.Value;
            remapData.outMin = outMinInput.Value;
            remapData.outMax = outMaxInput.Value;
            remapData.clamp = clamp.Value;
            return remapData;
        }
    }
}
