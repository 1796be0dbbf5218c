/*
 * Color node that converts the input color to HSV, adds the Hue input to hue with wrap-around, and
 * multiplies saturation and brightness by the Sat and Bright inputs. It then emits the RGB result
 * with the source alpha. A change on any of the four inputs republishes, and all four input values
 * round-trip through ColorAdjustModuleData.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Color", "ColorAdjust", "Shift Hue / scale Saturation·Brightness", 18, "ColorAdjust")]
    public class ColorAdjustModule : Module
    {
        [InputPort("In", "Color", 0)]
        public ColorInput inColor = new ColorInput(true);

        [InputPort("Hue", "Hue Shift", 1)]
        public FloatInput inHue = new FloatInput(true);

        [InputPort("Sat", "Saturation x", 2)]
        public FloatInput inSat = new FloatInput(true);

        [InputPort("Bright", "Brightness x", 3)]
        public FloatInput inVal = new FloatInput(true);

        [OutputPort("Out", "Color", 0)]
        public ColorOutput output = new ColorOutput();

        [SerializeField]
        private ColorAdjustModuleData data;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new ColorAdjustModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<ColorAdjustModuleData>(baseData, rawJson, out var d))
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
                inColor.OnColorChanged.AsUnitObservable(),
                inHue.OnFloatChanged.AsUnitObservable(),
                inSat.OnFloatChanged.AsUnitObservable(),
                inVal.OnFloatChanged.AsUnitObservable()
            ).Subscribe(_ => Publish()).AddTo(this);

            // Saved values are pushed into the inputs after subscribing, then Publish runs once so
            // Out is set even if no change event fired.
            ApplyDataToWrappers();
            Publish();
        }

        private void Publish()
        {
            Color src = inColor.Value;
            Color.RGBToHSV(src, out float h, out float s, out float v);
            // Repeat wraps hue into 0–1, so 0.9 shifted by 0.2 becomes 0.1 rather than 1.1.
            h = Mathf.Repeat(h + inHue.Value, 1f);
            // Saturation and brightness are scale factors that are clamped afterwards: s of 0.6
            // times 2 gives 1, not 1.2.
            s = Mathf.Clamp01(s * inSat.Value);
            v = Mathf.Clamp01(v * inVal.Value);
            var result = Color.HSVToRGB(h, s, v);
            // HSVToRGB does not carry alpha through, so the source alpha is copied back onto the
            // result.
            result.a = src.a;
            output.OnNext(result);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Throws if md is not ColorAdjustModuleData. Otherwise it copies all four live inputs
            // into it.
            data = (ColorAdjustModuleData)md;
            data.color = inColor.Value;
            data.hue = inHue.Value;
            data.sat = inSat.Value;
            data.val = inVal.Value;
            return data;
        }

        private void ApplyDataToWrappers()
        {
            // Does nothing until data exists.
            if (data == null) { return; }
            inColor.Value = data.color;
            inHue.Value = data.hue;
            inSat.Value = data.sat;
            inVal.Value = data.val;
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        [Serializable]
        public class ColorAdjustModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// hue defaults to 0 and both factors default to 1, so a fresh node leaves the color
            /// unchanged.
            /// </summary>
            public float hue, sat = 1f, val = 1f;
            public Color color = Color.white;
        }
    }
}
