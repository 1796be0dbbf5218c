/*
 * Supplies the position-specific parts of a layer transform node: three float axes with input and
 * output ports, defaults of zero and slider ranges of ±1000. The shared logic lives in
 * LayerTransformModule. Each input value, throttled by one frame, sets its axis property. Each
 * axis change writes that one component into the layer's position and emits it on its output. The
 * layer's position stream in turn sets the axis properties, with one subscription per axis stored
 * in disposableList slots 0 to 2.
 */
using SymeVex.UIToolkit;
using System.Collections.Generic;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Layer", "LayerPosition", "LayerPosition", 0, "LayerPosition", false, null)]
    public class LayerPositionModule : LayerTransformModule
    {
        protected override string TransformType => "Position";
        protected override string[] AxisLabels => new[] { "X", "Y", "Z" };
        protected override int AxisCount => 3;
        
        // Input ports
        [InputPort("X", "Position X", 0)]
        public FloatInput inputX = new FloatInput(false);
        [InputPort("Y", "Position Y", 1)]
        public FloatInput inputY = new FloatInput(false);
        [InputPort("Z", "Position Z", 2)]
        public FloatInput inputZ = new FloatInput(false);

        // Output ports
        [OutputPort("X", "Position X", 0)]
        public FloatOutput outputX = new FloatOutput();
        [OutputPort("Y", "Position Y", 1)]
        public FloatOutput outputY = new FloatOutput();
        [OutputPort("Z", "Position Z", 2)]
        public FloatOutput outputZ = new FloatOutput();

        // Reactive properties
        private ReactiveProperty<float> currentX = new ReactiveProperty<float>(0f);
        private ReactiveProperty<float> currentY = new ReactiveProperty<float>(0f);
        private ReactiveProperty<float> currentZ = new ReactiveProperty<float>(0f);

        /// <summary>
        /// The X, Y, Z order matches AxisLabels and the port indexes 0 to 2.
        /// </summary>
        protected override void InitializeCurrentValueList()
        {
            currentValueList = new List<ReactiveProperty<float>> { currentX, currentY, currentZ };
        }

        protected override List<float> GetDefaultValues()
        {
            return new List<float> { 0f, 0f, 0f };
        }

        protected override void SetupInputSubscriptions()
        {
            // ThrottleFrame(1) passes a value on only after a frame with no newer input, so a
            // burst collapses to its last value.
            inputX.OnFloatChanged
                .ThrottleFrame(1)
                .Subscribe(v =>
                {
                    currentX.Value = v;
                }).AddTo(this);
            inputY.OnFloatChanged
                .ThrottleFrame(1)
                .Subscribe(v =>
                {
                    currentY.Value = v;
                }).AddTo(this);
            inputZ.OnFloatChanged
                .ThrottleFrame(1)
                .Subscribe(v =>
                {
                    currentZ.Value = v;
                }).AddTo(this);
        }

        protected override void SetupOutputSubscriptions()
        {
            // Read-modify-write keeps the other two axes: with the layer at (1, 2, 3), setting X
            // to 5 writes (5, 2, 3). The output still emits when no layer is targeted.
            currentX.Subscribe(v =>
            {
                if (targetLayerAPI != null)
                {
                    Vector3 pos = targetLayerAPI.GetPosition().Value;
                    pos.x = v;
                    targetLayerAPI.SetPosition(pos);
                }
                outputX.OnNext(v);
            }).AddTo(this);
            
            currentY.Subscribe(v =>
            {
                if (targetLayerAPI != null)
                {
                    Vector3 pos = targetLayerAPI.GetPosition().Value;
                    pos.y = v;
                    targetLayerAPI.SetPosition(pos);
                }
                outputY.OnNext(v);
            }).AddTo(this);
            
            currentZ.Subscribe(v =>
            {
                if (targetLayerAPI != null)
                {
                    Vector3 pos = targetLayerAPI.GetPosition().Value;
                    pos.z = v;
                    targetLayerAPI.SetPosition(pos);
                }
                outputZ.OnNext(v);
            }).AddTo(this);
        }

        /// <summary>
        /// Each axis gets its own subscription and slot. If the layer echoes a written position,
        /// ReactiveProperty skips unchanged values, so the axis setter is not run again.
        /// </summary>
        protected override void SubscribeToLayerValue()
        {
            if (targetLayerAPI != null)
            {
                disposableList[0] = targetLayerAPI.GetPosition()
                    .Subscribe(pos => currentX.Value = pos.x);
                disposableList[1] = targetLayerAPI.GetPosition()
                    .Subscribe(pos => currentY.Value = pos.y);
                disposableList[2] = targetLayerAPI.GetPosition()
                    .Subscribe(pos => currentZ.Value = pos.z);
            }
        }

        /// <summary>
        /// Reconnects all six ports, inputs from the in side and outputs from the out side.
        /// </summary>
        protected override void ReconnectAllPorts()
        {
            inputX.Port?.ReconnectFromIn();
            inputY.Port?.ReconnectFromIn();
            inputZ.Port?.ReconnectFromIn();
            outputX.Port?.ReconnectFromOut();
            outputY.Port?.ReconnectFromOut();
            outputZ.Port?.ReconnectFromOut();
        }

        /// <summary>
        /// One (min, max) pair per axis, in X, Y, Z order.
        /// </summary>
        protected override (float min, float max)[] GetSliderRanges()
        {
            return new[]
            {
                (-1000f, 1000f),
                (-1000f, 1000f),
                (-1000f, 1000f)
            };
        }
    }
}
