/*
 * Color node that adds inputs A and B channel by channel, clamps each sum to 0–1 and emits it on
 * Out. A change on either input republishes. Both input values are kept in ColorAddModuleData, so
 * saving and loading restore them.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Color", "ColorAdd", "A + B (per channel, clamped)", 13, "ColorAdd")]
    public class ColorAddModule : Module
    {
        [InputPort("A", "Color A", 0)]
        public ColorInput inA = new ColorInput(true);

        [InputPort("B", "Color B", 1)]
        public ColorInput inB = new ColorInput(true);

        [OutputPort("Out", "Color", 0)]
        public ColorOutput output = new ColorOutput();

        [SerializeField]
        private ColorAddModuleData data;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new ColorAddModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<ColorAddModuleData>(baseData, rawJson, out var d))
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

            // Loaded values are pushed into the inputs after subscribing. Publish is then called
            // explicitly, so Out carries a result once setup ends even if no change event fired.
            ApplyDataToWrappers();
            Publish();
        }

        private void Publish()
        {
            Color a = inA.Value;
            Color b = inB.Value;
            // Alpha is summed and clamped like RGB. For example, (0.8, 0.5, 0) + (0.4, 0.2, 0)
            // gives (1, 0.7, 0).
            output.OnNext(new Color(Mathf.Clamp01(a.r + b.r), Mathf.Clamp01(a.g + b.g), Mathf.Clamp01(a.b + b.b), Mathf.Clamp01(a.a + b.a)));
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Casts the passed data, which throws if it is another type, and copies the live input
            // values into it.
            data = (ColorAddModuleData)md;
            data.a = inA.Value;
            data.b = inB.Value;
            return data;
        }

        private void ApplyDataToWrappers()
        {
            // Guards against calls made before data has been created or loaded.
            if (data == null) { return; }
            inA.Value = data.a;
            inB.Value = data.b;
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        [Serializable]
        public class ColorAddModuleData : PolymorphicModuleData
        {
            public Color a = Color.black;
            public Color b = Color.black;
        }
    }
}
