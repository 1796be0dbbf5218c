/*
 * Drives a layer's rectangular mask from six float node ports: Left, Right, Top and Bottom
 * padding, plus X and Y softness. Each input passes through a one-frame throttle into a private
 * ReactiveProperty. Each property then writes its own component into the layer's padding or
 * softness vector and republishes the value on the matching output port. SubscribeToLayerValue
 * works in the other direction, copying layer changes into the same properties, so edits made on
 * the layer also reach the outputs. A ReactiveProperty does not notify when it is assigned its
 * current value, so a value that returns unchanged from the layer ends the loop.
 */
using System;
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;


namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Layer", "LayerRectMask", "LayerRectMask")]
    public class LayerRectMaskModule : LayerTransformModule
    {
        // === 레이어 트랜스폼 데이터 정의 ===
        protected override string TransformType => "RectMask";
        /// <summary>
        /// The order Left, Right, Top, Bottom, Soft X, Soft Y is repeated by the port indices,
        /// currentValueList, the disposableList slots and GetSliderRanges, so keep all of them in
        /// step when adding or moving an axis.
        /// </summary>
        protected override string[] AxisLabels => new[] { "Left", "Right", "Top", "Bottom", "Soft X", "Soft Y" };
        protected override int AxisCount => 6;
        
        [InputPort("L", "Left", 0)] public FloatInput inputLeft = new FloatInput();
        [InputPort("R", "Right", 1)] public FloatInput inputRight = new FloatInput();
        [InputPort("T", "Top", 2)] public FloatInput inputTop = new FloatInput();
        [InputPort("B", "Bottom", 3)] public FloatInput inputBottom = new FloatInput();
        [InputPort("SX", "Softness X", 4)] public FloatInput inputSoftnessX = new FloatInput();
        [InputPort("SY", "Softness Y", 5)] public FloatInput inputSoftnessY = new FloatInput();

        [OutputPort("L", "Left", 0)] public FloatOutput outputLeft = new FloatOutput();
        [OutputPort("R", "Right", 1)] public FloatOutput outputRight = new FloatOutput();
        [OutputPort("T", "Top", 2)] public FloatOutput outputTop = new FloatOutput();
        [OutputPort("B", "Bottom", 3)] public FloatOutput outputBottom = new FloatOutput();
        [OutputPort("SX", "Softness X", 4)] public FloatOutput outputSoftnessX = new FloatOutput();
        [OutputPort("SY", "Softness Y", 5)] public FloatOutput outputSoftnessY = new FloatOutput();

        // 현재값들
        private ReactiveProperty<float> currentLeft = new ReactiveProperty<float>(0f);
        private ReactiveProperty<float> currentRight = new ReactiveProperty<float>(0f);
        private ReactiveProperty<float> currentTop = new ReactiveProperty<float>(0f);
        private ReactiveProperty<float> currentBottom = new ReactiveProperty<float>(0f);
        private ReactiveProperty<float> currentSoftnessX = new ReactiveProperty<float>(0f);
        private ReactiveProperty<float> currentSoftnessY = new ReactiveProperty<float>(0f);

        // === 추상 메서드 구현 ===
        protected override void InitializeCurrentValueList()
        {
            // The list position decides which property an axis index refers to, so it must follow
            // the same order as AxisLabels.
            currentValueList = new List<ReactiveProperty<float>>
            {
                currentLeft, currentRight, currentTop, currentBottom, currentSoftnessX, currentSoftnessY
            };
        }

        protected override List<float> GetDefaultValues()
        {
            // There is one zero per axis in AxisLabels order, matching the initial values of the
            // six properties.
            return new List<float> { 0f, 0f, 0f, 0f, 0f, 0f };
        }

        protected override void SetupInputSubscriptions()
        {
            // ThrottleFrame(1) passes on only the last value, after a frame goes by with no new
            // one, so a burst of edits within a frame reaches the layer as a single write.
            inputLeft.OnFloatChanged.ThrottleFrame(1).Subscribe(v => currentLeft.Value = v).AddTo(this);
            inputRight.OnFloatChanged.ThrottleFrame(1).Subscribe(v => currentRight.Value = v).AddTo(this);
            inputTop.OnFloatChanged.ThrottleFrame(1).Subscribe(v => currentTop.Value = v).AddTo(this);
            inputBottom.OnFloatChanged.ThrottleFrame(1).Subscribe(v => currentBottom.Value = v).AddTo(this);
            // Softness is cast to int before it is stored, which truncates toward zero: 12.7
            // becomes 12 and -3.9 becomes -3. Values arriving through this path are therefore
            // always whole numbers.
            inputSoftnessX.OnFloatChanged.ThrottleFrame(1).Subscribe(v => currentSoftnessX.Value = (int)v).AddTo(this);
            inputSoftnessY.OnFloatChanged.ThrottleFrame(1).Subscribe(v => currentSoftnessY.Value = (int)v).AddTo(this);
        }

        protected override void SetupOutputSubscriptions()
        {
            // LayerRectMaskModule의 고유 로직
            currentLeft.Subscribe(v =>
            {
                // LayerRectMask는 Left, Top, Right, Bottom이 하나의 Vector4임
                if (targetLayerAPI != null)
                {
                    // This is a read-modify-write. It takes the layer's whole padding vector,
                    // changes only x, and writes the vector back so the other three edges keep
                    // their values. Padding packs x = Left, y = Bottom, z = Right, w = Top, which
                    // is why Right writes z and Top writes w below.
                    var maskValue = targetLayerAPI.GetRectMaskPadding().Value;
                    maskValue.x = v; // X = Left
                    targetLayerAPI.SetRectMaskPadding(maskValue);
                }
                // The output fires whether or not a layer is bound. Subscribing to a
                // ReactiveProperty emits its current value at once, so each output also receives
                // its starting value when this method runs.
                outputLeft.OnNext(v);
            }).AddTo(this);
            
            currentRight.Subscribe(v =>
            {
                if (targetLayerAPI != null)
                {
                    var maskValue = targetLayerAPI.GetRectMaskPadding().Value;
                    maskValue.z = v; // Z = Right
                    targetLayerAPI.SetRectMaskPadding(maskValue);
                }
                outputRight.OnNext(v);
            }).AddTo(this);
            
            currentTop.Subscribe(v =>
            {
                if (targetLayerAPI != null)
                {
                    var maskValue = targetLayerAPI.GetRectMaskPadding().Value;
                    maskValue.w = v; // W = Top
                    targetLayerAPI.SetRectMaskPadding(maskValue);
                }
                outputTop.OnNext(v);
            }).AddTo(this);

            currentBottom.Subscribe(v =>
            {
                if (targetLayerAPI != null)
                {
                    var maskValue = targetLayerAPI.GetRectMaskPadding().Value;
                    maskValue.y = v; // Y = Bottom
                    targetLayerAPI.SetRectMaskPadding(maskValue);
                }
                outputBottom.OnNext(v);
            }).AddTo(this);
            
            currentSoftnessX.Subscribe(v =>
            {
                // This repeats the truncation from the input side before the value goes into the
                // softness vector, but the output still receives v itself rather than intV.
                int intV = (int)v;
                if (targetLayerAPI != null)
                {
                    var softness = targetLayerAPI.GetRectMaskSoftness().Value;
                    softness.x = intV;
                    targetLayerAPI.SetRectMaskSoftness(softness);
                }
                outputSoftnessX.OnNext(v);
            }).AddTo(this);

            currentSoftnessY.Subscribe(v =>
            {
                int intV = (int)v;
                if (targetLayerAPI != null)
                {
                    var softness = targetLayerAPI.GetRectMaskSoftness().Value;
                    softness.y = intV;
                    targetLayerAPI.SetRectMaskSoftness(softness);
                }
                outputSoftnessY.OnNext(v);
            }).AddTo(this);
        }

        protected override void SubscribeToLayerValue()
        {
            if (targetLayerAPI != null)
            {
                // Each slot holds a separate subscription to the layer's padding and copies one
                // component into its property, with slots 0 to 5 in axis order. When the incoming
                // component equals what the property already holds, no notification goes out, so a
                // padding write made by SetupOutputSubscriptions does not trigger another
                // SetRectMaskPadding.
                disposableList[0] = targetLayerAPI.GetRectMaskPadding().Subscribe(padding => currentLeft.Value = padding.x);
                disposableList[1] = targetLayerAPI.GetRectMaskPadding().Subscribe(padding => currentRight.Value = padding.z);
                disposableList[2] = targetLayerAPI.GetRectMaskPadding().Subscribe(padding => currentTop.Value = padding.w);
                disposableList[3] = targetLayerAPI.GetRectMaskPadding().Subscribe(padding => currentBottom.Value = padding.y);
                // Softness components are assigned into float properties here without the int cast
                // used on the input path.
                disposableList[4] = targetLayerAPI.GetRectMaskSoftness().Subscribe(softness => currentSoftnessX.Value = softness.x);
                disposableList[5] = targetLayerAPI.GetRectMaskSoftness().Subscribe(softness => currentSoftnessY.Value = softness.y);
            }
        }

        protected override void ReconnectAllPorts()
        {
            // The null-conditional skips any port with no Port bound. Inputs reconnect from the in
            // side and outputs from the out side.
            inputLeft.Port?.ReconnectFromIn();
            inputRight.Port?.ReconnectFromIn();
            inputTop.Port?.ReconnectFromIn();
            inputBottom.Port?.ReconnectFromIn();
            inputSoftnessX.Port?.ReconnectFromIn();
            inputSoftnessY.Port?.ReconnectFromIn();
            outputLeft.Port?.ReconnectFromOut();
            outputRight.Port?.ReconnectFromOut();
            outputTop.Port?.ReconnectFromOut();
            outputBottom.Port?.ReconnectFromOut();
            outputSoftnessX.Port?.ReconnectFromOut();
            outputSoftnessY.Port?.ReconnectFromOut();
        }

        protected override (float min, float max)[] GetSliderRanges()
        {
            var ranges = new (float min, float max)[6];

            // The indices match AxisLabels: the four padding edges slide over 0 to 500, and the
            // two softness values over 0 to 100.
            ranges[0] = (0f, 500f);
            ranges[1] = (0f, 500f);
            ranges[2] = (0f, 500f);
            ranges[3] = (0f, 500f);
            ranges[4] = (0f, 100f);
            ranges[5] = (0f, 100f);

            return ranges;
        }
    }
}
