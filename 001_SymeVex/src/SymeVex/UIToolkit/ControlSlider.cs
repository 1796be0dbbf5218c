/*
 * A labelled horizontal slider whose reactive Value drives a fill bar and a two-decimal readout.
 * Dragging with the left button maps the pointer's x to a value between Min and Max. A double
 * click swaps the readout for a text field, where Enter or loss of focus commits the text and
 * Escape cancels it. Dragging, committed text, SetValue and SetNormalizedValue all snap to Step
 * when it is positive and then clamp to Min..Max, while writes made directly to Value.Value skip
 * both.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;

namespace SymeVex.UIToolkit
{
    public class ControlSlider : VisualElement
    {
        private readonly VisualElement fillBar;
        private readonly Label valueLabel;
        private readonly TextField textField;
        private readonly Label nameLabel;
        private bool isDragging;
        private bool isEditMode;

        /// <summary>
        /// UniRx's ReactiveProperty does not notify when the same value is set again, so changing
        /// Min or Max alone leaves the bar out of date until Value changes.
        /// </summary>
        public ReactiveProperty<float> Value { get; } = new ReactiveProperty<float>();
        public float Min { get; set; } = 0f;
        public float Max { get; set; } = 1f;
        /// <summary>
        /// Zero or a negative value turns snapping off.
        /// </summary>
        public float Step { get; set; } = 0f;
        public string Label { get => nameLabel.text; set => nameLabel.text = value; }
        public string MidiTargetId { get; set; }

        public ControlSlider()
        {
            style.flexDirection = FlexDirection.Column;
            style.minWidth = 100;
            style.minHeight = 36;

            nameLabel = new Label("Parameter");
            nameLabel.style.fontSize = 10;
            nameLabel.style.color = new Color(0.7f, 0.7f, 0.7f);
            nameLabel.style.marginBottom = 2;
            nameLabel.pickingMode = PickingMode.Ignore;
            Add(nameLabel);

            var sliderContainer = new VisualElement();
            sliderContainer.style.flexDirection = FlexDirection.Row;
            sliderContainer.style.height = 20;
            sliderContainer.style.backgroundColor = new Color(0.15f, 0.15f, 0.15f);
            sliderContainer.style.borderTopLeftRadius = 3;
            sliderContainer.style.borderTopRightRadius = 3;
            sliderContainer.style.borderBottomLeftRadius = 3;
            sliderContainer.style.borderBottomRightRadius = 3;
            sliderContainer.style.overflow = Overflow.Hidden;
            Add(sliderContainer);

            fillBar = new VisualElement();
            fillBar.style.position = Position.Absolute;
            fillBar.style.left = 0;
            fillBar.style.top = 0;
            fillBar.style.bottom = 0;
            fillBar.style.backgroundColor = new Color(0.3f, 0.5f, 0.8f, 0.6f);
            fillBar.pickingMode = PickingMode.Ignore;
            sliderContainer.Add(fillBar);

            valueLabel = new Label("0.00");
            valueLabel.style.position = Position.Absolute;
            valueLabel.style.left = 0;
            valueLabel.style.right = 0;
            valueLabel.style.top = 0;
            valueLabel.style.bottom = 0;
            valueLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            valueLabel.style.fontSize = 11;
            valueLabel.style.color = Color.white;
            valueLabel.pickingMode = PickingMode.Ignore;
            sliderContainer.Add(valueLabel);

            textField = new TextField();
            textField.style.position = Position.Absolute;
            textField.style.left = 0;
            textField.style.right = 0;
            textField.style.top = 0;
            textField.style.bottom = 0;
            // Hidden until edit mode; it covers the readout inside the same container.
            textField.style.display = DisplayStyle.None;
            textField.style.marginTop = 0;
            textField.style.marginBottom = 0;
            textField.style.marginLeft = 0;
            textField.style.marginRight = 0;
            sliderContainer.Add(textField);

            SetupEvents(sliderContainer);

            // ReactiveProperty emits its current value on subscribe, so this call also draws the
            // initial state.
            Value.Subscribe(v => UpdateVisual());
        }

        private void SetupEvents(VisualElement sliderContainer)
        {
            sliderContainer.RegisterCallback<PointerDownEvent>(evt =>
            {
                // While editing, clicks inside the container belong to the text field and must not
                // start a drag.
                if (isEditMode) return;
                if (evt.button != 0) return;

                isDragging = true;
                sliderContainer.CapturePointer(evt.pointerId);
                // Each press also sets the value, so both presses of a double click move the value
                // to the click point before edit mode opens.
                UpdateValueFromPosition(evt.localPosition.x, sliderContainer.resolvedStyle.width);
                evt.StopPropagation();
            });

            sliderContainer.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (!isDragging) return;
                // Because the pointer is captured, positions beyond the ends still arrive, and
                // they are clamped to Min or Max.
                UpdateValueFromPosition(evt.localPosition.x, sliderContainer.resolvedStyle.width);
            });

            sliderContainer.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (isDragging)
                {
                    isDragging = false;
                    sliderContainer.ReleasePointer(evt.pointerId);
                }
            });

            sliderContainer.RegisterCallback<ClickEvent>(evt =>
            {
                if (evt.clickCount == 2 && !isEditMode)
                {
                    EnterEditMode();
                }
            });

            textField.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    ExitEditMode(true);
                    evt.StopPropagation();
                }
                else if (evt.keyCode == KeyCode.Escape)
                {
                    ExitEditMode(false);
                    evt.StopPropagation();
                }
            });

            textField.RegisterCallback<FocusOutEvent>(evt =>
            {
                // The guard skips a second commit when Enter or Escape has already left edit mode
                // and focus is lost afterwards, so a later focus-out cannot override an Escape.
                if (isEditMode)
                {
                    ExitEditMode(true);
                }
            });
        }

        private void UpdateValueFromPosition(float x, float width)
        {
            // Width is 0 before layout; returning here avoids dividing by it.
            if (width <= 0) return;
            float normalizedPos = Mathf.Clamp01(x / width);
            // Example: with Min 0 and Max 10, x 30 of width 120 gives 0.25 and then 2.5.
            float newValue = Mathf.Lerp(Min, Max, normalizedPos);
            
            if (Step > 0)
            {
                // Snapping rounds to a multiple of Step counted from zero, not from Min, and
                // happens before the clamp; with Step 0.25 a raw 0.6 gives 0.6 / 0.25 = 2.4, which
                // rounds to 2 and yields 0.5, and with Min 0.1 a snapped 0 is clamped to 0.1,
                // which is not a multiple of Step.
                newValue = Mathf.Round(newValue / Step) * Step;
            }
            
            Value.Value = Mathf.Clamp(newValue, Min, Max);
        }

        private void UpdateVisual()
        {
            // Unity's InverseLerp returns 0 when Min equals Max, which leaves the bar empty.
            float normalizedValue = Mathf.InverseLerp(Min, Max, Value.Value);
            fillBar.style.width = Length.Percent(normalizedValue * 100);
            valueLabel.text = Value.Value.ToString("F2");
        }

        private void EnterEditMode()
        {
            isEditMode = true;
            valueLabel.style.display = DisplayStyle.None;
            textField.style.display = DisplayStyle.Flex;
            // The field starts with the two-decimal text, so committing it unchanged can round a
            // finer value to two decimals.
            textField.value = Value.Value.ToString("F2");
            textField.Focus();
            textField.SelectAll();
        }

        private void ExitEditMode(bool apply)
        {
            if (apply)
            {
                // Text that does not parse leaves Value as it was, but edit mode still closes.
                if (float.TryParse(textField.value, out float newValue))
                {
                    if (Step > 0)
                    {
                        newValue = Mathf.Round(newValue / Step) * Step;
                    }
                    Value.Value = Mathf.Clamp(newValue, Min, Max);
                }
            }

            isEditMode = false;
            textField.style.display = DisplayStyle.None;
            valueLabel.style.display = DisplayStyle.Flex;
        }

        public void SetValue(float value)
        {
            if (Step > 0)
            {
                value = Mathf.Round(value / Step) * Step;
            }
            Value.Value = Mathf.Clamp(value, Min, Max);
        }

        public void SetNormalizedValue(float normalized)
        {
            // Mathf.Lerp clamps its factor, so inputs outside 0–1 give Min or Max; with Min 2 and
            // Max 6, an input of 0.5 gives 4 before snapping.
            SetValue(Mathf.Lerp(Min, Max, normalized));
        }

        /// <summary>
        /// Lets UXML create the slider; because it uses the base VisualElement traits, Min, Max,
        /// Step and Label can be set only from code.
        /// </summary>
        public new class UxmlFactory : UxmlFactory<ControlSlider, VisualElement.UxmlTraits> { }
    }
}
