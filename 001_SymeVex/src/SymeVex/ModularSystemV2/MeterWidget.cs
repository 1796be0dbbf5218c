/*
 * Displays a float or int endpoint as a bar meter with a decaying peak marker. Each endpoint
 * change normalizes the value into 0..1 and raises the peak when the value meets or exceeds it. A
 * scheduled 50 ms tick lets the peak fall back toward the current level once the hold time has
 * passed. The layout switches between a vertical and a horizontal bar based on the body's measured
 * shape, and UpdateVisual positions the fill and peak line for whichever layout applies.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    public class MeterWidget : PanelWidget
    {
        /// <summary>
        /// The peak holds for 0.8 seconds after its last rise, then falls by 1.2 of the full range
        /// per second.
        /// </summary>
        const float PeakHoldSeconds = 0.8f;
        const float PeakFallPerSecond = 1.2f;

        readonly string defaultLabel;
        readonly Func<float> getValue;
        readonly float min;
        readonly float max;

        VisualElement fill;
        VisualElement peakLine;
        /// <summary>
        /// This is true until the first geometry event, after which it follows the body's aspect; a
        /// square body counts as vertical.
        /// </summary>
        bool vertical = true;

        float currentT;
        float peakT;
        float peakHeldAt;

        public MeterWidget(PanelWidgetData data, Module module, FloatEndpoint endpoint) : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;
            getValue = () => endpoint.Value;
            WidgetValue.ResolveRange(data, endpoint.HasRange, endpoint.Min, endpoint.Max, out min, out max);

            Build();

            endpoint.Observe().Subscribe(_ => OnValueChanged()).AddTo(subscriptions);
        }

        public MeterWidget(PanelWidgetData data, Module module, IntEndpoint endpoint) : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;
            getValue = () => endpoint.Value;
            WidgetValue.ResolveRange(data, endpoint.HasRange, endpoint.Min, endpoint.Max, out min, out max);

            Build();

            endpoint.Observe().Subscribe(_ => OnValueChanged()).AddTo(subscriptions);
        }

        protected override string DefaultLabel => defaultLabel;

        public override bool AcceptsMidi => false;

        void Build()
        {
            Body.style.backgroundColor = Data.offColor;
            Body.pickingMode = PickingMode.Ignore;

            fill = new VisualElement();
            fill.style.position = Position.Absolute;
            fill.style.backgroundColor = Data.onColor;
            fill.pickingMode = PickingMode.Ignore;
            Body.Add(fill);

            peakLine = new VisualElement();
            peakLine.style.position = Position.Absolute;
            peakLine.style.backgroundColor = PanelTheme.TextPrimary;
            peakLine.pickingMode = PickingMode.Ignore;
            Body.Add(peakLine);

            var titleLabel = new Label(DisplayLabel);
            titleLabel.style.position = Position.Absolute;
            titleLabel.style.top = 2;
            titleLabel.style.left = 0;
            titleLabel.style.right = 0;
            titleLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            titleLabel.style.fontSize = 9;
            titleLabel.style.color = PanelTheme.TextMuted;
            titleLabel.pickingMode = PickingMode.Ignore;
            Body.Add(titleLabel);

            Body.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                vertical = Body.resolvedStyle.height >= Body.resolvedStyle.width;
                UpdateVisual();
            });

            Body.schedule.Execute(TickPeak).Every(50);

            OnValueChanged();
        }

        void OnValueChanged()
        {
            currentT = Mathf.Approximately(max, min)
                ? 0.0f
                : Mathf.InverseLerp(min, max, getValue());

            // An equal value also restarts the hold timer, so a level sitting at its peak keeps
            // the marker pinned. Real time since startup is used, so the hold is unaffected by
            // time scale.
            if (currentT >= peakT)
            {
                peakT = currentT;
                peakHeldAt = Time.realtimeSinceStartup;
            }

            UpdateVisual();
        }

        void TickPeak()
        {
            // There is nothing to do when the peak already sits at or below the current level, or
            // while it is still being held.
            if (peakT <= currentT) return;
            if (Time.realtimeSinceStartup - peakHeldAt < PeakHoldSeconds) return;

            // Each tick subtracts a fixed 0.06, which matches the 50 ms schedule rather than
            // measured time. Falling from 1.0 to a level of 0.4 takes 10 ticks, and the peak never
            // drops below the current level.
            peakT = Mathf.Max(currentT, peakT - PeakFallPerSecond * 0.05f);
            UpdateVisual();
        }

        void UpdateVisual()
        {
            if (vertical)
            {
                fill.style.left = 0;
                fill.style.right = 0;
                fill.style.bottom = 0;
                // Properties used by the other orientation are reset to auto, because switching
                // orientation would otherwise leave stale offsets from the previous layout.
                fill.style.top = StyleKeyword.Auto;
                fill.style.width = StyleKeyword.Auto;
                fill.style.height = Length.Percent(currentT * 100.0f);

                peakLine.style.left = 0;
                peakLine.style.right = 0;
                peakLine.style.height = 2;
                peakLine.style.width = StyleKeyword.Auto;
                // The offset is measured from the top, so the line sits at the fill's upper edge;
                // a peakT of 0.75 puts it 25% down.
                peakLine.style.top = Length.Percent((1.0f - peakT) * 100.0f);
                peakLine.style.bottom = StyleKeyword.Auto;
            }
            else
            {
                fill.style.top = 0;
                fill.style.bottom = 0;
                fill.style.left = 0;
                fill.style.right = StyleKeyword.Auto;
                fill.style.height = StyleKeyword.Auto;
                fill.style.width = Length.Percent(currentT * 100.0f);

                peakLine.style.top = 0;
                peakLine.style.bottom = 0;
                peakLine.style.width = 2;
                peakLine.style.height = StyleKeyword.Auto;
                peakLine.style.left = Length.Percent(peakT * 100.0f);
                peakLine.style.right = StyleKeyword.Auto;
            }

            // A near-zero peak hides the line rather than drawing it on the bar's bottom or left
            // edge.
            peakLine.style.display = peakT > 0.001f ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
