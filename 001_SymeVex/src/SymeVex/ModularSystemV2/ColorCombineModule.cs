/*
 * Builds a Color from four float inputs, reading the first three as RGB or HSV according to
 * currentMode and the fourth as alpha. Any change on an input or on the mode recomputes the color
 * through Publish. ColorCombineModuleData stores the mode and the four input values.
 * ApplyDataToWrappers writes them into the inputs on load or refresh, and GetDerivedModuleData
 * copies them back.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
[NodeCategory("Color", "ColorCombine", "R/G/B/A or H/S/V floats → Color", 12, "ColorCombine", false, null)]
public class ColorCombineModule : Module
{
    public enum CombineMode { RGB, HSV }
    [Serializable]
    public class ColorCombineModuleData : PolymorphicModuleData
    {
        public int mode;
        /// <summary>
        /// Defaults of 1 give opaque white in RGB mode.
        /// </summary>
        public float c0 = 1f;
        public float c1 = 1f;
        public float c2 = 1f;
        public float c3 = 1f;
    }

    [InputPort("R·H", "R or H", 0)] public FloatInput in0 = new FloatInput(true);
    [InputPort("G·S", "G or S", 1)] public FloatInput in1 = new FloatInput(true);
    [InputPort("B·V", "B or V", 2)] public FloatInput in2 = new FloatInput(true);
    [InputPort("A", "Alpha", 3)] public FloatInput in3 = new FloatInput(true);
    [OutputPort("Color", "Color", 0)] public ColorOutput colorOutput = new ColorOutput();
    public ReactiveProperty<CombineMode> currentMode = new ReactiveProperty<CombineMode>(CombineMode.RGB);
    [SerializeField] private ColorCombineModuleData combineData;

    protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
    {
        combineData = new ColorCombineModuleData { moduleType = ModuleType.Normal, moduleID = id };
        return combineData;
    }

    protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
    {
        if (!PolymorphicModuleData.TryCast<ColorCombineModuleData>(baseData, rawJson, out var loaded)) return false;
        combineData = loaded; moduleData = combineData; ApplyDataToWrappers(); return true;
    }

    protected override void SetupEvent()
    {
        // The five streams are reduced to Unit and merged, so a change on any of them republishes
        // the full color.
        Observable.Merge(in0.OnFloatChanged.AsUnitObservable(), in1.OnFloatChanged.AsUnitObservable(),
            in2.OnFloatChanged.AsUnitObservable(), in3.OnFloatChanged.AsUnitObservable(),
            currentMode.AsUnitObservable()).Subscribe(_ => Publish()).AddTo(this);
        ApplyDataToWrappers();
        Publish();
    }

    void Publish()
    {
        Color c;
        // In HSV mode hue wraps into [0,1) by subtracting its floor (1.25 and -0.75 both give
        // 0.25), while S and V are clamped. RGB components pass through unclamped; alpha is
        // clamped in both modes.
        if (currentMode.Value == CombineMode.HSV)
            c = Color.HSVToRGB(in0.Value - Mathf.Floor(in0.Value), Mathf.Clamp01(in1.Value), Mathf.Clamp01(in2.Value));
        else
            c = new Color(in0.Value, in1.Value, in2.Value);
        c.a = Mathf.Clamp01(in3.Value);
        colorOutput.OnNext(c);
    }

    void ApplyDataToWrappers()
    {
        if (combineData == null) return;
        // The stored int is clamped to 0..1, so a negative value loads as RGB and anything above 1
        // loads as HSV.
        currentMode.Value = (CombineMode)Mathf.Clamp(combineData.mode, 0, 1);
        in0.Value = combineData.c0; in1.Value = combineData.c1;
        in2.Value = combineData.c2; in3.Value = combineData.c3;
    }

    public override void InitCustomUI() =>
        GeneratedNode.AddContent(ModuleUIHelper.CreateEnumDropdown(currentMode, this));
    public override void RefreshFromData() => ApplyDataToWrappers();

    protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
    {
        combineData = (ColorCombineModuleData)md;
        combineData.mode = (int)currentMode.Value;
        combineData.c0 = in0.Value; combineData.c1 = in1.Value;
        combineData.c2 = in2.Value; combineData.c3 = in3.Value;
        return combineData;
    }
}
}
