/*
 * Color node that subtracts B from A channel by channel, alpha included, clamps each difference to
 * 0–1 and emits it on Out. A change on either input republishes. Both colors round-trip through
 * ColorSubtractModuleData.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Color", "ColorSubtract", "A - B (per channel, clamped)", 14, "ColorSubtract")]
    public class ColorSubtractModule : Module
    {
        [InputPort("A", "Color A", 0)]
        public ColorInput inA = new ColorInput(true);

        [InputPort("B", "Color B", 1)]
        public ColorInput inB = new ColorInput(true);

        [OutputPort("Out", "Color", 0)]
        public ColorOutput output = new ColorOutput();

        [SerializeField]
        private ColorSubtractModuleData data;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new ColorSubtractModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<ColorSubtractModuleData>(baseData, rawJson, out var d))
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

            // Saved colors are applied after subscribing, then Publish runs once so Out is set
            // even without a change event.
            ApplyDataToWrappers();
            Publish();
        }

        private void Publish()
        {
            Color a = inA.Value;
            Color b = inB.Value;
            // Negative results clamp to 0: 0.3 minus 0.5 gives 0, while 0.9 minus 0.4 gives 0.5.
            // Alpha is subtracted the same way.
            output.OnNext(new Color(Mathf.Clamp01(a.r - b.r), Mathf.Clamp01(a.g - b.g), Mathf.Clamp01(a.b - b.b), Mathf.Clamp01(a.a - b.a)));
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Throws if md is not ColorSubtractModuleData. Otherwise it copies both live inputs
            // into it.
            data = (ColorSubtractModuleData)md;
            data.a = inA.Value;
            data.b = inB.Value;
            return data;
        }

        private void ApplyDataToWrappers()
        {
            // Skips the copy while data is null.
            if (data == null) { return; }
            inA.Value = data.a;
            inB.Value = data.b;
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        [Serializable]
        public class ColorSubtractModuleData : PolymorphicModuleData
        {
            public Color a = Color.white;
            public Color b = Color.black;
        }
    }
}
