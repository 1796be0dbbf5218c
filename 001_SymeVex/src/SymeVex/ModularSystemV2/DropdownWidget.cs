/*
 * Shows one option of an options endpoint as a clickable box and lets the user choose another
 * through a popup list. The constructor builds three stacked labels, forwards left presses to
 * OpenPopup, and refreshes the centre label each time the endpoint's observable fires. OpenPopup
 * adds an OptionListPopup at the root of the element tree. The popup writes the chosen value back
 * to the endpoint and then removes itself. MIDI input does not use the popup: ApplyMidiValue steps
 * through the visible options on each off-to-on change.
 */
using System;
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>An <see cref="OptionsEndpoint"/> control: a box showing the current option's label; click
    /// opens a popup of the options (hidden ones excluded) and selecting one writes its value. With a MIDI
    /// source, each rising pulse advances to the next option and wraps.</summary>
    public class DropdownWidget : PanelWidget
    {
        private readonly string defaultLabel;
        private readonly OptionsEndpoint endpoint;
        private readonly Label valueLabel;
        /// <summary>
        /// Last MIDI on/off state, so that a held control advances only once per press.
        /// </summary>
        private bool midiWasOn;

        public DropdownWidget(PanelWidgetData data, Module module, OptionsEndpoint optionsEndpoint) : base(data, module)
        {
            defaultLabel = optionsEndpoint.DisplayName;
            endpoint = optionsEndpoint;
            Body.style.backgroundColor = Data.offColor;

            var nameLabel = new Label(DisplayLabel);
            nameLabel.style.position = Position.Absolute;
            nameLabel.style.top = 2;
            nameLabel.style.left = 6;
            nameLabel.style.fontSize = 9;
            nameLabel.style.color = PanelTheme.TextMuted;
            nameLabel.pickingMode = PickingMode.Ignore;
            Body.Add(nameLabel);

            valueLabel = new Label();
            valueLabel.style.position = Position.Absolute;
            // Stretches the value label over the whole body so the text centres in the tile; the
            // small name label and the chevron sit on top of it.
            valueLabel.style.right = valueLabel.style.top = valueLabel.style.bottom = valueLabel.style.left = 0;
            valueLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            valueLabel.style.whiteSpace = WhiteSpace.NoWrap;
            valueLabel.style.fontSize = LabelFontSize;
            valueLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            valueLabel.style.color = ReadableTextColor(Data.offColor);
            // Every overlay label ignores picking, so presses land on Body and reach the handler
            // registered below.
            valueLabel.pickingMode = PickingMode.Ignore;
            Body.Add(valueLabel);

            var chevron = new Label("▾");
            chevron.style.position = Position.Absolute;
            chevron.style.right = 6;
            chevron.style.top = chevron.style.bottom = 0;
            chevron.style.unityTextAlign = TextAnchor.MiddleCenter;
            chevron.style.fontSize = 10;
            chevron.style.color = PanelTheme.TextSecondary;
            chevron.pickingMode = PickingMode.Ignore;
            Body.Add(chevron);

            Body.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only the primary button opens the popup; StopPropagation keeps the press from
                // reaching ancestor elements.
                if (evt.button != 0) return;
                evt.StopPropagation();
                OpenPopup();
            });

            // The label is driven only by this subscription, and the subscription is disposed
            // along with the widget's other entries in subscriptions.
            endpoint.Observe().Subscribe(_ => UpdateValueLabel()).AddTo(subscriptions);
        }

        protected override string DefaultLabel => defaultLabel;

        public override void ApplyMidiValue(float value)
        {
            bool on = IsMidiOn(value);
            // Acts on the rising edge only, so a stream of on values produces a single step.
            if (on && !midiWasOn) AdvanceOption();
            midiWasOn = on;
        }

        private void AdvanceOption()
        {
            List<ControlOption> options = WidgetOptionList.Visible(endpoint, Data);
            if (options.Count == 0) return;
            // The current value is looked up among visible options only; a hidden or unknown value
            // gives -1, so the next step selects the first visible option.
            int current = options.FindIndex(o => o.Value == endpoint.Value);
            // Wraps around, so with 3 options and the current one at index 2, next is (2 + 1) % 3
            // = 0.
            int next = current < 0 ? 0 : (current + 1) % options.Count;
            endpoint.Value = options[next].Value;
        }

        private void UpdateValueLabel()
        {
            string value = endpoint.Value;
            // Searches all options, including hidden ones, so a value set elsewhere to a hidden
            // option still shows its label.
            foreach (ControlOption option in endpoint.GetOptions())
            {
                if (option.Value != value) continue;
                valueLabel.text = option.Label;
                return;
            }
            // Shown when the value matches no option.
            valueLabel.text = "—";
        }

        /// <summary>Added to the root element, so an overlay: the menu shows over widgets below, and any click
        /// elsewhere dismisses it. A dropdown near the panel's bottom opens upward instead of clipping.</summary>
        private void OpenPopup()
        {
            // Walks up to the topmost ancestor, so the popup can cover the whole tree and not only
            // this widget.
            VisualElement overlayHost = this;
            while (overlayHost.parent != null) overlayHost = overlayHost.parent;
            // The visible option list is taken once, when the popup opens, and does not update
            // while the popup is showing.
            overlayHost.Add(new OptionListPopup(this, WidgetOptionList.Visible(endpoint, Data)));
        }

        private sealed class OptionListPopup : VisualElement
        {
            public OptionListPopup(DropdownWidget owner, List<ControlOption> options)
            {
                style.position = Position.Absolute;
                // The popup is a transparent layer over the whole root, so a press outside the
                // menu box targets the popup itself.
                style.top = style.left = style.right = style.bottom = 0;

                var box = new VisualElement();
                box.style.position = Position.Absolute;
                // Keeps the menu at least as wide as the dropdown tile.
                box.style.minWidth = owner.worldBound.width;
                box.style.backgroundColor = PanelTheme.Surface;
                box.style.borderTopWidth = box.style.borderBottomWidth = box.style.borderLeftWidth = box.style.borderRightWidth = 1;
                box.style.borderTopColor = box.style.borderBottomColor = box.style.borderLeftColor = box.style.borderRightColor = PanelTheme.Border;
                SetBorderRadius(box, 6f);
                box.style.overflow = Overflow.Hidden;

                var scroll = new ScrollView();
                scroll.style.maxHeight = 320;

                // An empty list gets a placeholder row; the loop below then adds nothing.
                if (options.Count == 0)
                {
                    var empty = new Label("No options");
                    empty.style.paddingTop = empty.style.paddingBottom = 6;
                    empty.style.paddingLeft = empty.style.paddingRight = 10;
                    empty.style.fontSize = owner.LabelFontSize;
                    empty.style.color = PanelTheme.TextMuted;
                    scroll.Add(empty);
                }

                string current = owner.endpoint.Value;
                foreach (ControlOption option in options)
                {
                    ControlOption captured = option;
                    bool selected = option.Value == current;
                    var row = new Label(option.Label);
                    row.style.paddingTop = row.style.paddingBottom = 6;
                    row.style.paddingLeft = row.style.paddingRight = 10;
                    row.style.fontSize = owner.LabelFontSize;
                    row.style.whiteSpace = WhiteSpace.NoWrap;
                    // The selected row is filled with the on colour and gets no hover handlers, so
                    // its highlight is never cleared by a pointer leaving it.
                    row.style.backgroundColor = selected ? owner.Data.onColor : Color.clear;
                    row.style.color = selected ? ReadableTextColor(owner.Data.onColor) : PanelTheme.TextPrimary;
                    if (!selected)
                    {
                        row.RegisterCallback<PointerEnterEvent>(_ => row.style.backgroundColor = PanelTheme.SurfaceLight);
                        row.RegisterCallback<PointerLeaveEvent>(_ => row.style.backgroundColor = Color.clear);
                    }
                    row.RegisterCallback<PointerDownEvent>(evt =>
                    {
                        if (evt.button != 0) return;
                        evt.StopPropagation();
                        owner.endpoint.Value = captured.Value;
                        // After writing the value, the popup removes itself; the endpoint's
                        // observer then updates the owner's label.
                        RemoveFromHierarchy();
                    });
                    scroll.Add(row);
                }
                box.Add(scroll);
                Add(box);

                // The anchor is the tile's world rect at construction time; positioning waits for
                // GeometryChangedEvent because the box's own size is only resolved after layout.
                Rect anchor = owner.worldBound;
                box.RegisterCallback<GeometryChangedEvent>(_ =>
                {
                    Vector2 below = this.WorldToLocal(new Vector2(anchor.xMin, anchor.yMax));
                    float top = below.y + 2f;
                    // If the box would pass the overlay's bottom edge, it flips above the tile.
                    // For example, with a 600 high overlay, a tile bottom at 550 and a box 200
                    // high, 552 + 200 > 600, so the top becomes the tile's top minus 202, but
                    // never less than 0.
                    if (top + box.resolvedStyle.height > resolvedStyle.height)
                    {
                        float above = this.WorldToLocal(new Vector2(anchor.xMin, anchor.yMin)).y - box.resolvedStyle.height - 2f;
                        top = Mathf.Max(0f, above);
                    }
                    // Horizontally the box aligns with the tile's left edge, clamped so it stays
                    // inside the overlay.
                    box.style.left = Mathf.Clamp(below.x, 0f, Mathf.Max(0f, resolvedStyle.width - box.resolvedStyle.width));
                    box.style.top = top;
                });

                RegisterCallback<PointerDownEvent>(evt =>
                {
                    // This runs in the trickle-down phase, before any row handler; the target
                    // check limits dismissal to presses on the empty layer, so presses on rows
                    // still reach their own handlers.
                    if (evt.target == this) RemoveFromHierarchy();
                }, TrickleDown.TrickleDown);
            }
        }
    }
}
