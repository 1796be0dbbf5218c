/*
 * Holds a float that is clamped between lowValue and highValue, and turns a vertical drag with the
 * primary button into value changes. Pressing the button records the starting value and y position
 * and captures the pointer. Each move recomputes the value from that starting point rather than
 * adding steps, so rounding does not build up over a drag. Releasing the button ends the drag.
 * Setting value sends a ChangeEvent only when the clamped result differs, while
 * SetValueWithoutNotify only stores the value and repaints.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace VJUITK
{
    /// <summary>
    /// Rotary knob for views built from UXML (e.g. the macro recorder's SpeedKnob). Dragging up
    /// raises the value, 150 px covering the whole range; changes are sent as ChangeEvent&lt;float&gt;.
    /// </summary>
    public class VJKnob : VisualElement, INotifyValueChanged<float>
    {
        public new class UxmlFactory : UxmlFactory<VJKnob, UxmlTraits> { }

        private const float DragPixelsForFullRange = 150f;

        private float currentValue;
        private bool dragging;
        private float dragStartValue;
        private float dragStartY;

        public float lowValue { get; set; }
        /// <summary>
        /// Changing lowValue or highValue does not re-clamp the current value; the new range takes
        /// effect only on the next set.
        /// </summary>
        public float highValue { get; set; } = 1f;

        public float value
        {
            get => currentValue;
            set
            {
                float clamped = Clamp(value);
                // Once a drag pushes the value past an end, the clamped result stops changing, so
                // no further events are sent.
                if (Mathf.Approximately(clamped, currentValue)) return;
                float previous = currentValue;
                SetValueWithoutNotify(clamped);
                using (var evt = ChangeEvent<float>.GetPooled(previous, clamped))
                {
                    evt.target = this;
                    SendEvent(evt);
                }
            }
        }

        public void SetValueWithoutNotify(float newValue)
        {
            currentValue = Clamp(newValue);
            MarkDirtyRepaint();
        }

        public VJKnob()
        {
            RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only the primary button (0) starts a drag.
                if (evt.button != 0) return;
                dragging = true;
                dragStartValue = currentValue;
                dragStartY = evt.position.y;
                this.CapturePointer(evt.pointerId);
                // Stops the press here so that ancestors do not also handle it.
                evt.StopPropagation();
            });
            RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (!dragging) return;
                // Moving up lowers y, which raises the value. For example, with a range of 0 to 1
                // and a start of 0.2, dragging 75 px up gives 0.2 + 75 × 1 / 150 = 0.7. Dragging
                // 150 px up gives 1.2, which is clamped to 1.
                value = dragStartValue + (dragStartY - evt.position.y) * (highValue - lowValue) / DragPixelsForFullRange;
            });
            RegisterCallback<PointerUpEvent>(evt =>
            {
                if (!dragging) return;
                dragging = false;
                this.ReleasePointer(evt.pointerId);
            });
        }

        /// <summary>
        /// Min and Max are used so that the clamp still works when lowValue is greater than
        /// highValue.
        /// </summary>
        private float Clamp(float v) => Mathf.Clamp(v, Mathf.Min(lowValue, highValue), Mathf.Max(lowValue, highValue));
    }
}
