/*
 * Builds the footer row and starts a scheduled tick. The tick writes the label only when the text
 * differs from the last value seen. It lights the LED for a few ticks whenever the fire count has
 * moved since the previous tick. Cached values mean styles and text are touched only on change.
 * When no fire count getter is given, the LED is hidden and only the text is updated.
 */
using System;
using UnityEngine;
using SymeVex.UIToolkit;
using UnityUI = UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    // Footer strip with two parts: a small LED that blinks on the module's
    // fire count, and a read-only text polled on a 30 fps throttle (skipped
    // while the node is off-screen).
    internal sealed class TriggerStatusLabel : UnityUI.VisualElement
    {
        private static readonly Color LedOffColor = new Color(0.28f, 0.24f, 0.32f);
        private static readonly Color LedOnColor = new Color(0.85f, 0.50f, 0.90f);
        private const int TickIntervalMs = 33;
        /// <summary>
        /// After the last change, the LED stays lit for four unchanged ticks, about 132 ms at a 33
        /// ms tick.
        /// </summary>
        private const int FlashTicks = 4;

        private readonly Func<string> getText;
        private readonly Func<int> getFireCount;
        private readonly UnityUI.Label label;
        private readonly UnityUI.VisualElement led;
        /// <summary>
        /// Starts at 0, so a getter that already reports a nonzero count flashes once on the first
        /// shown tick.
        /// </summary>
        private int lastFireCount;
        private int flashLeft;
        /// <summary>
        /// Starts null, so the first non-null text is always written to the label.
        /// </summary>
        private string lastText;

        public TriggerStatusLabel(Func<string> getText, Func<int> getFireCount = null)
        {
            this.getText = getText;
            this.getFireCount = getFireCount;

            style.flexDirection = UnityUI.FlexDirection.Row;
            style.alignItems = UnityUI.Align.Center;
            style.marginTop = 2;
            AddToClassList("non-draggable-node-ui");

            led = new UnityUI.VisualElement();
            led.style.width = 8;
            led.style.height = 8;
            led.style.marginRight = 5;
            led.style.flexShrink = 0;
            led.style.backgroundColor = LedOffColor;
            led.style.borderTopLeftRadius = led.style.borderTopRightRadius =
            led.style.borderBottomLeftRadius = led.style.borderBottomRightRadius = 4;
            // With no fire count getter, the LED takes no space at all.
            led.style.display = getFireCount != null ? UnityUI.DisplayStyle.Flex : UnityUI.DisplayStyle.None;
            led.pickingMode = UnityUI.PickingMode.Ignore;
            Add(led);

            label = new UnityUI.Label();
            label.style.fontSize = 10;
            label.style.color = new Color(0.72f, 0.72f, 0.78f);
            label.style.whiteSpace = UnityUI.WhiteSpace.NoWrap;
            label.style.overflow = UnityUI.Overflow.Hidden;
            label.style.textOverflow = UnityUI.TextOverflow.Ellipsis;
            label.pickingMode = UnityUI.PickingMode.Ignore;
            Add(label);

            schedule.Execute(Tick).Every(TickIntervalMs);
        }

        private void Tick()
        {
            if (!NodeBehaviour.IsElementShown(this))
            {
                // Keep the fire count current while hidden so the LED doesn't
                // flash when the node reappears.
                if (getFireCount != null) lastFireCount = getFireCount();
                return;
            }

            // If the getter returns null, the text matches the initial null and the label is left
            // unchanged.
            string text = getText?.Invoke();
            if (text != lastText)
            {
                lastText = text;
                label.text = text;
            }

            if (getFireCount == null) return;

            int count = getFireCount();
            if (count != lastFireCount)
            {
                lastFireCount = count;
                // The color is written only when the LED is off. A fire while it is lit just
                // restarts the countdown, so triggers on every tick keep it lit.
                if (flashLeft == 0) led.style.backgroundColor = LedOnColor;
                flashLeft = FlashTicks;
            }
            else if (flashLeft > 0)
            {
                flashLeft--;
                // The LED turns off on the tick that brings the countdown to zero, not one tick
                // later.
                if (flashLeft == 0) led.style.backgroundColor = LedOffColor;
            }
        }
    }
}
