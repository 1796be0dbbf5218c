/*
 * Module that emits a slider's value through a float output, with the slider's bounds held in two
 * reactive properties. Text fields, float input ports and loaded data all write into sliderMin and
 * sliderMax. Their subscribers push the bounds into the slider and mirror them into the fields
 * without raising field events. Saving reads the bounds and the last emitted value into a
 * SliderModuleData. Focusing a bound field hands its state to an edit command handler for undo.
 */
using RendaRo;
using SymeVex.Command;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.ModularSystem
{
    public class SliderModule : Module
    {
        [SerializeField] private SliderModuleData sliderModuleData;

        [SerializeField] private TMP_InputField minInputField;
        public TMP_InputField MinInputField => minInputField;
        [SerializeField] private FloatInput minInput;

        [SerializeField] private TMP_InputField maxInputField;
        public TMP_InputField MaxInputField => maxInputField;
        [SerializeField] private FloatInput maxInput;

        [SerializeField] private Slider slider;
        [SerializeField] private FloatOutput floatOutput;

        public ReactiveProperty<float> sliderMin = new ReactiveProperty<float>();
        public ReactiveProperty<float> sliderMax = new ReactiveProperty<float>(1);
        private float sliderValue;

        [Header("Undo")]
        [SerializeField] private SliderModuleMinEditCommandHandler sliderModuleMinEditCommandHandler;
        [SerializeField] private SliderModuleMaxEditCommandHandler sliderModuleMaxEditCommandHandler;


        [System.Serializable]
        public class SliderModuleData : PolymorphicModuleData
        {
            public float min;
            public float max;
            public float value;
        }
        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            // SetupEvent runs before any saved values are applied, so the field and slider
            // assignments below already flow through the subscriptions.
            base.Init(null, null, id);
            sliderModuleData = new SliderModuleData();

            sliderModuleData.moduleType = ModuleType.Normal;
            sliderModuleData.moduleID = id;
            if (_moduleData == null)
            {
                sliderModuleData.guidStr = System.Guid.NewGuid().ToString("N");
                sliderModuleData.moduleName = gameObject.name;
            }
            else
            {
                if (PolymorphicModuleData.TryCast<SliderModuleData>(_moduleData, rawJson, out var derived))
                {
                    sliderModuleData = derived;
                    // Bounds are applied before the value because the slider clamps its value to
                    // its range. With saved min 0, max 10 and value 7, setting the value while max
                    // was still 1 would give 1.
                    minInputField.text = sliderModuleData.min.ToString();
                    maxInputField.text = sliderModuleData.max.ToString();
                    slider.value = sliderModuleData.value;
                    gameObject.transform.localPosition = sliderModuleData.position;

                    SetupMidiFromModuleData(sliderModuleData);
                }
                else
                {
                    Debug.LogError("キャスト失敗");
                }
            }
                moduleData = sliderModuleData;
        }

        protected override void SetupEvent()
        {
            // A ReactiveProperty subscriber receives the current value at once, so the slider
            // starts with bounds 0 and 1.
            sliderMin.Subscribe(value =>
            {
                slider.minValue = value;
                minInputField.SetTextWithoutNotify(value.ToString());
            }).AddTo(this);

            sliderMax.Subscribe(value =>
            {
                slider.maxValue = value;
                maxInputField.SetTextWithoutNotify(value.ToString());
            }).AddTo(this);

            sliderMax.Value = 1;

            minInput.OnFloatChanged.Subscribe(value =>
            {
                sliderMin.Value = value;
            }).AddTo(this);

            maxInput.OnFloatChanged.Subscribe(value =>
            {
                sliderMax.Value = value;
            }).AddTo(this);

            // Selectの最初に値を保存
            minInputField.onSelect.AsObservable().Subscribe(_ =>
            {
                sliderModuleMinEditCommandHandler.SelectInput(sliderModuleData.guidStr, minInputField);
            }).AddTo(this);

            minInputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                // Text that does not parse and is not empty, such as "-", leaves the bound
                // unchanged.
                if (float.TryParse(value, out var result))
                {
                    sliderMin.Value = result;
                }
                else if (value == "")
                {
                    // When this changes the bound, the subscriber writes "0" into the field.
                    // Clearing the text afterwards keeps the field empty while the user types.
                    sliderMin.Value = 0;
                    minInputField.SetTextWithoutNotify("");
                }
            }).AddTo(this);

            maxInputField.onSelect.AsObservable().Subscribe(_ =>
            {
                sliderModuleMaxEditCommandHandler.SelectInput(sliderModuleData.guidStr, maxInputField);

            }).AddTo(this);

            maxInputField.onValueChanged.AsObservable().Subscribe(value =>
            {
                if (float.TryParse(value, out var result))
                {
                    sliderMax.Value = result;
                }
                else if (value == "")
                {
                    sliderMax.Value = 0;
                    maxInputField.SetTextWithoutNotify("");
                }
            }).AddTo(this);


            // sliderValue caches the last emitted value, because GetDerivedModuleData saves this
            // field rather than reading the slider.
            slider.OnValueChangedAsObservable().Subscribe(value =>
            {
                sliderValue = value;
                floatOutput.OnNext(value);
            }).AddTo(this);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            sliderModuleData = (SliderModuleData)md;
            sliderModuleData.min = sliderMin.Value;
            sliderModuleData.max = sliderMax.Value;
            sliderModuleData.value = sliderValue;
            md = sliderModuleData;
            return md;
        }
    }
}
