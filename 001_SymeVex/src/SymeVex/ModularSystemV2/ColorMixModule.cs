/*
 * Color node that blends A toward B by the T input, clamped to 0–1, and emits the blend on Out. A
 * change on any of the three inputs republishes. All three values are saved and restored through
 * ColorMixModuleData.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Color", "ColorMix", "Lerp A→B by T (0-1)", 16, "ColorMix")]
    public class ColorMixModule : Module
    {
        [InputPort("A", "Color A", 0)]
        public ColorInput inA = new ColorInput(true);

        [InputPort("B", "Color B", 1)]
        public ColorInput inB = new ColorInput(true);

        [InputPort("T", "Mix", 2)]
        public FloatInput inT = new FloatInput(true);

        [OutputPort("Out", "Color", 0)]
        public ColorOutput output = new ColorOutput();

        [SerializeField]
        private ColorMixModuleData data;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new ColorMixModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<ColorMixModuleData>(baseData, rawJson, out var d))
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
                inB.OnColorChanged.AsUnitObservable(),
                inT.OnFloatChanged.AsUnitObservable()
            ).Subscribe(_ => Publish()).AddTo(this);

            // Loaded values are applied after subscribing, then Publish runs once so Out is set
            // even without a change event.
            ApplyDataToWrappers();
            Publish();
        }

        private void Publish()
        {
            // A T of 0 gives A and 1 gives B. A T of 0.25 between black and white gives grey 0.25,
            // and a T of 1.5 is treated as 1.
            output.OnNext(Color.Lerp(inA.Value, inB.Value, Mathf.Clamp01(inT.Value)));
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Throws if md is another data type. Otherwise it copies all three live inputs into
            // it.
            data = (ColorMixModuleData)md;
            data.a = inA.Value;
            data.b = inB.Value;
            data.t = inT.Value;
            return data;
        }

        private void ApplyDataToWrappers()
        {
            // Does nothing while data is null.
            if (data == null) { return; }
            inA.Value = data.a;
            inB.Value = data.b;
            inT.Value = data.t;
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        [Serializable]
        public class ColorMixModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// The defaults mix black and white halfway, giving mid grey.
            /// </summary>
            public float t = 0.5f;
            public Color a = Color.black, b = Color.white;
        }
    }
}
