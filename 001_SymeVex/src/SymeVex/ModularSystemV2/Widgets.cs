/*
 * Builds the panel widgets that bind module endpoints to UI Toolkit controls: a color editor row,
 * a crossfader, inert decoration widgets, a file drop area, and a helper that filters option
 * lists. Each constructor builds its child elements under Body, pushes user input into an
 * endpoint, and subscribes to that endpoint's Observe stream so outside changes redraw the
 * control. Every such subscription is added to the shared subscriptions collection, so it lives as
 * long as the widget's other bindings. Decoration widgets pass a null module, take no pointer
 * input, and report AcceptsMidi false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>Color swatch plus a native HDR PanelColorEditor in one inline editor row.</summary>
    public class ColorSwatchWidget : PanelWidget
    {
        /// <summary>
        /// Captured from the endpoint once at construction and returned by DefaultLabel, so later
        /// renames of the endpoint are not picked up.
        /// </summary>
        private readonly string defaultLabel;

        public ColorSwatchWidget(PanelWidgetData data, Module module, ColorEndpoint endpoint)
            : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;
            Body.style.flexDirection = FlexDirection.Column;
            Body.style.paddingLeft = Body.style.paddingRight = Body.style.paddingTop = Body.style.paddingBottom = 4;

            var label = new Label(DisplayLabel);
            label.style.unityTextAlign = TextAnchor.MiddleCenter;
            label.style.fontSize = LabelFontSize;
            label.style.unityFontStyleAndWeight = FontStyle.Bold;
            label.style.color = PanelTheme.TextPrimary;
            label.style.marginBottom = 2;
            label.style.flexShrink = 0;
            label.pickingMode = PickingMode.Ignore;
            Body.Add(label);

            var editor = new PanelColorEditor(true);
            editor.style.flexGrow = 1;
            // The editor is seeded before the OnColorEdited handler is attached, so setting the
            // starting value cannot write back into the endpoint.
            editor.SetValueWithoutNotify(endpoint.Value);
            editor.OnColorEdited += color => endpoint.Value = color;
            Body.Add(editor);

            // Carries external endpoint changes into the editor. A user edit also comes back this
            // way after the endpoint is set, and it arrives through the without-notify setter.
            endpoint.Observe().Subscribe(editor.SetValueWithoutNotify).AddTo(subscriptions);
        }

        protected override string DefaultLabel
        {
            get { return defaultLabel; }
        }

        // The swatch has no MIDI control path; hide the MIDI entry like sequencer pads.
        public override bool AcceptsMidi
        {
            get { return false; }
        }
    }

    /// <summary>Horizontal crossfader: one fader linking a range-capable endpoint (left,
    /// falling with position) and the "right" Float slot (rising). Single value stream.</summary>
    public class CrossFaderWidget : PanelWidget
    {
        /// <summary>
        /// Slot key that FloatSlotAccessor.Resolve looks up in Data to find the right-hand float
        /// target.
        /// </summary>
        public const string SlotRight = "right";

        private readonly string defaultLabel;
        /// <summary>
        /// The left side is reached through delegates so that one widget body serves both the float
        /// and the int constructors.
        /// </summary>
        private readonly Func<float> getLeft;
        private readonly Action<float> setLeft;
        private readonly float minLeft;
        private readonly float maxLeft;
        /// <summary>
        /// Stays null when the slot does not resolve; every use checks for null, and the label then
        /// shows "R not assigned".
        /// </summary>
        private FloatSlotAccessor right;

        private VisualElement handle;
        private VisualElement centerNotch;
        private Label valueLabel;
        /// <summary>
        /// Set only by a primary-button press on Body and cleared on pointer up, so moves without a
        /// press are ignored.
        /// </summary>
        private bool dragging;

        public CrossFaderWidget(PanelWidgetData data, Module module, FloatEndpoint endpoint)
            : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;
            getLeft = () => endpoint.Value;
            setLeft = v => endpoint.Value = v;
            // An endpoint without a range falls back to 0..1 for the left side.
            minLeft = endpoint.HasRange ? endpoint.Min : 0f;
            maxLeft = endpoint.HasRange ? endpoint.Max : 1f;
            Build();
            ResolveRight();
            endpoint.Observe().Subscribe(_ => UpdateVisual()).AddTo(subscriptions);
        }

        public CrossFaderWidget(PanelWidgetData data, Module module, IntEndpoint endpoint)
            : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;
            getLeft = () => endpoint.Value;
            // Int endpoints round the interpolated value, e.g. range 0..10 at position 0.33 gives
            // 6.7, stored as 7.
            setLeft = v => endpoint.Value = Mathf.RoundToInt(v);
            minLeft = endpoint.HasRange ? endpoint.Min : 0;
            maxLeft = endpoint.HasRange ? endpoint.Max : 1;
            Build();
            ResolveRight();
            endpoint.Observe().Subscribe(_ => UpdateVisual()).AddTo(subscriptions);
        }

        protected override string DefaultLabel
        {
            get { return defaultLabel; }
        }

        // MIDI drives the fader position directly (one 0..1 stream).
        public override void ApplyMidiValue(float value)
        {
            // MIDI uses the same path as dragging: a value of 0 puts the left side at its max and
            // the right side at its min.
            ApplyPosition(Mathf.Clamp01(value));
        }

        private void ResolveRight()
        {
            // UpdateVisual is passed as the change callback so edits to the right slot redraw the
            // handle, and subscriptions carries the disposal of that binding.
            right = FloatSlotAccessor.Resolve(Data, SlotRight, UpdateVisual, subscriptions);
            // Called after Build because UpdateVisual writes to handle and valueLabel, which Build
            // creates.
            UpdateVisual();
        }

        private void Build()
        {
            Body.style.backgroundColor = Data.offColor;
            var nameLabel = new Label(DisplayLabel);
            nameLabel.style.position = Position.Absolute;
            nameLabel.style.top = 2;
            nameLabel.style.left = 6;
            nameLabel.style.fontSize = 9;
            nameLabel.style.color = PanelTheme.TextMuted;
            nameLabel.pickingMode = PickingMode.Ignore;
            Body.Add(nameLabel);

            var track = new VisualElement();
            track.style.position = Position.Absolute;
            track.style.left = track.style.right = 10;
            // Top at 50% plus a -50% vertical translate centers the 6 px track on Body.
            track.style.top = new Length(50f, LengthUnit.Percent);
            track.style.height = 6;
            track.style.translate = new Translate(0, new Length(-50f, LengthUnit.Percent));
            SetBorderRadius(track, 3f);
            track.style.backgroundColor = PanelTheme.Surface;
            track.pickingMode = PickingMode.Ignore;
            Body.Add(track);

            centerNotch = new VisualElement();
            centerNotch.style.position = Position.Absolute;
            centerNotch.style.left = new Length(50f, LengthUnit.Percent);
            centerNotch.style.top = 8;
            centerNotch.style.bottom = 8;
            centerNotch.style.width = 1;
            centerNotch.style.backgroundColor = PanelTheme.TextMuted;
            centerNotch.pickingMode = PickingMode.Ignore;
            Body.Add(centerNotch);

            handle = new VisualElement();
            handle.style.position = Position.Absolute;
            handle.style.width = 12;
            handle.style.top = 6;
            handle.style.bottom = 6;
            SetBorderRadius(handle, 3f);
            handle.style.backgroundColor = Data.onColor;
            // The -50% horizontal translate centers the handle on its left percentage instead of
            // hanging to the right of it.
            handle.style.translate = new Translate(new Length(-50f, LengthUnit.Percent), 0);
            handle.pickingMode = PickingMode.Ignore;
            Body.Add(handle);

            valueLabel = new Label();
            valueLabel.style.position = Position.Absolute;
            valueLabel.style.bottom = 1;
            valueLabel.style.left = 0;
            valueLabel.style.right = 0;
            valueLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            valueLabel.style.fontSize = 9;
            valueLabel.style.color = PanelTheme.TextSecondary;
            valueLabel.pickingMode = PickingMode.Ignore;
            Body.Add(valueLabel);

            Body.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != 0) return;
                dragging = true;
                // Capturing the pointer keeps move and up events arriving while the drag leaves
                // Body's bounds.
                PointerCaptureHelper.CapturePointer(Body, evt.pointerId);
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
                PointerCaptureHelper.ReleasePointer(Body, evt.pointerId);
            });

            UpdateVisual();
        }

        private void Apply(Vector3 worldPos)
        {
            var localPos = Body.WorldToLocal(worldPos);
            // Max(1, width) avoids dividing by zero before layout resolves. With width 200 and
            // local x 50, the position is 0.25.
            ApplyPosition(Mathf.Clamp01(localPos.x / Mathf.Max(1f, Body.resolvedStyle.width)));
        }

        private void ApplyPosition(float t)
        {
            // The left value falls as the position rises. With both ranges at 0..1 and t 0.25,
            // left becomes 0.75 and right 0.25.
            setLeft(Mathf.Lerp(minLeft, maxLeft, 1f - t));
            right?.Set(Mathf.Lerp(right.Min, right.Max, t));
        }

        private float CurrentPosition()
        {
            // The right slot is read first when it has a non-zero range, then the inverted left
            // value, and the handle sits centered when neither range can be inverted.
            if (right != null && !Mathf.Approximately(right.Max, right.Min))
                return Mathf.InverseLerp(right.Min, right.Max, right.Get());
            if (!Mathf.Approximately(maxLeft, minLeft))
                return 1f - Mathf.InverseLerp(minLeft, maxLeft, getLeft());
            return 0.5f;
        }

        private void UpdateVisual()
        {
            float t = CurrentPosition();
            // Maps 0..1 onto 3%..97% so the 12 px handle stays inside the track; t 0.5 lands at
            // 50%.
            handle.style.left = Length.Percent(Mathf.Lerp(3f, 97f, t));
            // Int endpoints also print with two decimals here, and invariant culture keeps the
            // decimal point a dot in every locale.
            string leftValue = getLeft().ToString("0.00", CultureInfo.InvariantCulture);
            string rightValue = right != null ? right.Format() : "R not assigned";
            valueLabel.text = leftValue + "  ◂ ▸  " + rightValue;
        }
    }

    /// <summary>Shared behavior for canvas-only decoration widgets: inert, never exposed over MIDI.</summary>
    public abstract class DecorationWidget : PanelWidget
    {
        /// <summary>
        /// No module is passed, and picking is disabled on both the widget and Body so pointer
        /// events pass through to whatever lies beneath.
        /// </summary>
        protected DecorationWidget(PanelWidgetData data) : base(data, null)
        {
            style.backgroundColor = Color.clear;
            pickingMode = PickingMode.Ignore;
            Body.pickingMode = PickingMode.Ignore;
        }

        public override bool AcceptsMidi
        {
            get { return false; }
        }

        /// <summary>
        /// Keeps the RGB of a theme color and replaces only its alpha.
        /// </summary>
        protected static Color WithAlpha(Color color, float alpha)
        {
            return new Color(color.r, color.g, color.b, alpha);
        }
    }

    public class HeaderWidget : DecorationWidget
    {
        public HeaderWidget(PanelWidgetData data) : base(data)
        {
            var label = new Label(DisplayLabel);
            label.style.position = Position.Absolute;
            label.style.left = 4;
            label.style.top = label.style.bottom = 0;
            label.style.right = 0;
            label.style.unityTextAlign = TextAnchor.MiddleLeft;
            // A font size of zero or less falls back to 16.
            label.style.fontSize = Data.fontSize > 0f ? Data.fontSize : 16f;
            label.style.unityFontStyleAndWeight = FontStyle.Bold;
            label.style.color = Data.onColor;
            label.pickingMode = PickingMode.Ignore;
            Body.Add(label);
        }

        protected override string DefaultLabel
        {
            get { return "Header"; }
        }
    }

    public class DividerWidget : DecorationWidget
    {
        private readonly VisualElement line;

        public DividerWidget(PanelWidgetData data) : base(data)
        {
            line = new VisualElement();
            line.style.position = Position.Absolute;
            line.style.backgroundColor = WithAlpha(Data.onColor, 0.7f);
            line.pickingMode = PickingMode.Ignore;
            Body.Add(line);
            // Orientation is recomputed on every geometry change, so resizing a divider can flip
            // it between horizontal and vertical.
            Body.RegisterCallback<GeometryChangedEvent>(_ => UpdateOrientation());
        }

        protected override string DefaultLabel
        {
            get { return "Divider"; }
        }

        private void UpdateOrientation()
        {
            // A box at least as wide as it is tall gets a 2 px horizontal line centered
            // vertically. For example, 200x20 is horizontal and 20x200 is vertical.
            if (Body.resolvedStyle.width >= Body.resolvedStyle.height)
            {
                line.style.left = line.style.right = 0;
                line.style.height = 2;
                line.style.width = StyleKeyword.Auto;
                line.style.top = new Length(50f, LengthUnit.Percent);
                line.style.bottom = StyleKeyword.Auto;
                line.style.translate = new Translate(0, new Length(-50f, LengthUnit.Percent));
            }
            else
            {
                line.style.top = line.style.bottom = 0;
                line.style.width = 2;
                line.style.height = StyleKeyword.Auto;
                line.style.left = new Length(50f, LengthUnit.Percent);
                line.style.right = StyleKeyword.Auto;
                line.style.translate = new Translate(new Length(-50f, LengthUnit.Percent), 0);
            }
        }
    }

    public class FrameWidget : DecorationWidget
    {
        public FrameWidget(PanelWidgetData data) : base(data)
        {
            Body.style.borderTopWidth = Body.style.borderBottomWidth =
                Body.style.borderLeftWidth = Body.style.borderRightWidth = 1;
            Color border = WithAlpha(Data.onColor, 0.6f);
            Body.style.borderTopColor = Body.style.borderBottomColor =
                Body.style.borderLeftColor = Body.style.borderRightColor = border;
            SetBorderRadius(Body, 6f);
            // The raw Data.label is used rather than DisplayLabel, so a frame with no label shows
            // no caption at all instead of "Frame".
            if (!string.IsNullOrEmpty(Data.label))
            {
                var label = new Label(Data.label);
                label.style.position = Position.Absolute;
                label.style.top = 2;
                label.style.left = 8;
                label.style.fontSize = 10;
                label.style.color = WithAlpha(Data.onColor, 0.9f);
                label.pickingMode = PickingMode.Ignore;
                Body.Add(label);
            }
        }

        protected override string DefaultLabel
        {
            get { return "Frame"; }
        }
    }

    /// <summary>Non-module OS-file drop target: accepts one dropped OS file path
    /// into a Text slot, exposing the dropped filename. Hover tint driven by the framework's
    /// FileDragHoverEvent/FilesDroppedEvent. Never itself MIDI-drivable.</summary>
    public class DropAreaWidget : PanelWidget
    {
        private readonly string defaultLabel;
        private readonly Label hintLabel;
        private readonly Label fileLabel;
        private bool hovering;

        public DropAreaWidget(PanelWidgetData data, Module module, TextEndpoint endpoint)
            : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;
            // The drop-target classes are added only when the widget is interactive and the
            // endpoint is writable.
            if (data.interactive && !endpoint.IsReadOnly)
            {
                AddToClassList("file-drop-target");
                AddToClassList("file-drop-target-local");
            }

            // Border widths are set once here, and ApplyColors recolors them on each hover change.
            style.borderTopWidth = style.borderBottomWidth = style.borderLeftWidth = style.borderRightWidth = 1;

            hintLabel = new Label();
            hintLabel.style.position = Position.Absolute;
            hintLabel.style.left = hintLabel.style.right = 6;
            hintLabel.style.top = 0;
            hintLabel.style.bottom = 18;
            hintLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            hintLabel.style.fontSize = LabelFontSize;
            hintLabel.style.whiteSpace = WhiteSpace.Normal;
            hintLabel.pickingMode = PickingMode.Ignore;
            Body.Add(hintLabel);

            fileLabel = new Label();
            fileLabel.style.position = Position.Absolute;
            fileLabel.style.left = fileLabel.style.right = 6;
            fileLabel.style.bottom = 4;
            fileLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            fileLabel.style.fontSize = 9;
            fileLabel.style.overflow = Overflow.Hidden;
            fileLabel.style.textOverflow = TextOverflow.Ellipsis;
            fileLabel.pickingMode = PickingMode.Ignore;
            Body.Add(fileLabel);

            endpoint.Observe().Subscribe(path =>
            {
                // Only the last path segment is shown, and a null or empty path clears the label.
                fileLabel.text = string.IsNullOrEmpty(path) ? "" : Path.GetFileName(path);
            }).AddTo(subscriptions);

            RegisterCallback<FileDragHoverEvent>(evt =>
            {
                hovering = evt.Hovering;
                ApplyColors();
            });

            RegisterCallback<FilesDroppedEvent>(evt =>
            {
                // Hover is cleared before the guards so the tint resets even when the drop is then
                // ignored.
                hovering = false;
                ApplyColors();
                if (!Data.interactive || endpoint.IsReadOnly)
                    return;
                if (evt.Paths == null || evt.Paths.Length == 0)
                    return;
                // Only the first dropped path is pushed; the others are dropped silently.
                endpoint.Push(evt.Paths[0]);
            });

            // Sets the resting colors and hint text before any hover event has arrived.
            ApplyColors();
        }

        private void ApplyColors()
        {
            Color onColor = Data.onColor;
            Color offColor = Data.offColor;
            // Hover blends the background 35% toward onColor, and the border goes from half alpha
            // to full.
            style.backgroundColor = hovering ? Color.Lerp(offColor, onColor, 0.35f) : offColor;
            Color borderColor = hovering ? onColor : new Color(onColor.r, onColor.g, onColor.b, onColor.a * 0.5f);
            style.borderTopColor = style.borderBottomColor =
                style.borderLeftColor = style.borderRightColor = borderColor;

            bool showHint = Data.showHint;
            // showHint hides both the hint and the file name together.
            hintLabel.style.display = showHint ? DisplayStyle.Flex : DisplayStyle.None;
            fileLabel.style.display = showHint ? DisplayStyle.Flex : DisplayStyle.None;
            // While hovering, the hint replaces the widget label with a release prompt.
            hintLabel.text = hovering ? "Release to load" : DisplayLabel;
            hintLabel.style.color = hovering ? onColor : new Color(onColor.r, onColor.g, onColor.b, onColor.a * 0.8f);
            fileLabel.style.color = new Color(onColor.r, onColor.g, onColor.b, onColor.a * 0.6f);
        }

        protected override string DefaultLabel
        {
            get { return defaultLabel; }
        }

        // A drop target has no MIDI path; hide the MIDI entry like sequencer pads.
        public override bool AcceptsMidi
        {
            get { return false; }
        }
    }

    internal static class WidgetOptionList
    {
        /// <summary>
        /// An empty optionValues list returns every endpoint option. Otherwise only options whose
        /// Value appears in the list are kept. The endpoint's order is preserved, and duplicates in
        /// optionValues do not repeat an entry.
        /// </summary>
        public static List<ControlOption> Visible(OptionsEndpoint endpoint, PanelWidgetData data)
        {
            IEnumerable<ControlOption> options = endpoint.GetOptions();
            if (data.optionValues.Count > 0)
                options = options.Where(o => data.optionValues.Contains(o.Value));
            return options.ToList();
        }
    }
}
