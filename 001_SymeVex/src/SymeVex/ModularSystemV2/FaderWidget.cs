/*
 * Renders a float or int endpoint as a fill bar that the user sets by dragging, and that MIDI sets
 * from a 0 to 1 input. Each constructor stores getter and setter delegates and a resolved min and
 * max, then calls Build, and subscribes UpdateVisual to the endpoint. Pointer handlers turn a
 * position into a value through Apply, and every value goes through setValue. The endpoint's
 * observable and GeometryChangedEvent both redraw the fill and the value text through
 * UpdateVisual. Whether the bar is vertical depends on the body's current shape.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>A continuous endpoint control: a bar whose filled portion fills with the value, dragged
    /// across its long axis (vertically on a tall tile, horizontally on a wide one). MIDI drives it across
    /// the resolved range.</summary>
    public class FaderWidget : PanelWidget
    {
        private readonly string defaultLabel;
        /// <summary>
        /// The getter and setter delegates hide the endpoint type, so the rest of the widget works
        /// the same for float and int endpoints.
        /// </summary>
        private readonly Func<float> getValue;
        private readonly Action<float> setValue;
        private readonly float min;
        private readonly float max;
        private readonly bool isInt;

        private VisualElement fill;
        private Label nameLabel;
        private Label valueLabel;
        private bool dragging;
        /// <summary>
        /// Starts as vertical until the first GeometryChangedEvent measures the body.
        /// </summary>
        private bool vertical = true;

        public FaderWidget(PanelWidgetData data, Module module, FloatEndpoint endpoint) : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;
            getValue = () => endpoint.Value;
            setValue = v => endpoint.Value = v;
            WidgetValue.ResolveRange(data, endpoint.HasRange, endpoint.Min, endpoint.Max, out min, out max);
            isInt = false;
            Build();
            endpoint.Observe().Subscribe(_ => UpdateVisual()).AddTo(subscriptions);
        }

        public FaderWidget(PanelWidgetData data, Module module, IntEndpoint endpoint) : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;
            getValue = () => endpoint.Value;
            // Int endpoints receive the interpolated value rounded to the nearest integer.
            setValue = v => endpoint.Value = Mathf.RoundToInt(v);
            WidgetValue.ResolveRange(data, endpoint.HasRange, endpoint.Min, endpoint.Max, out min, out max);
            isInt = true;
            Build();
            endpoint.Observe().Subscribe(_ => UpdateVisual()).AddTo(subscriptions);
        }

        protected override string DefaultLabel => defaultLabel;

        public override void ApplyMidiValue(float value)
        {
            // The input is clamped to 0 to 1 and mapped onto the range. For example, with min -1
            // and max 1, an input of 0.75 gives 0.5.
            setValue(Mathf.Lerp(min, max, Mathf.Clamp01(value)));
        }

        private void Build()
        {
            Body.style.backgroundColor = Data.offColor;

            fill = new VisualElement();
            fill.style.position = Position.Absolute;
            fill.style.backgroundColor = Data.onColor;
            fill.pickingMode = PickingMode.Ignore;
            Body.Add(fill);

            nameLabel = new Label(DisplayLabel);
            nameLabel.style.position = Position.Absolute;
            nameLabel.style.top = 4;
            nameLabel.style.left = 0;
            nameLabel.style.right = 0;
            nameLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            nameLabel.style.fontSize = LabelFontSize;
            nameLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            nameLabel.style.color = PanelTheme.TextPrimary;
            nameLabel.pickingMode = PickingMode.Ignore;
            Body.Add(nameLabel);

            valueLabel = new Label();
            valueLabel.style.position = Position.Absolute;
            valueLabel.style.bottom = 4;
            valueLabel.style.left = 0;
            valueLabel.style.right = 0;
            valueLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            valueLabel.style.fontSize = 10;
            valueLabel.style.color = PanelTheme.TextSecondary;
            valueLabel.pickingMode = PickingMode.Ignore;
            Body.Add(valueLabel);

            Body.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != 0) return;
                dragging = true;
                // Capturing the pointer keeps move and up events coming to Body while a drag
                // leaves the tile.
                Body.CapturePointer(evt.pointerId);
                Apply(evt.position);
                evt.StopPropagation();
            });
            Body.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (dragging) Apply(evt.position);
            });
            Body.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (!dragging) return;
                dragging = false;
                Body.ReleasePointer(evt.pointerId);
            });
            Body.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                // A square or tall tile is vertical; a wider one is horizontal.
                vertical = Body.resolvedStyle.height >= Body.resolvedStyle.width;
                UpdateVisual();
            });
            UpdateVisual();
        }

        private void Apply(Vector3 worldPos)
        {
            Vector2 local = Body.WorldToLocal(worldPos);
            float t = vertical
                ? 1f - local.y / Mathf.Max(1f, Body.resolvedStyle.height)
                : local.x / Mathf.Max(1f, Body.resolvedStyle.width);
            // The position is clamped, so dragging past either end holds the value at min or max.
            setValue(Mathf.Lerp(min, max, Mathf.Clamp01(t)));
        }

        private void UpdateVisual()
        {
            // A zero-width range shows an empty fill.
            float normalized = Mathf.Approximately(max, min) ? 0f : Mathf.InverseLerp(min, max, getValue());
            if (vertical)
            {
                fill.style.left = 0; fill.style.right = 0; fill.style.bottom = 0;
                // On an orientation change, the anchors and size of the other axis are reset to
                // Auto so that the previous layout does not stay on the element.
                fill.style.top = StyleKeyword.Auto;
                fill.style.width = StyleKeyword.Auto;
                fill.style.height = Length.Percent(normalized * 100f);
            }
            else
            {
                fill.style.top = 0; fill.style.bottom = 0; fill.style.left = 0;
                fill.style.right = StyleKeyword.Auto;
                fill.style.height = StyleKeyword.Auto;
                fill.style.width = Length.Percent(normalized * 100f);
            }
            // Int values are shown rounded; float values are shown with two decimals.
            valueLabel.text = isInt ? Mathf.RoundToInt(getValue()).ToString() : getValue().ToString("0.00");
        }
    }
}
