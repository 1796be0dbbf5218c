/*
 * Color node that multiplies inputs A and B channel by channel, alpha included, and emits the
 * product on Out. A change on either input republishes. Both colors are saved and restored through
 * ColorMultiplyModuleData.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Color", "ColorMultiply", "A * B (per channel)", 15, "ColorMultiply")]
    public class ColorMultiplyModule : Module
    {
        [InputPort("A", "Color A", 0)]
        public ColorInput inA = new ColorInput(true);

        [InputPort("B", "Color B", 1)]
        public ColorInput inB = new ColorInput(true);

        [OutputPort("Out", "Color", 0)]
        public ColorOutput output = new ColorOutput();

        [SerializeField]
        private ColorMultiplyModuleData data;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new ColorMultiplyModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<ColorMultiplyModuleData>(baseData, rawJson, out var d))
            {
                data = d;
                moduleData = data;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            Observable.Merge(
                inA.OnColorChanged.AsUnitObservable(),
                inB.OnColorChanged.AsUnitObservable()
            ).Subscribe(_ => Publish()).AddTo(this);

            // Loaded colors are applied after subscribing. The explicit Publish sets Out even if
            // no change event fired.
            ApplyDataToWrappers();
            Publish();
        }

        private void Publish()
        {
            Color a = inA.Value;
            Color b = inB.Value;
            // For example, a red of 0.5 times 0.8 gives 0.4. The clamp only matters when a channel
            // exceeds 1: 2 times 0.8 gives 1 instead of 1.6.
            output.OnNext(new Color(Mathf.Clamp01(a.r * b.r), Mathf.Clamp01(a.g * b.g), Mathf.Clamp01(a.b * b.b), Mathf.Clamp01(a.a * b.a)));
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws if md is a different data type. The live inputs are then copied in.
            data = (ColorMultiplyModuleData)md;
            data.a = inA.Value;
            data.b = inB.Value;
            return data;
        }

        private void ApplyDataToWrappers()
        {
            // Returns early until data exists.
            if (data == null) { return; }
            inA.Value = data.a;
            inB.Value = data.b;
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        [Serializable]
        public class ColorMultiplyModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// With white defaults, the product equals whichever input is changed.
            /// </summary>
            public Color a = Color.white;
            public Color b = Color.white;
        }
    }
}
