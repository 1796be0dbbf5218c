/*
 * A horizontal meter that draws a live value against a threshold the user can drag, on a scale
 * that grows or shrinks to fit the values, with a slowly falling peak marker and flashes when fire
 * counters change. The constructor takes delegates that read the value, threshold and counters and
 * that write the threshold. A scheduled Tick polls them every 33 ms, updates the flash countdowns,
 * peak and range, then asks for a repaint. OnGenerate draws only from that stored state. Pointer
 * drags map x through the current range into setThreshold, and the nested Detector reports upward
 * crossings with hysteresis.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System;

namespace SymeVex.UIToolkit
{
    public class ThresholdMeterUI : VisualElement
    {
        /// <summary>
        /// Pixels kept free at the right edge for the LED, but only when a secondary counter
        /// delegate was given.
        /// </summary>
        const float LedAreaWidth = 14.0f;
        /// <summary>
        /// A flash lasts this many ticks, about 165 ms at the 33 ms tick rate.
        /// </summary>
        const int FlashTicks = 5;
        /// <summary>
        /// The peak falls by this fraction of the current range span on each tick.
        /// </summary>
        const float PeakFallPerTick = 0.01f;

        static readonly Color FillColor = new Color(0.35f, 0.75f, 0.55f);
        static readonly Color OverColor = new Color(0.9f, 0.3f, 0.28f);
        static readonly Color LineColor = new Color(0.94f, 0.62f, 0.15f);
        static readonly Color FlashColor = new Color(1f, 1f, 1f, 0.9f);
        static readonly Color PeakColor = new Color(1f, 1f, 1f, 0.5f);
        static readonly Color LedOffColor = new Color(0.3f, 0.25f, 0.32f);
        static readonly Color LedOnColor = new Color(0.85f, 0.5f, 0.9f);

        private readonly Func<float> getValue;
        private readonly Func<float> getThreshold;
        private readonly Action<float> setThreshold;
        private readonly Func<int> getFireCount;
        private readonly Func<int> getSecondaryFireCount;

        /// <summary>
        /// The counts seen on the previous tick, compared against the new counts to spot new fires.
        /// </summary>
        private int lastFireCount = 0;
        private int lastSecondaryCount = 0;
        private int fireFlashLeft = 0;
        private int secondaryFlashLeft = 0;
        private float peakHold = 0f;

        private readonly Label thresholdLabel;
        private float rangeLo = 0f;
        private float rangeHi = 1f;
        /// <summary>
        /// -1 means no drag is in progress; otherwise it holds the pointer that owns the drag, so
        /// moves and releases from other pointers are ignored.
        /// </summary>
        private int draggingPointerId = -1;

        public ThresholdMeterUI(
            Func<float> getValue,
            Func<float> getThreshold,
            Action<float> setThreshold,
            Func<int> getFireCount,
            Func<int> getSecondaryFireCount = null)
        {
            this.getValue = getValue;
            this.getThreshold = getThreshold;
            this.setThreshold = setThreshold;
            this.getFireCount = getFireCount;
            this.getSecondaryFireCount = getSecondaryFireCount;

            style.height = 16;
            style.marginTop = 4;
            style.marginBottom = 2;
            style.backgroundColor = new Color(0.08f, 0.08f, 0.11f);
            style.borderTopLeftRadius = 3;
            style.borderTopRightRadius = 3;
            style.borderBottomLeftRadius = 3;
            style.borderBottomRightRadius = 3;
            AddToClassList("non-draggable-node-ui");

            thresholdLabel = new Label();
            thresholdLabel.style.position = Position.Absolute;
            thresholdLabel.style.top = 1;
            thresholdLabel.style.right = 18; 
            thresholdLabel.style.fontSize = 9;
            thresholdLabel.style.color = LineColor;
            thresholdLabel.style.display = DisplayStyle.None;
            thresholdLabel.pickingMode = PickingMode.Ignore;
            Add(thresholdLabel);

            generateVisualContent += OnGenerate;

            // A press applies the drag at once, so a plain click sets the threshold at that spot.
            RegisterCallback<PointerDownEvent>(evt => {
                draggingPointerId = evt.pointerId;
                this.CapturePointer(evt.pointerId);
                
                thresholdLabel.style.display = DisplayStyle.Flex;
                ApplyDrag(evt.localPosition.x);
                evt.StopPropagation();
            }, TrickleDown.NoTrickleDown);

            RegisterCallback<PointerMoveEvent>(evt => {
                if (draggingPointerId != evt.pointerId) return;
                ApplyDrag(evt.localPosition.x);
                evt.StopPropagation();
            }, TrickleDown.NoTrickleDown);

            RegisterCallback<PointerUpEvent>(evt => {
                if (draggingPointerId != evt.pointerId) return;
                draggingPointerId = -1;
                this.ReleasePointer(evt.pointerId);

                thresholdLabel.style.display = DisplayStyle.None;
                evt.StopPropagation();
            }, TrickleDown.NoTrickleDown);

            // Capture can also be lost without a PointerUp, so the drag state and label are reset
            // here too.
            RegisterCallback<PointerCaptureOutEvent>(evt => {
                draggingPointerId = -1;
                thresholdLabel.style.display = DisplayStyle.None;
            }, TrickleDown.NoTrickleDown);

            schedule.Execute(Tick).Every(33);
        }

        private float BarWidth()
        {
            // Example: a layout width of 120 with the LED present gives a bar of 106; the minimum
            // of 1 avoids dividing by zero before layout.
            float reserved = getSecondaryFireCount != null ? LedAreaWidth : 0f;
            return Mathf.Max(1f, layout.width - reserved);
        }

        private void ApplyDrag(float localX)
        {
            // Example: bar 100, range 0..2, x = 25 gives t = 0.25 and threshold 0.5; the clamp
            // pins drags past either end to the range limits.
            float t = Mathf.Clamp01(localX / BarWidth());
            float threshold = Mathf.Lerp(rangeLo, rangeHi, t);
            setThreshold(threshold);
            thresholdLabel.text = threshold.ToString("F2");
        }

        void Tick()
        {
            // While hidden, the counts are still synced so that showing the meter again does not
            // flash for fires that happened out of view.
            if (!NodeBehaviour.IsElementShown(this))
            {
                lastFireCount = getFireCount();
                if (getSecondaryFireCount != null) lastSecondaryCount = getSecondaryFireCount();
                return;
            }

            float value = getValue();
            float threshold = getThreshold();

            int fc = getFireCount();
            // Any change in the count, even a drop, restarts the full flash.
            if (fc != lastFireCount) fireFlashLeft = FlashTicks;
            else if (fireFlashLeft > 0) fireFlashLeft--;
            lastFireCount = fc;

            if (getSecondaryFireCount != null)
            {
                int sc = getSecondaryFireCount();
                if (sc != lastSecondaryCount) secondaryFlashLeft = FlashTicks;
                else if (secondaryFlashLeft > 0) secondaryFlashLeft--;
                lastSecondaryCount = sc;
            }

            // A value above the decayed peak replaces it; otherwise the peak drops linearly,
            // faster when the range is wider.
            peakHold = Mathf.Max(value, peakHold - PeakFallPerTick * (rangeHi - rangeLo));

            // The target range always covers 0..1 plus the current value and threshold, and its
            // top also covers the peak.
            float targetLo = Mathf.Min(0f, Mathf.Min(value, threshold));
            float targetHi = Mathf.Max(1f, Mathf.Max(Mathf.Max(value, threshold), peakHold));

            // Growth is immediate but shrinking eases 2% of the gap per tick. Example: rangeHi 3
            // with target 1 becomes 2.96, so the scale never jumps when values fall.
            rangeLo = (targetLo < rangeLo) ? targetLo : Mathf.Lerp(rangeLo, targetLo, 0.02f);
            rangeHi = (targetHi > rangeHi) ? targetHi : Mathf.Lerp(rangeHi, targetHi, 0.02f);

            // During a drag the label shows what getThreshold returns, which can differ from what
            // the drag last passed to setThreshold.
            if (draggingPointerId != -1)
            {
                thresholdLabel.text = threshold.ToString("F2");
            }
            MarkDirtyRepaint();
        }

        private float ValueToX(float v)
        {
            return BarWidth() * Mathf.Clamp01(Mathf.InverseLerp(rangeLo, rangeHi, v));
        }

        private void FillRect(MeshGenerationContext ctx, Rect rect, Color color)
        {
            var p = ctx.painter2D;
            p.fillColor = color;
            p.BeginPath();
            p.MoveTo(new Vector2(rect.x, rect.y));
            p.LineTo(new Vector2(rect.xMax, rect.y));
            p.LineTo(new Vector2(rect.xMax, rect.yMax));
            p.LineTo(new Vector2(rect.x, rect.yMax));
            p.ClosePath();
            p.Fill();
        }

        private void OnGenerate(MeshGenerationContext ctx)
        {
            var rect = contentRect;
            // Elements narrower than 24 px draw nothing.
            if (rect.width < 24f) return;

            float value = getValue();
            float threshold = getThreshold();
            float xv = ValueToX(value);
            float xt = ValueToX(threshold);

            // The normal fill stops at whichever is lower, the value or the threshold; only the
            // part past the threshold gets the over color.
            float barEnd = Mathf.Min(xv, xt);
            FillRect(ctx, new Rect(rect.x, rect.y + 2f, barEnd, rect.height - 4f), FillColor);
            if (xv > xt)
            {
                FillRect(ctx, new Rect(rect.x + xt, rect.y + 2f, xv - xt, rect.height - 4f), OverColor);
            }

            float xpeak = ValueToX(peakHold);
            FillRect(ctx, new Rect(rect.x + xpeak - 1f, rect.y + 2f, 1.5f, rect.height - 4f), PeakColor);

            var mark = new Rect(rect.x + xt - 1f, rect.y, 2f, rect.height);
            if (fireFlashLeft > 0)
            {
                // The flash halo fades linearly: 5 ticks left gives full alpha, 1 tick left gives
                // 0.2.
                float k = fireFlashLeft / (float)FlashTicks;
                FillRect(ctx, new Rect(mark.x - 2f, rect.y, 6f, rect.height), new Color(FlashColor.r, FlashColor.g, FlashColor.b, FlashColor.a * k));
            }
            FillRect(ctx, mark, LineColor);

            if (getSecondaryFireCount != null)
            {
                // The LED blends from off toward on by the remaining secondary flash ticks, so it
                // sits at the off color once the countdown reaches 0.
                float k = secondaryFlashLeft / (float)FlashTicks;
                Color ledColor = Color.Lerp(LedOffColor, LedOnColor, k);
                FillRect(ctx, new Rect(rect.xMax - 9f, rect.y + rect.height * 0.5f - 3f, 6f, 6f), ledColor);
            }
        }

        /// <summary>
        /// A rising-edge detector: Update returns true once when the value rises above the
        /// threshold, then stays quiet until the value falls back below the hysteresis band.
        /// </summary>
        public class Detector
        {
            readonly float hysteresis;

            public bool Above { get; private set; }
            bool armed = true;

            public Detector(float hysteresis = 0.03f)
            {
                this.hysteresis = hysteresis;
            }

            public bool Update(float value, float threshold)
            {
                Above = value > threshold;

                // The band is capped at half the threshold and becomes zero for a negative
                // threshold. Example: threshold 0.04 with hysteresis 0.03 gives 0.02, so it
                // re-arms at a value of 0.02 or less.
                float hys = Mathf.Clamp(threshold * 0.5f, 0f, hysteresis);
                if (!armed && value <= threshold - hys)
                    armed = true;

                // Disarming here means a value that stays above the threshold fires only on its
                // first update.
                if (armed && Above)
                {
                    armed = false;
                    return true;
                }
                return false;
            }
        }
    }
}
