/*
 * Splits a color input into four float outputs: R, G, B or H, S, V, plus alpha. A change of either
 * the color or the mode republishes all four outputs through Publish. ColorSplitModuleData keeps
 * the mode and the last input color. ApplyDataToWrappers restores them on load or refresh, and
 * GetDerivedModuleData saves them.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
[NodeCategory("Color", "ColorSplit", "Color → R/G/B/A or H/S/V floats", 11, "ColorSplit", false, null)]
public class ColorSplitModule : Module
{
    public enum SplitMode { RGB, HSV }
    [Serializable]
    public class ColorSplitModuleData : PolymorphicModuleData
    {
        public int mode;
        /// <summary>
        /// Default input color is opaque white.
        /// </summary>
        public Color color = Color.white;
    }

    [InputPort("Color", "Color", 0)] public ColorInput colorInput = new ColorInput(true);
    [OutputPort("R·H", "R or H", 0)] public FloatOutput out0 = new FloatOutput();
    [OutputPort("G·S", "G or S", 1)] public FloatOutput out1 = new FloatOutput();
    [OutputPort("B·V", "B or V", 2)] public FloatOutput out2 = new FloatOutput();
    [OutputPort("A", "Alpha", 3)] public FloatOutput out3 = new FloatOutput();
    public ReactiveProperty<SplitMode> currentMode = new ReactiveProperty<SplitMode>(SplitMode.RGB);
    [SerializeField] private ColorSplitModuleData splitData;

    protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
    {
        splitData = new ColorSplitModuleData { moduleType = ModuleType.Normal, moduleID = id };
        return splitData;
    }

    protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
    {
        if (!PolymorphicModuleData.TryCast<ColorSplitModuleData>(baseData, rawJson, out var loaded)) return false;
        splitData = loaded; moduleData = splitData; ApplyDataToWrappers(); return true;
    }

    protected override void SetupEvent()
    {
        colorInput.OnColorChanged.Subscribe(_ => Publish()).AddTo(this);
        // ReactiveProperty emits its current value on subscribe, so this also publishes once
        // during setup.
        currentMode.Subscribe(_ => Publish()).AddTo(this);
        // Runs after the subscriptions, so restoring the mode and color republishes the outputs
        // from the saved state.
        ApplyDataToWrappers();
    }

    void Publish()
    {
        Color c = colorInput.Value;
        if (currentMode.Value == SplitMode.HSV)
        {
            // Unity's RGBToHSV returns hue, saturation and value, each in 0..1.
            Color.RGBToHSV(c, out float h, out float s, out float v);
            out0.OnNext(h); out1.OnNext(s); out2.OnNext(v);
        }
        else { out0.OnNext(c.r); out1.OnNext(c.g); out2.OnNext(c.b); }
        // Alpha goes out unchanged in both modes.
        out3.OnNext(c.a);
    }

    void ApplyDataToWrappers()
    {
        if (splitData == null) return;
        currentMode.Value = (SplitMode)Mathf.Clamp(splitData.mode, 0, 1);
        colorInput.Value = splitData.color;
    }

    public override void InitCustomUI() =>
        GeneratedNode.AddContent(ModuleUIHelper.CreateEnumDropdown(currentMode, this));
    public override void RefreshFromData() => ApplyDataToWrappers();

    protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
    {
        splitData = (ColorSplitModuleData)md;
        splitData.mode = (int)currentMode.Value;
        splitData.color = colorInput.Value;
        return splitData;
    }
}
}
