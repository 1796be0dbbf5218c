/*
 * Turns a panel pad into an on/off switch for one module endpoint. Each constructor picks the on
 * and off values for its endpoint type, builds a centered label, stores the press action and
 * subscribes to the endpoint so the pad's colours follow its value. A left-button press and a MIDI
 * off-to-on edge both run the same stored action, which writes to the endpoint. The lit state is
 * then redrawn from the endpoint's change notification, not from the press itself.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// 値を切り替えるトグルパッド。押すと approximately(value, onValue) で分岐して
    /// on/off 値に切り替え、approximately(value, onValue) なら点灯色で表示する。型ごとにコンストラクタが異なる：
    /// FloatEndpoint = data.onValue/offValue（float 比較）、IntEndpoint = data.onValue/offValue を int 化、
    /// ColorEndpoint = data.onColor/offColor（Color 比較）を使う。
    /// </summary>
    public class ValueToggleWidget : PanelWidget
    {
        private readonly string defaultLabel;
        /// <summary>
        /// Press action stored by SetupPress, so ApplyMidiValue can run the same toggle as a
        /// pointer press.
        /// </summary>
        private Action toggleAction;
        /// <summary>
        /// Whether the previous MIDI value counted as on, so the toggle fires only on the off-to-on
        /// transition.
        /// </summary>
        private bool midiWasOn;

        /// <summary>Float 版。<see cref="PanelWidgetData.onValue"/> / <see cref="PanelWidgetData.offValue"/>（float 比較）を使用する。</summary>
        public ValueToggleWidget(PanelWidgetData data, Module module, FloatEndpoint endpoint)
            : base(data, module)
        {
            // Assigned before BuildLabel so DefaultLabel already returns the endpoint name while
            // the label is created.
            defaultLabel = endpoint.DisplayName;
            var onValue = WidgetValue.ParseFloat(data.onValue, 1f);
            var offValue = WidgetValue.ParseFloat(data.offValue, 0f);
            var label = BuildLabel();

            SetupPress(() =>
            {
                // Any value not approximately onValue, including a third value, switches to
                // onValue, and only an on state switches to off. With on 1 and off 0, a value of
                // 0.5 becomes 1.
                endpoint.Value = WidgetValue.Approximately(endpoint.Value, onValue) ? offValue : onValue;
            });

            endpoint.Observe()
                .Subscribe(v => UpdateLit(label, WidgetValue.Approximately(v, onValue)))
                .AddTo(subscriptions);
        }

        /// <summary>Int 版。<see cref="PanelWidgetData.onValue"/> / <see cref="PanelWidgetData.offValue"/> を int 化して比較する。</summary>
        public ValueToggleWidget(PanelWidgetData data, Module module, IntEndpoint endpoint)
            : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;
            // The parsed text is rounded, so an onValue of "2.6" compares as 3, and
            // Mathf.RoundToInt rounds halves to even, so "2.5" becomes 2.
            var onValue = Mathf.RoundToInt(WidgetValue.ParseFloat(data.onValue, 1f));
            var offValue = Mathf.RoundToInt(WidgetValue.ParseFloat(data.offValue, 0f));
            var label = BuildLabel();

            SetupPress(() =>
            {
                // Exact integer equality decides the branch, and any value other than onValue
                // switches to onValue.
                endpoint.Value = endpoint.Value == onValue ? offValue : onValue;
            });

            endpoint.Observe()
                .Subscribe(v => UpdateLit(label, v == onValue))
                .AddTo(subscriptions);
        }

        /// <summary>Color 版。<see cref="PanelWidgetData.onColor"/> / <see cref="PanelWidgetData.offColor"/>（Color 比較）を使用する。</summary>
        public ValueToggleWidget(PanelWidgetData data, Module module, ColorEndpoint endpoint)
            : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;
            var label = BuildLabel();

            SetupPress(() =>
            {
                // Colours are read from Data at each press rather than captured at construction as
                // in the float and int variants.
                endpoint.Value = WidgetValue.Approximately(endpoint.Value, Data.onColor) ? Data.offColor : Data.onColor;
            });

            endpoint.Observe()
                .Subscribe(v =>
                {
                    // The pad always shows one of the two configured colours, not the endpoint's
                    // own colour: any value not approximately onColor is drawn as offColor.
                    var color = WidgetValue.Approximately(v, Data.onColor) ? Data.onColor : Data.offColor;
                    Body.style.backgroundColor = color;
                    label.style.color = ReadableTextColor(color);
                })
                .AddTo(subscriptions);
        }

        protected override string DefaultLabel => defaultLabel;

        private Label BuildLabel()
        {
            var label = new Label(DisplayLabel);
            label.style.position = Position.Absolute;
            // Zero insets stretch the label over the whole Body so its text centers in the pad,
            // and Ignore lets presses reach Body's handler.
            label.style.right = label.style.bottom = label.style.top = label.style.left = 0f;
            label.style.unityTextAlign = TextAnchor.MiddleCenter;
            label.style.whiteSpace = WhiteSpace.Normal;
            label.style.fontSize = LabelFontSize;
            label.style.unityFontStyleAndWeight = FontStyle.Bold;
            label.pickingMode = PickingMode.Ignore;
            Body.Add(label);
            return label;
        }

        private void SetupPress(Action press)
        {
            toggleAction = press;
            Body.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only the primary button (0) toggles, and other buttons return without stopping
                // propagation.
                if (evt.button != 0)
                {
                    return;
                }
                press();
                // Stops the event here so ancestors of Body don't also handle the press.
                evt.StopPropagation();
            });
        }

        public override void ApplyMidiValue(float value)
        {
            var down = IsMidiOn(value);
            // Holding a MIDI control on toggles once, and another toggle needs a value that
            // IsMidiOn rejects first.
            if (down && !midiWasOn)
            {
                toggleAction?.Invoke();
            }
            midiWasOn = down;
        }

        private void UpdateLit(Label label, bool lit)
        {
            // The text colour comes from ReadableTextColor applied to the chosen background.
            var color = lit ? Data.onColor : Data.offColor;
            Body.style.backgroundColor = color;
            label.style.color = ReadableTextColor(color);
        }
    }
}
