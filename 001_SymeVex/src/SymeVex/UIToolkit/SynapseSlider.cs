/*
 * Combines a UI Toolkit Label and Slider into one element and exposes the slider's range,
 * direction and value and the label's text as properties. Reads and writes of the value go
 * straight to the inner Slider, so clamping to the range and the ChangeEvent both come from Slider
 * itself. When the element is built from UXML, its traits apply the low-value, high-value and
 * value attributes.
 */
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

        public new class UxmlTraits : VisualElement.UxmlTraits
        {
            UxmlFloatAttributeDescription m_LowValue = new UxmlFloatAttributeDescription { name = "low-value", defaultValue = 0f };
            UxmlFloatAttributeDescription m_HighValue = new UxmlFloatAttributeDescription { name = "high-value", defaultValue = 1f };
            UxmlFloatAttributeDescription m_Value = new UxmlFloatAttributeDescription { name = "value", defaultValue = 0f };

            public override void Init(VisualElement ve, IUxmlAttributes bag, CreationContext cc)
            {
                base.Init(ve, bag, cc);
                var slider = (SynapseSlider)ve;
                // The range first, so that the value is taken within it.
                slider.MinValue = m_LowValue.GetValueFromBag(bag, cc);
                slider.MaxValue = m_HighValue.GetValueFromBag(bag, cc);
                // SetValueWithoutNotify is used here, so building the element from UXML raises no
                // ChangeEvent for the starting value.
                slider.SetValueWithoutNotify(m_Value.GetValueFromBag(bag, cc));
            }
        }

        private readonly Label label;
        private readonly Slider slider;

        public float MinValue { get => slider.lowValue; set => slider.lowValue = value; }
        public float MaxValue { get => slider.highValue; set => slider.highValue = value; }
        public SliderDirection Direction { get => slider.direction; set => slider.direction = value; }
        public string LabelText { get => label.text; set => label.text = value; }

        public float Value
        {
            get => slider.value;
            // Slider.value clamps to the current range, and an event is sent only when the stored
            // value actually changes.
            set => slider.value = value;
        }

        /// <summary>
        /// This explicit interface member forwards to Value, so binding code and the public
        /// property read and write the same slider.
        /// </summary>
        float INotifyValueChanged<float>.value
        {
            get => Value;
            set => Value = value;
        }

        public void SetValueWithoutNotify(float newValue) => slider.SetValueWithoutNotify(newValue);

        public SynapseSlider()
        {
            label = new Label();
            // The label is not pickable, so pointer events under it are taken by this element and
            // not by the label.
            label.pickingMode = PickingMode.Ignore;
            // The 0–1 range matches the UXML defaults, so an element created in code without
            // attributes behaves the same as one created from UXML.
            slider = new Slider(0f, 1f);
            // The slider takes up the free space along this element's main axis.
            slider.style.flexGrow = 1;
            Add(label);
            Add(slider);
        }
    }
}
