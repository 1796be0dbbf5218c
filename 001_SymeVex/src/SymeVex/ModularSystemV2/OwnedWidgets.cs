/*
 * Builds UI Toolkit controls that tie panel widgets to module endpoints: a text field or read-only
 * text display, an on/off toggle, a one-shot trigger button, and a button that writes fixed
 * values. Each widget builds its visuals in its constructor and registers pointer or key callbacks
 * that write to the endpoint. It also subscribes to the endpoint's observable so the visuals
 * follow the value, adding each subscription to the inherited subscriptions collection. MIDI input
 * arrives through ApplyMidiValue, where a midiWasOn flag turns levels into off-to-on edges.
 * WidgetValue holds shared invariant-culture parsing and tolerance comparisons.
 */
using System;
using System.Globalization;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    public class TextInputWidget : PanelWidget
    {
        readonly string defaultLabel;
        /// <summary>
        /// True while the text field has focus, so endpoint updates do not overwrite text the user
        /// is typing.
        /// </summary>
        bool editing;

        public TextInputWidget(PanelWidgetData data, Module module, TextEndpoint endpoint) : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;
            // Small caption pinned top-left; picking is ignored so clicks reach the field or body
            // underneath.
            var label = new Label(DisplayLabel);
            label.style.position = Position.Absolute;
            label.style.top = 2;
            label.style.left = 6;
            label.style.fontSize = 9;
            label.style.color = PanelTheme.TextMuted;
            label.pickingMode = PickingMode.Ignore;
            Body.Add(label);

            // Read-only endpoints get a centred label driven only by the observable; the early
            // return skips building the editable field.
            if (endpoint.IsReadOnly)
            {
                var valueLabel = new Label();
                valueLabel.style.position = Position.Absolute;
                valueLabel.style.top = valueLabel.style.right = valueLabel.style.bottom = valueLabel.style.left = 0f;
                valueLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
                valueLabel.style.fontSize = LabelFontSize;
                valueLabel.style.color = PanelTheme.TextPrimary;
                valueLabel.pickingMode = PickingMode.Ignore;
                Body.Add(valueLabel);
                endpoint.Observe().Subscribe(text => valueLabel.text = text).AddTo(subscriptions);
                return;
            }

            // Starts from the endpoint's current value; top 14 leaves room for the caption placed
            // at top 2.
            var field = new TextField {value = endpoint.Value};
            field.style.position = Position.Absolute;
            field.style.right = field.style.left = 4;
            field.style.top = 14;
            field.style.bottom = 4;
            field.style.fontSize = LabelFontSize;
            PanelTheme.StyleTextInput(field);
            Body.Add(field);

            field.RegisterCallback<FocusInEvent>(_ => editing = true);
            // Losing focus commits the typed text, so clicking elsewhere keeps the edit.
            field.RegisterCallback<FocusOutEvent>(_ =>
            {
                editing = false;
                endpoint.Value = field.value;
            });
            field.RegisterCallback<KeyDownEvent>(evt =>
            {
                // Enter commits while keeping focus, so editing stays true and outside updates are
                // still held back; stopping propagation keeps the key from reaching parent
                // elements.
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    endpoint.Value = field.value;
                    evt.StopPropagation();
                }
                else if (evt.keyCode == KeyCode.Escape)
                {
                    // Escape restores the endpoint's value without raising a change event; focus
                    // is kept, so a later focus-out writes that same value back.
                    field.SetValueWithoutNotify(endpoint.Value);
                    evt.StopPropagation();
                }
            });
            endpoint.Observe().Subscribe(text =>
            {
                // Updates that arrive while editing are dropped rather than queued.
                if (!editing) field.SetValueWithoutNotify(text);
            }).AddTo(subscriptions);
        }

        protected override string DefaultLabel => defaultLabel;
        /// <summary>
        /// Text has no MIDI mapping, so this widget opts out.
        /// </summary>
        public override bool AcceptsMidi => false;
    }

    public class ToggleWidget : PanelWidget
    {
        readonly string defaultLabel;
        readonly BoolEndpoint endpoint;
        /// <summary>
        /// Last MIDI on/off state, used only in latching mode to act on the off-to-on edge.
        /// </summary>
        bool midiWasOn;

        public ToggleWidget(PanelWidgetData data, Module module, BoolEndpoint endpoint) : base(data, module)
        {
            this.endpoint = endpoint;
            defaultLabel = endpoint.DisplayName;
            var label = new Label(DisplayLabel);
            label.style.position = Position.Absolute;
            label.style.top = label.style.right = label.style.bottom = label.style.left = 0f;
            label.style.unityTextAlign = TextAnchor.MiddleCenter;
            label.style.whiteSpace = WhiteSpace.Normal;
            label.style.fontSize = LabelFontSize;
            label.style.unityFontStyleAndWeight = FontStyle.Bold;
            label.pickingMode = PickingMode.Ignore;
            Body.Add(label);

            Body.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only the primary button (0) acts.
                if (evt.button != 0) return;
                // Momentary mode always sets true on press; latching mode flips, so false becomes
                // true and the next press makes it false.
                endpoint.Value = Data.momentary || !endpoint.Value;
                // Capturing the pointer makes the matching pointer-up arrive even when released
                // outside Body, so a momentary toggle cannot stay stuck on.
                if (Data.momentary) PointerCaptureHelper.CapturePointer(Body, evt.pointerId);
                evt.StopPropagation();
            });
            Body.RegisterCallback<PointerUpEvent>(evt =>
            {
                // Latching toggles ignore release; only momentary ones turn off here.
                if (!Data.momentary) return;
                PointerCaptureHelper.ReleasePointer(Body, evt.pointerId);
                endpoint.Value = false;
            });
            endpoint.Observe().Subscribe(v =>
            {
                // Background follows the value, and ReadableTextColor picks the label colour
                // against that background.
                var c = v ? Data.onColor : Data.offColor;
                Body.style.backgroundColor = c;
                label.style.color = ReadableTextColor(c);
            }).AddTo(subscriptions);
        }

        protected override string DefaultLabel => defaultLabel;

        public override void ApplyMidiValue(float value)
        {
            // Momentary mode mirrors the MIDI level directly, on for as long as IsMidiOn holds.
            if (Data.momentary)
            {
                endpoint.Value = IsMidiOn(value);
                return;
            }

            var on = IsMidiOn(value);
            // Latching mode flips only on a rising edge: a sequence off, on, on, off, on flips the
            // value twice.
            if (on && !midiWasOn) endpoint.Value = !endpoint.Value;
            midiWasOn = on;
        }
    }

    public class TriggerButtonWidget : PanelWidget
    {
        /// <summary>
        /// Length of the on-colour flash after each fire, in milliseconds.
        /// </summary>
        const long FlashMilliseconds = 120;
        readonly string defaultLabel;
        readonly TriggerEndpoint endpoint;
        bool midiWasOn;

        public TriggerButtonWidget(PanelWidgetData data, Module module, TriggerEndpoint endpoint) : base(data, module)
        {
            this.endpoint = endpoint;
            defaultLabel = endpoint.DisplayName;
            // A trigger has no lasting state, so it starts in the off colour.
            Body.style.backgroundColor = Data.offColor;
            var label = new Label(DisplayLabel);
            label.style.position = Position.Absolute;
            label.style.top = label.style.right = label.style.bottom = label.style.left = 0f;
            label.style.unityTextAlign = TextAnchor.MiddleCenter;
            label.style.whiteSpace = WhiteSpace.Normal;
            label.style.fontSize = LabelFontSize;
            label.style.unityFontStyleAndWeight = FontStyle.Bold;
            label.style.color = ReadableTextColor(Data.offColor);
            label.pickingMode = PickingMode.Ignore;
            Body.Add(label);

            Body.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != 0) return;
                endpoint.Fire();
                evt.StopPropagation();
            });
            // Each fire shows the on colour and schedules its own revert; if two fires land within
            // 120 ms, the first fire's pending revert ends the flash early.
            endpoint.Observe().Subscribe(_ =>
            {
                Body.style.backgroundColor = Data.onColor;
                label.style.color = ReadableTextColor(Data.onColor);
                Body.schedule.Execute(() =>
                {
                    Body.style.backgroundColor = Data.offColor;
                    label.style.color = ReadableTextColor(Data.offColor);
                }).ExecuteLater(FlashMilliseconds);
            }).AddTo(subscriptions);
        }

        protected override string DefaultLabel => defaultLabel;

        public override void ApplyMidiValue(float value)
        {
            var on = IsMidiOn(value);
            // A held MIDI control fires once on its rising edge and does not repeat.
            if (on && !midiWasOn) endpoint.Fire();
            midiWasOn = on;
        }
    }

    /// <summary>
    /// Number parsing uses the invariant culture, so "0.5" reads the same in every locale;
    /// NumberStyles.Float accepts sign, exponent, surrounding whitespace and a decimal point but no
    /// thousands separators.
    /// </summary>
    internal static class WidgetValue
    {
        /// <summary>
        /// Returns the fallback for null, empty or unparsable text.
        /// </summary>
        public static float ParseFloat(string raw, float fallback) => float.TryParse(raw,
            NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;

        public static bool TryParseFloat(string raw, out float value) => float.TryParse(raw,
            NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// Each bound is resolved separately: widget text wins, else the endpoint's range if it has
        /// one, else 0 to 1. With minValue empty, maxValue "5" and an endpoint range of -12 to 12,
        /// the result is -12 to 5.
        /// </summary>
        public static void ResolveRange(PanelWidgetData data, bool endpointHasRange, float endpointMin, float endpointMax, out float min, out float max)
        {
            min = ParseFloat(data.minValue, endpointHasRange ? endpointMin : 0f);
            max = ParseFloat(data.maxValue, endpointHasRange ? endpointMax : 1f);
        }

        /// <summary>
        /// Absolute tolerance of 0.0001, independent of magnitude.
        /// </summary>
        public static bool Approximately(float a, float b) => Mathf.Abs(a - b) < 0.0001f;

        /// <summary>
        /// A per-channel difference under 0.004, just above one 8-bit step (1/255 ≈ 0.0039), counts
        /// as equal.
        /// </summary>
        public static bool Approximately(Color a, Color b)
            => Mathf.Abs(a.r - b.r) < 0.004f && Mathf.Abs(a.g - b.g) < 0.004f
               && Mathf.Abs(a.b - b.b) < 0.004f && Mathf.Abs(a.a - b.a) < 0.004f;
    }

    public class ValueButtonWidget : PanelWidget
    {
        readonly string defaultLabel;
        /// <summary>
        /// Stored by SetupPress so ApplyMidiValue can repeat the same press and release actions the
        /// pointer triggers.
        /// </summary>
        Action pressAction;
        Action releaseAction;
        bool midiWasOn;

        public ValueButtonWidget(PanelWidgetData data, Module module, FloatEndpoint endpoint) : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;
            // Defaults of 1 and 0 apply when the widget text is missing or unparsable.
            var onValue = WidgetValue.ParseFloat(data.onValue, 1f);
            var offValue = WidgetValue.ParseFloat(data.offValue, 0f);
            var label = BuildLabel();
            SetupPress(() => endpoint.Value = onValue, () => endpoint.Value = offValue);
            // The button is lit when the endpoint value is within tolerance of onValue.
            endpoint.Observe().Subscribe(v => UpdateLit(label, WidgetValue.Approximately(v, onValue))).AddTo(subscriptions);
        }

        public ValueButtonWidget(PanelWidgetData data, Module module, IntEndpoint endpoint) : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;
            // Parsed as float, then rounded, so "1.6" becomes 2.
            var onValue = Mathf.RoundToInt(WidgetValue.ParseFloat(data.onValue, 1f));
            var offValue = Mathf.RoundToInt(WidgetValue.ParseFloat(data.offValue, 0f));
            var label = BuildLabel();
            SetupPress(() => endpoint.Value = onValue, () => endpoint.Value = offValue);
            endpoint.Observe().Subscribe(v => UpdateLit(label, v == onValue)).AddTo(subscriptions);
        }

        public ValueButtonWidget(PanelWidgetData data, Module module, ColorEndpoint endpoint) : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;
            var label = BuildLabel();
            // This variant writes the widget's own on and off colours to the endpoint.
            SetupPress(() => endpoint.Value = Data.onColor, () => endpoint.Value = Data.offColor);
            // The background stays at the on colour it sends, so the lit state is shown by a
            // border instead.
            Body.style.backgroundColor = Data.onColor;
            label.style.color = ReadableTextColor(Data.onColor);
            endpoint.Observe().Subscribe(v => SetLitBorder(WidgetValue.Approximately(v, Data.onColor))).AddTo(subscriptions);
        }

        protected override string DefaultLabel => defaultLabel;

        Label BuildLabel()
        {
            var label = new Label(DisplayLabel);
            label.style.position = Position.Absolute;
            label.style.top = label.style.right = label.style.bottom = label.style.left = 0f;
            label.style.unityTextAlign = TextAnchor.MiddleCenter;
            label.style.whiteSpace = WhiteSpace.Normal;
            label.style.fontSize = LabelFontSize;
            label.style.unityFontStyleAndWeight = FontStyle.Bold;
            label.pickingMode = PickingMode.Ignore;
            Body.Add(label);
            return label;
        }

        /// <summary>
        /// Press runs on any primary-button down; release runs on pointer-up only in momentary
        /// mode.
        /// </summary>
        void SetupPress(Action press, Action release)
        {
            pressAction = press;
            releaseAction = release;
            Body.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != 0) return;
                press();
                if (Data.momentary) PointerCaptureHelper.CapturePointer(Body, evt.pointerId);
                evt.StopPropagation();
            });
            Body.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (!Data.momentary) return;
                PointerCaptureHelper.ReleasePointer(Body, evt.pointerId);
                release();
            });
        }

        public override void ApplyMidiValue(float value)
        {
            var on = IsMidiOn(value);
            // A rising MIDI edge presses; a falling edge releases only in momentary mode, matching
            // pointer-up.
            if (on && !midiWasOn)
            {
                pressAction?.Invoke();
            }
            else if (!on && midiWasOn && Data.momentary)
            {
                releaseAction?.Invoke();
            }
            midiWasOn = on;
        }

        void UpdateLit(Label label, bool lit)
        {
            var c = lit ? Data.onColor : Data.offColor;
            Body.style.backgroundColor = c;
            label.style.color = ReadableTextColor(c);
        }

        void SetLitBorder(bool lit)
        {
            // A lit state draws a 3-pixel white border on all four sides; unlit sets the width to
            // 0.
            var width = lit ? 3f : 0f;
            Body.style.borderTopWidth = Body.style.borderBottomWidth = Body.style.borderLeftWidth = Body.style.borderRightWidth = width;
            Body.style.borderTopColor = Body.style.borderBottomColor = Body.style.borderLeftColor = Body.style.borderRightColor = Color.white;
        }
    }
}
