/*
 * Connects a layer's X and Y scale to float node ports. Inputs pass through a one-frame throttle
 * into private ReactiveProperty values that start at 1. Each value writes its component into the
 * layer's scale and republishes it on its output. SubscribeToLayerValue copies layer scale changes
 * back into those values, and an unchanged assignment raises no notification, which ends the loop.
 */
using System;
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;


namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Layer", "LayerScale", "LayerScale")]
    public class LayerScaleModule : LayerTransformModule
    {
        // === 레이어 트랜스폼 데이터 정의 ===
        protected override string TransformType => "Scale";
        protected override string[] AxisLabels => new[] { "X", "Y" };
        protected override int AxisCount => 2;
        
        [InputPort("X", "Scale X", 0)] public FloatInput inputX = new FloatInput();
        [InputPort("Y", "Scale Y", 1)] public FloatInput inputY = new FloatInput();

        [OutputPort("X", "Scale X", 0)] public FloatOutput outputX = new FloatOutput();
        [OutputPort("Y", "Scale Y", 1)] public FloatOutput outputY = new FloatOutput();

        // 현재값들 (기본값 1.0으로 설정)
        private ReactiveProperty<float> currentX = new ReactiveProperty<float>(1f);
        /// <summary>
        /// Both properties start at 1 rather than 0, which matches GetDefaultValues.
        /// </summary>
        private ReactiveProperty<float> currentY = new ReactiveProperty<float>(1f);

        // === 추상 메서드 구현 ===
        protected override void InitializeCurrentValueList()
        {
            currentValueList = new List<ReactiveProperty<float>>
            {
                currentX, currentY
            };
        }

        protected override List<float> GetDefaultValues()
        {
            // There is one entry per axis, in the same order as currentValueList.
            return new List<float> { 1f, 1f };
        }

        protected override void SetupInputSubscriptions()
        {
            // The subscriptions are made before the inputs are set to 1 below, so any change
            // notification those assignments raise already flows through the throttle into
            // currentX and currentY.
            inputX.OnFloatChanged.ThrottleFrame(1).Subscribe(v => currentX.Value = v).AddTo(this);
            inputY.OnFloatChanged.ThrottleFrame(1).Subscribe(v => currentY.Value = v).AddTo(this);
            
            // Scale은 기본값을 1로 설정
            inputX.Value = 1f;
            inputY.Value = 1f;
        }

        protected override void SetupOutputSubscriptions()
        {
            // LayerScaleModule의 고유 로직
            currentX.Subscribe(v =>
            {
                if (targetLayerAPI != null)
                {
                    // Replacing only x keeps the layer's y scale. For example, with scale (2, 3)
                    // and v = 0.5, the layer receives (0.5, 3).
                    var scale = targetLayerAPI.GetScale().Value;
                    scale.x = v;
                    targetLayerAPI.SetScale(scale);
                }
                // The output fires even when no layer is bound, so downstream nodes still follow
                // this value.
                outputX.OnNext(v);
            }).AddTo(this);
            
            currentY.Subscribe(v =>
            {
                if (targetLayerAPI != null)
                {
                    var scale = targetLayerAPI.GetScale().Value;
                    scale.y = v;
                    targetLayerAPI.SetScale(scale);
                }
                outputY.OnNext(v);
            }).AddTo(this);
        }

        protected override void SubscribeToLayerValue()
        {
            if (targetLayerAPI != null)
            {
                // These are two subscriptions to the same scale stream, one per axis slot, each
                // copying one component.
                disposableList[0] = targetLayerAPI.GetScale().Subscribe(scale => currentX.Value = scale.x);
                disposableList[1] = targetLayerAPI.GetScale().Subscribe(scale => currentY.Value = scale.y);
            }
        }

        protected override void ReconnectAllPorts()
        {
            // Ports with no Port bound are skipped.
            inputX.Port?.ReconnectFromIn();
            inputY.Port?.ReconnectFromIn();
            outputX.Port?.ReconnectFromOut();
            outputY.Port?.ReconnectFromOut();
        }

        protected override (float min, float max)[] GetSliderRanges()
        {
            // Both sliders run from 0 to 2, so the default of 1 sits at the middle.
            var ranges = new (float min, float max)[2];

            // Scale의 기본 범위: 0~2f
            ranges[0] = (0f, 2f);
            ranges[1] = (0f, 2f);

            return ranges;
        }
    }
}
