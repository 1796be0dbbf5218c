using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Custom Visual Element that represents an Opacity Slider.
    /// Styles the standard UI Toolkit Slider to match the AppUI design:
    /// - Dark pink background
    /// - Bright pink fill
    /// - Numeric value display
    /// </summary>
    public class OpacitySlider : VisualElement
    {
        private Slider slider;
        private VisualElement fillBar;
        private Label valueLabel;

        /// <summary>
        /// Builds the track, fill, slider and overlays in this order, so each later child draws
        /// over the earlier ones.
        /// </summary>
        public OpacitySlider()
        {
            AddToClassList("opacity-slider-container");
            style.position = Position.Relative;
            
            // Background (Track)
            style.backgroundColor = new Color(0.2f, 0.08f, 0.12f); // Dark Maroon/Pink
            
            // Fill Bar (Custom element to avoid renaming conflicts with Slider internal logic)
            fillBar = new VisualElement();
            // The fill is anchored to the bottom edge, so changing its height makes it grow upward
            // from the base of the track.
            fillBar.style.position = Position.Absolute;
            fillBar.style.bottom = 0;
            fillBar.style.left = 0;
            fillBar.style.right = 0;
            fillBar.style.backgroundColor = new Color(0.8f, 0.2f, 0.5f); // Bright Pink
            fillBar.style.height = Length.Percent(100); 
            // Pointer input passes through the fill to the slider underneath.
            fillBar.pickingMode = PickingMode.Ignore;
            Add(fillBar);

            // Slider Container
            slider = new Slider(0, 1, SliderDirection.Vertical);
            slider.value = 0f;
            // The slider covers the whole element, so a drag anywhere on the control changes the
            // value.
            slider.style.position = Position.Absolute;
            slider.style.width = Length.Percent(100);
            slider.style.height = Length.Percent(100);
            
            // Inline styling of the slider internals
            var tracker = slider.Q("unity-tracker");
            // The default track and thumb are hidden so that only the custom fill bar shows the
            // value.
            tracker.style.width = 0; // Hide default
            tracker.style.backgroundColor = Color.clear;
            tracker.style.borderLeftWidth = 0; // Hide default internal borders
            tracker.style.borderRightWidth = 0;
            
            var dragger = slider.Q("unity-dragger");
            dragger.style.display = DisplayStyle.None; // Remove thumb

            // Registered after the slider is created, so UpdateDisplay always has a slider to read
            // highValue from.
            slider.RegisterValueChangedCallback(OnValueChanged);
            Add(slider);

            // Value Label (Overlay)
            valueLabel = new Label("1.00");
            valueLabel.style.position = Position.Absolute;
            valueLabel.style.top = 5;
            valueLabel.style.width = Length.Percent(100);
            valueLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            valueLabel.style.color = Color.white;
            valueLabel.style.fontSize = 10;
            // The overlay labels ignore picking so that drags on the text still reach the slider.
            valueLabel.pickingMode = PickingMode.Ignore;
            Add(valueLabel);

            // Vertical Label (Rotated)
            var label = new Label("Opacity");
            label.style.position = Position.Absolute;
            label.style.top = Length.Percent(50);
            label.style.color = Color.white;
            label.style.fontSize = 10;
            label.pickingMode = PickingMode.Ignore;
            label.style.rotate = new Rotate(new Angle(-90)); // Vertical text
            Add(label);

            UpdateDisplay(slider.value);
        }

        private void OnValueChanged(ChangeEvent<float> evt)
        {
            UpdateDisplay(evt.newValue);
        }

        private void UpdateDisplay(float value)
        {
            // Returns early if called before the slider exists.
            if (slider == null) return;

            // Update Fill Bar height: value / high
            float percent = value / slider.highValue * 100f;
            fillBar.style.height = Length.Percent(percent);

            // Update Label
            valueLabel.text = value.ToString("0.00");
        }

        public float Value
        {
            get => slider.value;
            // Setting this raises the slider's change callback, which keeps the fill and readout
            // in step with the value.
            set => slider.value = value;
        }

        #region UXML Factory

        public new class UxmlFactory : UxmlFactory<OpacitySlider, UxmlTraits> { }

        public new class UxmlTraits : VisualElement.UxmlTraits
        {
            UxmlFloatAttributeDescription m_InitialValue = new UxmlFloatAttributeDescription { name = "initial-value", defaultValue = 100f };

            public override void Init(VisualElement ve, IUxmlAttributes bag, CreationContext cc)
            {
                base.Init(ve, bag, cc);
                var slider = ve as OpacitySlider;
                // Applies the layout attribute through Value, so the display updates the same way
                // as at run time.
                slider.Value = m_InitialValue.GetValueFromBag(bag, cc);
            }
        }

        #endregion
    }
}
