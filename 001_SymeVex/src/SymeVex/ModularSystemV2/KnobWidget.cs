/*
 * Renders a rotary knob bound to a float or int endpoint, which the user changes by dragging
 * vertically or by sending a MIDI value. Each constructor sets a getter and a setter over the
 * endpoint, resolves the range and builds the label, dial and value text. It then subscribes so
 * that each endpoint change refreshes the readout and repaints the dial. Dragging, MIDI and
 * drawing all map values through the same min and max, and the int variant rounds when it writes.
 */
using System;
using System.Globalization;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    public class KnobWidget : PanelWidget
    {
        /// <summary>
        /// The arc starts at 135 degrees and sweeps 270. Because UI Toolkit's y axis points down,
        /// it runs from lower left over the top to lower right, leaving the gap at the bottom.
        /// </summary>
        const float ArcStartDegree = 135.0f;
        const float ArcSweepDegree = 270.0f;

        readonly string defaultLabel;
        readonly Func<float> getValue;
        readonly Action<float> setValue;
        readonly float min;
        readonly float max;
        readonly bool isInt;

        VisualElement dial;
        Label valueLabel;

        /// <summary>
        /// Drag state holds the value and pointer position captured at press time, so each move is
        /// measured from the start rather than accumulated.
        /// </summary>
        bool dragging;
        float dragStartValue;
        Vector3 dragStartPosition;

        public KnobWidget(PanelWidgetData data, Module module, FloatEndpoint endpoint) : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;
            getValue = () => endpoint.Value;
            setValue = v => endpoint.Value = v;
            WidgetValue.ResolveRange(data, endpoint.HasRange, endpoint.Min, endpoint.Max, out min, out max);
            isInt = false;

            Build();

            endpoint.Observe().Subscribe(_ => UpdateVisual()).AddTo(subscriptions);
        }

        public KnobWidget(PanelWidgetData data, Module module, IntEndpoint endpoint) : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;
            getValue = () => endpoint.Value;
            // Rounding happens here, so dragging and MIDI can compute in floats and still write
            // whole numbers.
            setValue = v => endpoint.Value = Mathf.RoundToInt(v);
            WidgetValue.ResolveRange(data, endpoint.HasRange, endpoint.Min, endpoint.Max, out min, out max);
            isInt = true;

            Build();

            endpoint.Observe().Subscribe(_ => UpdateVisual()).AddTo(subscriptions);
        }

        protected override string DefaultLabel => defaultLabel;

        /// <summary>
        /// The incoming value is clamped to 0..1 and mapped linearly; with min 20 and max 80, an
        /// input of 0.25 becomes 35.
        /// </summary>
        public override void ApplyMidiValue(float value) => setValue(Mathf.Lerp(min, max, Mathf.Clamp01(value)));

        void Build()
        {
            Body.style.flexDirection = FlexDirection.Column;
            Body.style.paddingTop = Body.style.paddingBottom = 2;

            var labelElement = new Label(DisplayLabel);
            labelElement.style.unityTextAlign = TextAnchor.MiddleCenter;
            labelElement.style.fontSize = LabelFontSize;
            labelElement.style.unityFontStyleAndWeight = FontStyle.Bold;
            labelElement.style.color = PanelTheme.TextPrimary;
            labelElement.style.flexShrink = 0;
            // Children ignore picking, so pointer presses land on Body, which owns the drag
            // handlers.
            labelElement.pickingMode = PickingMode.Ignore;
            Body.Add(labelElement);

            dial = new VisualElement();
            dial.style.flexGrow = 1;
            dial.pickingMode = PickingMode.Ignore;
            dial.generateVisualContent += DrawDial;
            Body.Add(dial);

            valueLabel = new Label();
            valueLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            valueLabel.style.fontSize = 10;
            valueLabel.style.color = PanelTheme.TextSecondary;
            valueLabel.style.flexShrink = 0;
            valueLabel.pickingMode = PickingMode.Ignore;
            Body.Add(valueLabel);

            Body.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != (int)MouseButton.LeftMouse) return;
                dragging = true;
                dragStartValue = getValue();
                dragStartPosition = evt.position;
                // Capturing the pointer keeps move and up events arriving at Body after the cursor
                // leaves it.
                Body.CapturePointer(evt.pointerId);
                evt.StopPropagation();
            });
            Body.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (!dragging) return;
                // Screen y grows downward, so an upward move gives a positive delta. 150 pixels
                // cover the whole range: with range 0..1, a 75 pixel upward drag from 0.2 gives
                // 0.7. Measuring from the start value keeps small movements from being lost to int
                // rounding.
                float deltaPixels = dragStartPosition.y - evt.position.y;
                float deltaValue = (max - min) / 150.0f;
                setValue(ClampToRange(dragStartValue + deltaPixels * deltaValue));
            });
            Body.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (!dragging) return;
                dragging = false;
                Body.ReleasePointer(evt.pointerId);
            });

            UpdateVisual();
        }

        float ClampToRange(float value)
        {
            // Ordering the bounds lets a reversed range, with min above max, still clamp
            // correctly.
            float low = Mathf.Min(min, max);
            float high = Mathf.Max(min, max);
            return Mathf.Clamp(value, low, high);
        }

        void DrawDial(MeshGenerationContext context)
        {
            Rect contentRect = dial.contentRect;
            if (contentRect.width <= 0 || contentRect.height <= 0) return;

            Vector2 center = contentRect.center;
            // Six pixels of margin keep the 5 pixel round-capped stroke inside the element, and a
            // dial that is too small is not drawn.
            float radius = Mathf.Min(contentRect.width, contentRect.height) / 2.0f - 6.0f;
            if (radius <= 2.0f) return;

            // A zero-width range draws as empty instead of dividing by zero, and InverseLerp
            // clamps values outside the range to 0..1.
            float t = Mathf.Approximately(max, min) ? 0.0f : Mathf.InverseLerp(min, max, getValue());

            Painter2D painter = context.painter2D;

            painter.lineWidth = 5.0f;
            painter.lineCap = LineCap.Round;
            painter.strokeColor = Data.offColor;
            painter.BeginPath();
            painter.Arc(center, radius, ArcStartDegree, ArcStartDegree + ArcSweepDegree);
            painter.Stroke();

            if (t > 0)
            {
                painter.strokeColor = Data.onColor;
                painter.BeginPath();
                painter.Arc(center, radius, ArcStartDegree, ArcStartDegree + ArcSweepDegree * t);
                painter.Stroke();
            }

            // The indicator points at the end of the filled arc; at t 0.5 the angle is 270
            // degrees, which is straight up.
            float indicatorAngle = (ArcStartDegree + ArcSweepDegree * t) * Mathf.Deg2Rad;
            Vector2 direction = new Vector2(Mathf.Cos(indicatorAngle), Mathf.Sin(indicatorAngle));
            painter.strokeColor = PanelTheme.TextPrimary;
            painter.lineWidth = 2.0f;
            painter.BeginPath();
            painter.MoveTo(center + direction * (radius * 0.35f));
            painter.LineTo(center + direction * (radius - 2.0f));
            painter.Stroke();
        }

        void UpdateVisual()
        {
            valueLabel.text = isInt
                ? Mathf.RoundToInt(getValue()).ToString(CultureInfo.InvariantCulture)
                : getValue().ToString("0.00", CultureInfo.InvariantCulture);
            // MarkDirtyRepaint makes UI Toolkit run DrawDial again with the new value.
            dial.MarkDirtyRepaint();
        }
    }
}
