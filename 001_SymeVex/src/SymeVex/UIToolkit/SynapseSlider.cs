using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Labelled slider used by nodes and player views. Its value changes arrive as the inner
    /// Slider's ChangeEvent, which bubbles to this element.
    /// </summary>
    public class SynapseSlider : VisualElement, INotifyValueChanged<float>
    {
        public new class UxmlFactory : UxmlFactory<SynapseSlider, UxmlTraits> { }

        private readonly Label label;
        private readonly Slider slider;

        public float MinValue { get => slider.lowValue; set => slider.lowValue = value; }
        public float MaxValue { get => slider.highValue; set => slider.highValue = value; }
        public SliderDirection Direction { get => slider.direction; set => slider.direction = value; }
        public string LabelText { get => label.text; set => label.text = value; }

        public float Value
        {
            get => slider.value;
            set => slider.value = value;
        }

        float INotifyValueChanged<float>.value
        {
            get => Value;
            set => Value = value;
        }

        public void SetValueWithoutNotify(float newValue) => slider.SetValueWithoutNotify(newValue);

        public SynapseSlider()
        {
            label = new Label();
            label.pickingMode = PickingMode.Ignore;
            slider = new Slider(0f, 1f);
            slider.style.flexGrow = 1;
            Add(label);
            Add(slider);
        }
    }
}
