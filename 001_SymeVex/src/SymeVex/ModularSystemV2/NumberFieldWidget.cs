/*
 * Edits one numeric endpoint by dragging sideways or by typing an exact value. Each constructor
 * wraps the endpoint in getValue/setValue closures and resolves both bounds, then Build lays out
 * the labels and wires three pointer callbacks that share the press state. A press that never
 * passes the threshold falls through to BeginTextEdit. Drag and typed input both go through Apply
 * for clamping, MIDI calls setValue directly, and every endpoint change refreshes the value label.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    // Drag/scroll number field bound to a FloatEndpoint or IntEndpoint. Drag on
    // the widget scrubs the value over its bounds (override min/max, else the
    // endpoint's own range, else sensitivity-scaled); a plain click opens an
    // inline TextField for exact entry.
    public class NumberFieldWidget : PanelWidget
    {
        private readonly string defaultLabel;
        private readonly Func<float> getValue;
        private readonly Action<float> setValue;
        private readonly bool isInt;
        /// <summary>
        /// Null means that side has no bound, because there is neither a parsable override nor an
        /// endpoint range.
        /// </summary>
        private readonly float? minBound;
        private readonly float? maxBound;

        private Label nameLabel;
        private Label valueLabel;
        private TextField editField;

        /// <summary>
        /// Shared by the down, move and up callbacks; the press position and start value are
        /// snapshotted so each move is measured from the origin and repeated moves do not drift.
        /// </summary>
        private bool pointerHeld;
        private bool scrubbing;
        private Vector3 pressPosition;
        private float scrubStartValue;
        /// <summary>
        /// Horizontal pixels the pointer must travel before a press becomes a scrub; a shorter
        /// gesture counts as a click.
        /// </summary>
        private const float ScrubThreshold = 4f;

        public NumberFieldWidget(PanelWidgetData data, Module module, FloatEndpoint endpoint)
            : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;
            getValue = () => endpoint.Value;
            setValue = v => endpoint.Value = v;
            isInt = false;
            minBound = ResolveBound(data.minValue, endpoint.HasRange, endpoint.Min);
            maxBound = ResolveBound(data.maxValue, endpoint.HasRange, endpoint.Max);
            // Build must run before the subscription, since UpdateVisual writes to the valueLabel
            // that Build creates.
            Build();
            endpoint.Observe().Subscribe(_ => UpdateVisual()).AddTo(subscriptions);
        }

        public NumberFieldWidget(PanelWidgetData data, Module module, IntEndpoint endpoint)
            : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;
            getValue = () => endpoint.Value;
            // Integer endpoints round every write, so a fractional scrub or lerp result such as
            // 3.6 lands on 4.
            setValue = v => endpoint.Value = Mathf.RoundToInt(v);
            isInt = true;
            minBound = ResolveBound(data.minValue, endpoint.HasRange, endpoint.Min);
            maxBound = ResolveBound(data.maxValue, endpoint.HasRange, endpoint.Max);
            Build();
            endpoint.Observe().Subscribe(_ => UpdateVisual()).AddTo(subscriptions);
        }

        protected override string DefaultLabel => defaultLabel;

        // Retargeted MIDI payload: 0..1 lerps across whichever bounds are effective
        // (explicit overrides win, then the endpoint's own range). With neither, MIDI
        // has no meaningful target, so the call silently no-ops.
        public override void ApplyMidiValue(float value)
        {
            // Example: bounds 0..10 and input 0.25 give 2.5, and inputs outside 0..1 are clamped
            // first. Without both bounds there is nothing to map onto.
            if (!minBound.HasValue || !maxBound.HasValue) return;
            setValue(Mathf.Lerp(minBound.Value, maxBound.Value, Mathf.Clamp01(value)));
        }

        /// <summary>
        /// Each side resolves on its own, so a parsable min override can pair with the endpoint's
        /// own max.
        /// </summary>
        private static float? ResolveBound(string overrideRaw, bool endpointHasRange, float endpointBound)
        {
            if (WidgetValue.TryParseFloat(overrideRaw, out var parsed)) return parsed;
            if (!endpointHasRange) return null;
            return endpointBound;
        }

        private void Build()
        {
            Body.style.backgroundColor = Data.offColor;
            Body.style.flexDirection = FlexDirection.Row;
            Body.style.alignItems = Align.Center;
            Body.style.paddingLeft = 8f;
            Body.style.paddingRight = 8f;

            nameLabel = new Label(DisplayLabel);
            nameLabel.style.flexGrow = 1f;
            nameLabel.style.flexShrink = 1f;
            nameLabel.style.overflow = Overflow.Hidden;
            nameLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
            nameLabel.style.fontSize = LabelFontSize;
            nameLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            nameLabel.style.color = PanelTheme.TextPrimary;
            nameLabel.pickingMode = PickingMode.Ignore;
            Body.Add(nameLabel);

            valueLabel = new Label();
            valueLabel.style.unityTextAlign = TextAnchor.MiddleRight;
            valueLabel.style.fontSize = LabelFontSize;
            valueLabel.style.color = Data.onColor;
            valueLabel.pickingMode = PickingMode.Ignore;
            Body.Add(valueLabel);

            Body.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only the primary button starts a gesture, and presses are ignored while the
                // inline editor is open.
                if (evt.button != 0 || editField != null) return;
                pointerHeld = true;
                scrubbing = false;
                pressPosition = evt.position;
                scrubStartValue = getValue();
                // Capture keeps move and up events coming to Body even after the pointer leaves it
                // mid-drag.
                Body.CapturePointer(evt.pointerId);
                evt.StopPropagation();
            });

            Body.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (!pointerHeld) return;
                float dx = evt.position.x - pressPosition.x;
                // Once scrubbing starts the threshold no longer applies, so dragging back near the
                // press point keeps scrubbing.
                if (!scrubbing && Mathf.Abs(dx) < ScrubThreshold) return;
                scrubbing = true;
                Apply(scrubStartValue + dx * PerPixel());
            });

            Body.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (!pointerHeld) return;
                pointerHeld = false;
                Body.ReleasePointer(evt.pointerId);
                // A release that never crossed the threshold opens exact text entry.
                if (!scrubbing) BeginTextEdit();
            });

            UpdateVisual();
        }

        private float PerPixel()
        {
            // With two distinct bounds, 200 pixels sweep the whole span, so bounds 0..10 give 0.05
            // per pixel. Approximately rules out a zero span.
            if (minBound.HasValue && maxBound.HasValue && !Mathf.Approximately(minBound.Value, maxBound.Value))
                return Mathf.Abs(maxBound.Value - minBound.Value) / 200f;
            // Without usable bounds, speed grows with the square root of the start value: from 100
            // it is 10 * 0.03 = 0.3 per pixel, and near zero it floors at 0.01, or 0.05 for
            // integers.
            float scaled = Mathf.Max(0.01f, Mathf.Pow(Mathf.Abs(scrubStartValue), 0.5f) * 0.03f);
            return isInt ? Mathf.Max(0.05f, scaled) : scaled;
        }

        private void Apply(float raw)
        {
            // The Min/Max pairing tolerates reversed bounds: with min 10 and max 0, raw 15 is
            // raised to at least 0, then lowered to at most 10, giving 10. With a single bound,
            // only that side is clamped.
            if (minBound.HasValue) raw = Mathf.Max(raw, Mathf.Min(minBound.Value, maxBound ?? minBound.Value));
            if (maxBound.HasValue) raw = Mathf.Min(raw, Mathf.Max(maxBound.Value, minBound ?? maxBound.Value));
            setValue(raw);
        }

        private void BeginTextEdit()
        {
            if (editField != null) return;
            editField = new TextField { value = FormatValue() };
            editField.style.position = Position.Absolute;
            // Zero insets on an absolute field cover the whole body, hiding both labels while
            // editing.
            editField.style.right = editField.style.bottom = editField.style.top = editField.style.left = 0f;
            editField.style.fontSize = LabelFontSize;
            PanelTheme.StyleTextInput(editField);
            Body.Add(editField);

            editField.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    EndTextEdit(commit: true);
                    evt.StopPropagation();
                }
                else if (evt.keyCode == KeyCode.Escape)
                {
                    EndTextEdit(commit: false);
                    evt.StopPropagation();
                }
            });
            // Losing focus commits like Enter; a repeat call after the edit has ended returns at
            // EndTextEdit's null check.
            editField.RegisterCallback<FocusOutEvent>(_ => EndTextEdit(commit: true));
            // Focus is deferred to a scheduled callback so the field is in the panel first, and
            // the null checks cover an edit that ended before it ran.
            editField.schedule.Execute(() =>
            {
                editField?.Focus();
                editField?.SelectAll();
            });
        }

        private void EndTextEdit(bool commit)
        {
            if (editField == null) return;
            var field = editField;
            // Cleared before removal so any focus-out raised while detaching finds no field and
            // returns early.
            editField = null;
            // Text that fails to parse leaves the value unchanged, and parsed text is clamped by
            // Apply just like a drag.
            if (commit && WidgetValue.TryParseFloat(field.value, out var parsed)) Apply(parsed);
            field.RemoveFromHierarchy();
            UpdateVisual();
        }

        private string FormatValue()
        {
            if (isInt) return Mathf.RoundToInt(getValue()).ToString(CultureInfo.InvariantCulture);
            // At most three decimals with the invariant '.' separator: 1.23456 shows as 1.235 and
            // 2 shows as 2.
            return getValue().ToString("0.###", CultureInfo.InvariantCulture);
        }

        private void UpdateVisual()
        {
            valueLabel.text = FormatValue();
        }
    }
}
