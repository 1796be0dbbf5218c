/*
 * Color node that replaces each RGB channel with one minus its value, keeps alpha, and republishes
 * whenever the input color changes. The input color is stored in ColorInvertModuleData, so it
 * survives saving and loading.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Color", "ColorInvert", "Invert RGB (alpha kept)", 17, "ColorInvert")]
    public class ColorInvertModule : Module
    {
        [InputPort("In", "Color", 0)]
        public ColorInput inColor = new ColorInput(true);

        [OutputPort("Out", "Color", 0)]
        public ColorOutput output = new ColorOutput();

        [SerializeField]
        private ColorInvertModuleData data;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new ColorInvertModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<ColorInvertModuleData>(baseData, rawJson, out var d))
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
            inColor.OnColorChanged.Subscribe(_ => Publish()).AddTo(this);

            // The saved value is applied after subscribing, and Publish is called explicitly so
            // Out holds a result once setup ends.
            ApplyDataToWrappers();
            Publish();
        }

        private void Publish()
        {
            Color src = inColor.Value;
            // For example, (0.2, 0.6, 1, 0.5) becomes (0.8, 0.4, 0, 0.5). Channels are not
            // clamped, so an input of 1.5 gives -0.5.
            var result = new Color(1f - src.r, 1f - src.g, 1f - src.b, src.a);
            output.OnNext(result);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws on a mismatched data type.
            data = (ColorInvertModuleData)md;
            data.color = inColor.Value;
            return data;
        }

        private void ApplyDataToWrappers()
        {
            // Skips the copy while data is still null.
            if (data == null) { return; }
            inColor.Value = data.color;
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        [Serializable]
        public class ColorInvertModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// With the white default, the node outputs black until another color arrives.
            /// </summary>
            public Color color = Color.white;
        }
    }
}
