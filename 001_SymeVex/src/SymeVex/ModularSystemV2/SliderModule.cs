/*
 * A slider node keeps its min, max and value in reactive properties and sends the value to the
 * float output whenever it changes. The three input ports, the node's embedded slider, a larger
 * control-panel slider and MIDI can all set those properties. Saved data is copied into the
 * properties on initialize or load, and copied back out in GetDerivedModuleData. SetupEvent links
 * the ports to the properties, and each UI builder makes a SynapseSlider that follows the
 * properties and writes user drags back into sliderValue. Orientation only affects the
 * control-panel slider.
 */
using uOSC;
using UnityEngine;
using UnityEngine.Events;

using SymeVex.UIToolkit;
using UnityEngine.UIElements;
using System;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("UI", "Slider", "Slider", 0, "Slider")]
    public class SliderModule : Module
    {
        /// <summary>
        /// This is the persisted state object; it is replaced on initialize, on a successful load
        /// and on every GetDerivedModuleData call.
        /// </summary>
        [SerializeField]
        SliderModuleData sliderModuleData;

        SynapseSlider synapseSlider;
        /// <summary>
        /// The control-panel slider is separate from the embedded one; it is built only in
        /// CreateControlUI.
        /// </summary>
        SynapseSlider controlSlider;
        VisualElement sliderContainer;
        
        [InputPort("Min", "Min", 0)]
        public FloatInput minInput = new FloatInput(true);

        [InputPort("Max", "Max", 1)]
        public FloatInput maxInput = new FloatInput(true);

        [InputPort("Value", "Value", 2)]
        public FloatInput valueInput = new FloatInput(false);

        [OutputPort("Out", "Out", 0)]
        public FloatOutput floatOutput = new FloatOutput();

        /// <summary>
        /// These properties are the live state that every UI and port reads from. Setting a
        /// ReactiveProperty to its current value raises no notification, which ends the loop where
        /// a slider callback writes sliderValue and the sliderValue subscription writes the slider
        /// again.
        /// </summary>
        public ReactiveProperty<float> sliderMin = new ReactiveProperty<float>(0);
        public ReactiveProperty<float> sliderMax = new ReactiveProperty<float>(1);
        public ReactiveProperty<float> sliderValue = new ReactiveProperty<float>(0);
        public ReactiveProperty<bool> isVertical = new ReactiveProperty<bool>(true);

        [Serializable]
        public class SliderModuleData : PolymorphicModuleData
        {
            public float min;
            public float max = 1;
            public float value;
            public bool isVertical = true;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            sliderModuleData = new SliderModuleData();
            sliderModuleData.moduleType = ModuleType.Normal;
            sliderModuleData.moduleID = id;
            
            sliderModuleData.min = 0;
            sliderModuleData.max = 1;
            sliderModuleData.value = 0;
            sliderModuleData.isVertical = true;

            // The Max port is seeded with 1 so it agrees with the default range of 0 to 1.
            maxInput.Value = 1f;
            sliderMin.Value = sliderModuleData.min;
            sliderMax.Value = sliderModuleData.max;
            sliderValue.Value = sliderModuleData.value;
            isVertical.Value = sliderModuleData.isVertical;

            return sliderModuleData;
        }
        
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // If the cast fails, the method returns false and leaves the current data and
            // properties untouched.
            if (PolymorphicModuleData.TryCast<SliderModuleData>(baseData, rawJson, out var data))
            {
                sliderModuleData = data;
                
                sliderMin.Value = sliderModuleData.min;
                sliderMax.Value = sliderModuleData.max;
                sliderValue.Value = sliderModuleData.value;
                isVertical.Value = sliderModuleData.isVertical;
                
                // The loaded object also becomes the base moduleData, so later saves reuse this
                // instance.
                moduleData = sliderModuleData;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            minInput.OnFloatChanged.Subscribe(value =>
            {
                sliderMin.Value = value;
            }).AddTo(this);

            maxInput.OnFloatChanged.Subscribe(value =>
            {
                sliderMax.Value = value;
            }).AddTo(this);

            valueInput.OnFloatChanged.Subscribe(value =>
            {
                sliderValue.Value = value;
            }).AddTo(this);

            // A ReactiveProperty sends its current value when subscribed, so the output gets the
            // initial value as soon as SetupEvent runs.
            sliderValue.Subscribe(value =>
            {
                floatOutput.OnNext(value);
            }).AddTo(this);

            // Only orientation is written into the data here; min, max and value are copied in
            // GetDerivedModuleData.
            isVertical.Subscribe(v =>
            {
                sliderModuleData.isVertical = v;
            }).AddTo(this);
        }

        public override void InitCustomUI()
        {
            synapseSlider = new SynapseSlider();
            synapseSlider.Direction = SliderDirection.Horizontal;
            synapseSlider.style.width = 120;
            synapseSlider.style.height = 40;
            synapseSlider.style.alignSelf = Align.Center;
            
            // The slider starts from the current values, and the subscriptions below keep it in
            // step afterwards.
            synapseSlider.MinValue = sliderMin.Value;
            synapseSlider.MaxValue = sliderMax.Value;
            synapseSlider.Value = sliderValue.Value;

            sliderMin.Subscribe(value =>
            {
                synapseSlider.MinValue = value;
            }).AddTo(this);

            sliderMax.Subscribe(value =>
            {
                synapseSlider.MaxValue = value;
            }).AddTo(this);

            sliderValue.Subscribe(value =>
            {
                synapseSlider.Value = value;
            }).AddTo(this);
            
            synapseSlider.RegisterValueChangedCallback(evt =>
            {
                sliderValue.Value = evt.newValue;
            });

            RegisterMidiControl("slider", v =>
            {
                // Mathf.Lerp clamps v to the range 0 to 1 and maps it onto the current range. For
                // example, with min 0 and max 10, v = 0.25 gives 2.5 and v = 1.5 gives 10.
                var val = Mathf.Lerp(sliderMin.Value, sliderMax.Value, v);
                sliderValue.Value = val;
            }, synapseSlider);

            GeneratedNode.AddContent(synapseSlider);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The direct cast throws if md is not a SliderModuleData. The current property values
            // overwrite whatever md held.
            sliderModuleData = (SliderModuleData)md;
            sliderModuleData.min = sliderMin.Value;
            sliderModuleData.max = sliderMax.Value;
            sliderModuleData.value = sliderValue.Value;
            sliderModuleData.isVertical = isVertical.Value;
            md = sliderModuleData;
            return md;
        }

        public override VisualElement CreateControlUI()
        {
            var root = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Column,
                    alignItems = Align.Center
                }
            };

            var buttonRow = new VisualElement();
            buttonRow.style.flexDirection = FlexDirection.Row;
            buttonRow.style.marginBottom = 8;

            // Each button only sets isVertical; its highlight follows from the subscription below,
            // so the two buttons always show opposite states.
            var verticalBtn = new Button(() => isVertical.Value = true) { text = "↕" };
            verticalBtn.style.width = 30;
            verticalBtn.style.height = 24;
            isVertical.Subscribe(v =>
            {
                verticalBtn.style.backgroundColor = v ? new Color(0.3f, 0.5f, 0.8f) : Color.clear;
            }).AddTo(this);
            buttonRow.Add(verticalBtn);

            var horizontalBtn = new Button(() => isVertical.Value = false) { text = "↔" };
            horizontalBtn.style.width = 30;
            horizontalBtn.style.height = 24;
            isVertical.Subscribe(v =>
            {
                horizontalBtn.style.backgroundColor = !v ? new Color(0.3f, 0.5f, 0.8f) : Color.clear;
            }).AddTo(this);
            buttonRow.Add(horizontalBtn);

            root.Add(buttonRow);

            sliderContainer = new VisualElement();
            sliderContainer.style.width = 150;
            sliderContainer.style.height = 60;
            sliderContainer.style.alignItems = Align.Center;
            sliderContainer.style.justifyContent = Justify.Center;

            controlSlider = new SynapseSlider();
            controlSlider.Direction = SliderDirection.Horizontal;
            controlSlider.style.width = 150;
            controlSlider.style.height = 60;
            controlSlider.MinValue = sliderMin.Value;
            controlSlider.MaxValue = sliderMax.Value;
            controlSlider.Value = sliderValue.Value;

            controlSlider.RegisterValueChangedCallback(evt =>
            {
                sliderValue.Value = evt.newValue;
            });

            sliderValue.Subscribe(value => controlSlider.Value = value).AddTo(this);
            sliderMin.Subscribe(value => controlSlider.MinValue = value).AddTo(this);
            sliderMax.Subscribe(value => controlSlider.MaxValue = value).AddTo(this);

            // A vertical layout keeps the slider's 150×60 size and horizontal direction, and
            // rotates it by -90°. The container's dimensions are swapped to 60×150 so the rotated
            // slider has room.
            isVertical.Subscribe(v =>
            {
                if (v)
                {
                    sliderContainer.style.width = 60;
                    sliderContainer.style.height = 150;
                    controlSlider.style.rotate = new Rotate(Angle.Degrees(-90));
                }
                else
                {
                    sliderContainer.style.width = 150;
                    sliderContainer.style.height = 60;
                    controlSlider.style.rotate = new Rotate(Angle.Degrees(0));
                }
            }).AddTo(this);

            sliderContainer.Add(controlSlider);
            root.Add(sliderContainer);

            // This uses the same clamped mapping as the embedded slider's MIDI control, registered
            // under its own name and tied to the control-panel slider.
            RegisterMidiControl("control-slider", v =>
            {
                var val = Mathf.Lerp(sliderMin.Value, sliderMax.Value, v);
                sliderValue.Value = val;
            }, controlSlider);

            return root;
        }
    }
}
