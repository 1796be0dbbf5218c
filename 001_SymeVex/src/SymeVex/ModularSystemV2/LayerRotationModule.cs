/*
 * Links a layer's three rotation components to float node ports. Each input passes through a
 * one-frame throttle into a private ReactiveProperty. Each property writes its component into the
 * layer's rotation vector and republishes the value on its output port. SubscribeToLayerValue
 * feeds layer-side rotation changes back into the same properties, and since a ReactiveProperty
 * stays silent when assigned its current value, that round trip stops after one pass.
 */
using System;
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;


namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Layer", "LayerRotation", "LayerRotation")]
    public class LayerRotationModule : LayerTransformModule
    {
        // === 레이어 트랜스폼 데이터 정의 ===
        protected override string TransformType => "Rotation";
        /// <summary>
        /// The X, Y, Z order is shared by the port indices, currentValueList, the disposableList
        /// slots and GetSliderRanges.
        /// </summary>
        protected override string[] AxisLabels => new[] { "X", "Y", "Z" };
        protected override int AxisCount => 3;
        
        [InputPort("X", "Rotation X", 0)] public FloatInput inputX = new FloatInput();
        [InputPort("Y", "Rotation Y", 1)] public FloatInput inputY = new FloatInput();
        [InputPort("Z", "Rotation Z", 2)] public FloatInput inputZ = new FloatInput();

        [OutputPort("X", "Rotation X", 0)] public FloatOutput outputX = new FloatOutput();
        [OutputPort("Y", "Rotation Y", 1)] public FloatOutput outputY = new FloatOutput();
        [OutputPort("Z", "Rotation Z", 2)] public FloatOutput outputZ = new FloatOutput();

        // 현재값들
        private ReactiveProperty<float> currentX = new ReactiveProperty<float>(0f);
        private ReactiveProperty<float> currentY = new ReactiveProperty<float>(0f);
        private ReactiveProperty<float> currentZ = new ReactiveProperty<float>(0f);

        // === 추상 메서드 구현 ===
        protected override void InitializeCurrentValueList()
        {
            currentValueList = new List<ReactiveProperty<float>>
            {
                currentX, currentY, currentZ
            };
        }

        protected override List<float> GetDefaultValues()
        {
            // There is one zero per axis, in the same order as currentValueList.
            return new List<float> { 0f, 0f, 0f };
        }

        protected override void SetupInputSubscriptions()
        {
            // Only the last value of a burst reaches currentX, one frame after the input goes
            // quiet, so a rapid series of edits ends in a single layer write.
            inputX.OnFloatChanged.ThrottleFrame(1).Subscribe(v => currentX.Value = v).AddTo(this);
            inputY.OnFloatChanged.ThrottleFrame(1).Subscribe(v => currentY.Value = v).AddTo(this);
            inputZ.OnFloatChanged.ThrottleFrame(1).Subscribe(v => currentZ.Value = v).AddTo(this);
        }

        protected override void SetupOutputSubscriptions()
        {
            // LayerRotationModule의 고유 로직
            currentX.Subscribe(v =>
            {
                if (targetLayerAPI != null)
                {
                    // This reads the whole rotation vector and replaces only x, so Y and Z are
                    // kept. For example, with rotation (10, 20, 30) and v = 45, the layer receives
                    // (45, 20, 30).
                    var rotation = targetLayerAPI.GetRotation().Value;
                    rotation.x = v;
                    targetLayerAPI.SetRotation(rotation);
                }
                // The output fires even with no target layer. Because subscribing to a
                // ReactiveProperty emits its current value at once, outputs also receive the
                // starting value when this method runs.
                outputX.OnNext(v);
            }).AddTo(this);
            
            currentY.Subscribe(v =>
            {
                if (targetLayerAPI != null)
                {
                    var rotation = targetLayerAPI.GetRotation().Value;
                    rotation.y = v;
                    targetLayerAPI.SetRotation(rotation);
                }
                outputY.OnNext(v);
            }).AddTo(this);
            
            currentZ.Subscribe(v =>
            {
                if (targetLayerAPI != null)
                {
                    var rotation = targetLayerAPI.GetRotation().Value;
                    rotation.z = v;
                    targetLayerAPI.SetRotation(rotation);
                }
                outputZ.OnNext(v);
            }).AddTo(this);
        }

        protected override void SubscribeToLayerValue()
        {
            if (targetLayerAPI != null)
            {
                // These are three separate subscriptions to the same rotation stream, one per axis
                // slot in X, Y, Z order, each copying a single component.
                disposableList[0] = targetLayerAPI.GetRotation().Subscribe(rot => currentX.Value = rot.x);
                disposableList[1] = targetLayerAPI.GetRotation().Subscribe(rot => currentY.Value = rot.y);
                disposableList[2] = targetLayerAPI.GetRotation().Subscribe(rot => currentZ.Value = rot.z);
            }
        }

        protected override void ReconnectAllPorts()
        {
            // Ports with no Port bound are skipped by the null-conditional.
            inputX.Port?.ReconnectFromIn();
            inputY.Port?.ReconnectFromIn();
            inputZ.Port?.ReconnectFromIn();
            outputX.Port?.ReconnectFromOut();
            outputY.Port?.ReconnectFromOut();
            outputZ.Port?.ReconnectFromOut();
        }

        protected override (float min, float max)[] GetSliderRanges()
        {
            var ranges = new (float min, float max)[3];

            
            // Each axis slider spans one full turn in either direction.
            ranges[0] = (-360f, 360f);
            ranges[1] = (-360f, 360f);
            ranges[2] = (-360f, 360f);

            return ranges;
        }
    }
}
