/*
 * Shows a modal overlay that edits one panel widget's stored data in place. The constructor builds
 * a dimmed full-screen backdrop around a fixed-width box holding a header, a scrolling list of
 * fields and a Close footer. Which fields appear depends on the widget type and the kind of the
 * bound endpoint. Each field writes straight into the shared PanelWidgetData and then calls
 * Refresh, which asks the owning panel to redraw that widget by ID, so edits show live and closing
 * never undoes them. One color editor serves both the On and Off colors, and editingOnColor
 * decides which of the two ApplyColor writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Style editor for panel widgets: binding, label, On/Off color
    /// tabs, font size, display-only and, depending on the widget,
    /// hint, momentary, On/Off values, range and visible options.
    /// </summary>
    internal class WidgetStyleDialog : VisualElement
    {
        /// <summary>
        /// Owning panel: it redraws the widget, opens the binding picker and clears bindings.
        /// </summary>
        private readonly WidgetPanel panel;
        /// <summary>
        /// The widget's data object, shared with the panel; every callback in this dialog mutates
        /// it directly.
        /// </summary>
        private readonly PanelWidgetData data;
        /// <summary>
        /// Resolved once, when the dialog is built. It is null when the widget has no bound module
        /// or when no endpoint matches data.endpointID. A null endpoint hides the Values, Range and
        /// Visible Options sections.
        /// </summary>
        private readonly ControlEndpoint endpoint;

        /// <summary>
        /// These five fields are assigned in BuildColorTabs, which the constructor calls before
        /// UpdateColorUI reads them.
        /// </summary>
        private Button onTab;
        private Button offTab;
        private VisualElement onPreview;
        private VisualElement offPreview;
        private PanelColorEditor colorEditor;
        /// <summary>
        /// Starts true to match the color editor, which is first loaded with data.onColor.
        /// </summary>
        private bool editingOnColor = true;

        public WidgetStyleDialog(WidgetPanel targetPanel, PanelWidget widget)
        {
            panel = targetPanel;
            data = widget.Data;
            // Both the null-conditional operator and FirstOrDefault yield null rather than
            // throwing when there is no bound module or no matching endpoint ID.
            endpoint = widget.BoundModule?.GetControlEndpoints()
                .FirstOrDefault(e => e.Id == data.endpointID);

            style.position = Position.Absolute;
            // Stretching to all four edges makes this element a full-screen backdrop, which lets
            // the pointer handler at the end detect clicks outside the box.
            style.left = style.top = style.right = style.bottom = 0;
            style.backgroundColor = PanelTheme.Overlay;
            style.justifyContent = Justify.Center;
            style.alignItems = Align.Center;

            var box = new VisualElement();
            box.style.width = 320;
            // The height cap and hidden overflow, together with the growing ScrollView, keep the
            // header and footer visible while long field lists scroll.
            box.style.maxHeight = Length.Percent(90);
            box.style.backgroundColor = PanelTheme.Surface;
            box.style.borderTopLeftRadius = box.style.borderTopRightRadius =
                box.style.borderBottomLeftRadius = box.style.borderBottomRightRadius = 6;
            box.style.flexDirection = FlexDirection.Column;
            box.style.overflow = Overflow.Hidden;

            var header = new VisualElement();
            header.style.paddingLeft = header.style.paddingRight = 16;
            header.style.paddingTop = header.style.paddingBottom = 8;
            header.style.backgroundColor = PanelTheme.SurfaceLight;
            header.style.borderBottomWidth = 1;
            header.style.borderBottomColor = PanelTheme.Border;

            var title = new Label("Widget Style");
            title.style.fontSize = 15;
            title.style.color = PanelTheme.TextPrimary;
            title.style.unityFontStyleAndWeight = FontStyle.Bold;
            header.Add(title);

            // The fallback order is the endpoint's display name, then the raw endpoint ID, then
            // "Unbound" when the ID is empty. For example, an ID "x" with no matching endpoint
            // shows "x  (" followed by the widget type and ")".
            var subtitle = new Label((endpoint?.DisplayName
                ?? (string.IsNullOrEmpty(data.endpointID) ? "Unbound" : data.endpointID))
                + "  (" + data.widgetType + ")");
            subtitle.style.fontSize = 10;
            subtitle.style.color = PanelTheme.TextSecondary;
            header.Add(subtitle);

            box.Add(header);

            var content = new ScrollView();
            content.style.flexGrow = 1;
            content.contentContainer.style.paddingLeft = content.contentContainer.style.paddingRight = 16;
            content.contentContainer.style.paddingTop = content.contentContainer.style.paddingBottom = 8;

            // Binding section (not shown for decorations)
            if (!PanelWidgetFactory.IsDecoration(data.widgetType))
            {
                content.Add(CreateSectionLabel("Binding"));

                var bindingRow = new VisualElement();
                bindingRow.style.flexDirection = FlexDirection.Row;
                bindingRow.style.alignItems = Align.Center;
                bindingRow.style.justifyContent = Justify.SpaceBetween;

                // Bound status comes from the module GUID, not from the endpoint. A set GUID whose
                // endpoint ID no longer resolves is shown in red as "Missing (id)".
                bool isBound = !string.IsNullOrEmpty(data.moduleGUID);
                var bindingLabel = new Label(!isBound ? "Unbound"
                    : endpoint == null ? "Missing (" + data.endpointID + ")"
                    : widget.BoundModule?.DisplayTitle + " : " + endpoint.DisplayName);
                bindingLabel.style.fontSize = 11;
                bindingLabel.style.color = isBound && endpoint == null
                    ? new Color(0.9f, 0.3f, 0.3f)
                    : PanelTheme.TextSecondary;
                bindingLabel.style.flexShrink = 1;
                bindingRow.Add(bindingLabel);

                var bindingButtons = new VisualElement();
                bindingButtons.style.flexDirection = FlexDirection.Row;
                // The dialog removes itself before handing the data to the panel's binding picker;
                // nothing here reopens it afterwards.
                var changeButton = CreateSmallButton(isBound ? "Change..." : "Bind...", () =>
                {
                    RemoveFromHierarchy();
                    panel.ShowBindingPicker(data);
                });
                bindingButtons.Add(changeButton);
                if (isBound)
                {
                    // Unbind clears the binding through the panel and then closes, so the
                    // now-stale binding label is never left on screen.
                    var unbindButton = CreateSmallButton("Unbind", () =>
                    {
                        panel.ClearBinding(data);
                        RemoveFromHierarchy();
                    });
                    unbindButton.style.marginLeft = 4;
                    bindingButtons.Add(unbindButton);
                }
                bindingRow.Add(bindingButtons);

                content.Add(bindingRow);
            }

            // Label
            var labelField = new TextField("Label") { value = data.label };
            PanelTheme.StyleFieldLabel(labelField);
            PanelTheme.StyleTextInput(labelField);
            labelField.RegisterValueChangedCallback(evt =>
            {
                data.label = evt.newValue;
                Refresh();
            });
            content.Add(labelField);

            // Colors (On / Off tabs)
            content.Add(CreateSectionLabel("Colors"));
            content.Add(BuildColorTabs());

            // Whether the editor offers alpha depends only on the widget type.
            colorEditor = new PanelColorEditor(PanelWidgetFactory.SupportsAlphaColors(data.widgetType));
            // Setting the value without notify keeps the initial load from firing OnColorEdited
            // and writing the color back.
            colorEditor.SetValueWithoutNotify(data.onColor);
            colorEditor.OnColorEdited += ApplyColor;
            content.Add(colorEditor);

            // Font size
            var fontField = new SliderInt("Font Size", 0, 48) { showInputField = true };
            fontField.value = (int)data.fontSize;
            fontField.style.marginTop = 8;
            PanelTheme.StyleFieldLabel(fontField);
            fontField.RegisterValueChangedCallback(evt =>
            {
                data.fontSize = evt.newValue;
                Refresh();
            });
            content.Add(fontField);

            // Display only (non-interactive)
            var displayToggle = new Toggle("Display Only") { value = !data.interactive };
            PanelTheme.StyleFieldLabel(displayToggle);
            displayToggle.RegisterValueChangedCallback(evt =>
            {
                data.interactive = !evt.newValue;
                Refresh();
            });
            content.Add(displayToggle);

            // Show hint (widgets that support one)
            if (PanelWidgetFactory.SupportsHint(data.widgetType))
            {
                var hintToggle = new Toggle("Show Hint") { value = data.showHint };
                PanelTheme.StyleFieldLabel(hintToggle);
                hintToggle.RegisterValueChangedCallback(evt =>
                {
                    data.showHint = evt.newValue;
                    Refresh();
                });
                content.Add(hintToggle);
            }

            // Momentary toggle, labelled by the factory for this
            // widget type and endpoint kind; absent when not applicable.
            var pulseLabel = PanelWidgetFactory.MomentaryLabel(data.widgetType, endpoint?.Kind);
            if (pulseLabel != null)
            {
                var momentaryToggle = new Toggle(pulseLabel) { value = data.momentary };
                PanelTheme.StyleFieldLabel(momentaryToggle);
                momentaryToggle.RegisterValueChangedCallback(evt =>
                {
                    data.momentary = evt.newValue;
                    Refresh();
                });
                content.Add(momentaryToggle);
            }

            // On/Off values (numeric value widgets only)
            if ((data.widgetType == "ValueButton" || data.widgetType == "ValueToggle") &&
                (endpoint?.Kind == ControlKind.Float || endpoint?.Kind == ControlKind.Int))
            {
                content.Add(CreateSectionLabel("Values"));

                var onValueField = new TextField("On Value") { value = data.onValue };
                PanelTheme.StyleFieldLabel(onValueField);
                PanelTheme.StyleTextInput(onValueField);
                onValueField.RegisterValueChangedCallback(evt =>
                {
                    data.onValue = evt.newValue;
                    Refresh();
                });
                content.Add(onValueField);

                var offValueField = new TextField("Off Value") { value = data.offValue };
                PanelTheme.StyleFieldLabel(offValueField);
                PanelTheme.StyleTextInput(offValueField);
                offValueField.RegisterValueChangedCallback(evt =>
                {
                    data.offValue = evt.newValue;
                    Refresh();
                });
                content.Add(offValueField);
            }

            // Range override (numeric endpoints only). A range
            // INVERTS when Min > Max.
            if (PanelWidgetFactory.SupportsRangeOverride(data.widgetType) &&
                (endpoint?.Kind == ControlKind.Float || endpoint?.Kind == ControlKind.Int))
            {
                content.Add(CreateSectionLabel("Range"));

                // DescribeEndpointRange supplies the default shown here, for example "0 – 1" when
                // the endpoint has no range of its own.
                var rangeHint = new Label("Blank = default (" + DescribeEndpointRange()
                    + "). Min > Max inverts.");
                rangeHint.style.fontSize = 10;
                rangeHint.style.color = PanelTheme.TextSecondary;
                rangeHint.style.marginBottom = 4;
                content.Add(rangeHint);

                var minField = new TextField("Min") { value = data.minValue };
                PanelTheme.StyleFieldLabel(minField);
                PanelTheme.StyleTextInput(minField);
                minField.RegisterValueChangedCallback(evt =>
                {
                    data.minValue = evt.newValue;
                    Refresh();
                });
                content.Add(minField);

                var maxField = new TextField("Max") { value = data.maxValue };
                PanelTheme.StyleFieldLabel(maxField);
                PanelTheme.StyleTextInput(maxField);
                maxField.RegisterValueChangedCallback(evt =>
                {
                    data.maxValue = evt.newValue;
                    Refresh();
                });
                content.Add(maxField);
            }

            // Visible-options selection (option widgets only): trim
            // the list a toggle bank shows or a dropdown menu offers.
            if ((data.widgetType == "OptionButtons" || data.widgetType == "Dropdown")
                && endpoint is OptionsEndpoint optionsEndpoint)
            {
                content.Add(CreateSectionLabel("Visible Options"));
                foreach (var option in optionsEndpoint.GetOptions())
                {
                    // Captured per iteration for the closure
                    var captured = option;
                    // The toggle variable itself is also captured by the callback, so
                    // OnOptionToggled can re-check this toggle when unchecking it would leave no
                    // options visible.
                    var toggle = new Toggle(option.Label)
                    {
                        value = data.optionValues.Count == 0
                            || data.optionValues.Contains(option.Value)
                    };
                    PanelTheme.StyleFieldLabel(toggle);
                    toggle.RegisterValueChangedCallback(evt =>
                        OnOptionToggled(optionsEndpoint, captured.Value, evt.newValue, toggle));
                    content.Add(toggle);
                }
            }

            box.Add(content);

            var footer = new VisualElement();
            footer.style.flexDirection = FlexDirection.Row;
            footer.style.justifyContent = Justify.FlexEnd;
            footer.style.paddingLeft = footer.style.paddingRight = 16;
            footer.style.paddingTop = footer.style.paddingBottom = 8;
            footer.style.backgroundColor = PanelTheme.SurfaceLight;
            footer.style.borderTopWidth = 1;
            footer.style.borderTopColor = PanelTheme.Border;

            // Close only detaches the dialog; every edit has already been written to data.
            var closeButton = new Button(() => RemoveFromHierarchy())
            {
                text = "Close"
            };
            closeButton.style.height = 26;
            closeButton.style.paddingLeft = closeButton.style.paddingRight = 16;
            footer.Add(closeButton);

            box.Add(footer);
            Add(box);

            // The color tabs were built above, so the fields this reads are set. Calling it here
            // paints the initial tab highlight and both swatches.
            UpdateColorUI();

            // Click the dimmed area to close
            RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.target == this)
                {
                    RemoveFromHierarchy();
                }
            }, TrickleDown.TrickleDown);
        }

        /// <summary>
        /// Builds the On and Off tab row and stores each button and swatch in its field for
        /// UpdateColorUI.
        /// </summary>
        private VisualElement BuildColorTabs()
        {
            var tabs = new VisualElement();
            tabs.style.flexDirection = FlexDirection.Row;
            tabs.style.marginBottom = 4;

            var (onButton, onSwatch) = CreateColorTab("On", () => SelectColorTarget(true));
            onTab = onButton;
            onPreview = onSwatch;
            var (offButton, offSwatch) = CreateColorTab("Off", () => SelectColorTarget(false));
            offTab = offButton;
            offPreview = offSwatch;

            tabs.Add(onTab);
            tabs.Add(offTab);
            return tabs;
        }

        /// <summary>
        /// Returns the tab button together with its color swatch, which sits inside the button.
        /// </summary>
        private (Button button, VisualElement swatch) CreateColorTab(string text, Action onClick)
        {
            var button = new Button(onClick) { text = text };
            button.style.flexGrow = 1;
            button.style.height = 26;
            button.style.flexDirection = FlexDirection.Row;
            button.style.justifyContent = Justify.Center;
            button.style.alignItems = Align.Center;
            button.style.color = PanelTheme.TextPrimary;
            button.style.borderTopWidth = button.style.borderBottomWidth = 0;
            button.style.borderLeftWidth = button.style.borderRightWidth = 0;

            var swatch = new VisualElement();
            swatch.style.width = 14;
            swatch.style.height = 14;
            swatch.style.marginLeft = 6;
            swatch.style.borderLeftWidth = swatch.style.borderRightWidth = 1;
            swatch.style.borderTopWidth = swatch.style.borderBottomWidth = 1;
            swatch.style.borderLeftColor = swatch.style.borderRightColor = PanelTheme.Border;
            swatch.style.borderTopColor = swatch.style.borderBottomColor = PanelTheme.Border;
            // Ignoring picking lets clicks on the swatch reach the button underneath.
            swatch.pickingMode = PickingMode.Ignore;
            button.Add(swatch);

            return (button, swatch);
        }

        /// <summary>
        /// Switches which color the shared editor targets and loads that color without notify. A
        /// plain set would fire OnColorEdited and copy the shown color into the newly selected
        /// field.
        /// </summary>
        private void SelectColorTarget(bool on)
        {
            editingOnColor = on;
            colorEditor.SetValueWithoutNotify(on ? data.onColor : data.offColor);
            UpdateColorUI();
        }

        /// <summary>
        /// Receives OnColorEdited and writes to onColor or offColor according to the selected tab.
        /// It then repaints the swatches and redraws the widget.
        /// </summary>
        private void ApplyColor(Color color)
        {
            if (editingOnColor)
            {
                data.onColor = color;
            }
            else
            {
                data.offColor = color;
            }
            UpdateColorUI();
            Refresh();
        }

        /// <summary>
        /// The selected tab gets the accent background and the other gets SurfaceLight. Both
        /// swatches always show the stored colors.
        /// </summary>
        private void UpdateColorUI()
        {
            onTab.style.backgroundColor = editingOnColor ? PanelTheme.Accent : PanelTheme.SurfaceLight;
            offTab.style.backgroundColor = editingOnColor ? PanelTheme.SurfaceLight : PanelTheme.Accent;
            onPreview.style.backgroundColor = data.onColor;
            offPreview.style.backgroundColor = data.offColor;
        }

        /// <summary>
        /// Rebuilds the visible list from either the stored subset or the full option list. Example
        /// with options a, b, c and an empty stored list: unchecking b gives [a, c], which is
        /// stored. Re-checking b then gives [a, c, b], which matches the full set and is stored as
        /// an empty list again.
        /// </summary>
        private void OnOptionToggled(OptionsEndpoint optionsEndpoint, string value, bool visible, Toggle toggle)
        {
            var all = optionsEndpoint.GetOptions().Select(o => o.Value).ToList();
            var visibleValues = data.optionValues.Count == 0
                ? new List<string>(all)
                : new List<string>(data.optionValues);

            if (visible)
            {
                if (!visibleValues.Contains(value))
                {
                    visibleValues.Add(value);
                }
            }
            else
            {
                visibleValues.Remove(value);
            }

            // Never zero visible options; an empty stored list means all.
            if (visibleValues.Count == 0)
            {
                toggle.SetValueWithoutNotify(true);
                return;
            }

            // A full selection collapses to an empty list so that "all" has a single form. The
            // Contains check matters when stored values are stale: with options [a, b] and a
            // visible list [a, x], the counts match but the list is kept as is.
            data.optionValues = visibleValues.Count == all.Count
                && all.All(visibleValues.Contains)
                ? new List<string>()
                : visibleValues;
            Refresh();
        }

        /// <summary>
        /// Asks the panel to redraw this widget, using data.widgetID to identify it.
        /// </summary>
        private void Refresh()
        {
            panel.RefreshWidget(data.widgetID);
        }

        /// <summary>
        /// The endpoint's own range for the hint text, or the
        /// widget's default when the endpoint has none.
        /// </summary>
        private string DescribeEndpointRange()
        {
            // The 0.### format gives up to three decimals, so a range of 0.5 to 2.25 reads "0.5 –
            // 2.25" and 1/3 reads "0.333".
            if (endpoint is FloatEndpoint floatEndpoint && floatEndpoint.HasRange)
            {
                return $"{floatEndpoint.Min:0.###} – {floatEndpoint.Max:0.###}";
            }
            if (endpoint is IntEndpoint intEndpoint && intEndpoint.HasRange)
            {
                return $"{intEndpoint.Min} – {intEndpoint.Max}";
            }
            // This fallback applies when the endpoint is of neither numeric type or has no range.
            // It depends only on the widget type.
            return data.widgetType == "NumberField" ? "unlimited" : "0 – 1";
        }

        /// <summary>
        /// Builds a compact, borderless accent button, used here for Bind, Change and Unbind.
        /// </summary>
        private Button CreateSmallButton(string text, Action onClick)
        {
            var button = new Button(onClick) { text = text };
            button.style.height = 22;
            button.style.fontSize = 10;
            button.style.backgroundColor = PanelTheme.Accent;
            button.style.color = PanelTheme.TextPrimary;
            button.style.borderTopWidth = button.style.borderBottomWidth = 0;
            button.style.borderLeftWidth = button.style.borderRightWidth = 0;
            return button;
        }

        /// <summary>
        /// Builds the bold caption placed above each section, with spacing above and below.
        /// </summary>
        private VisualElement CreateSectionLabel(string text)
        {
            var label = new Label(text);
            label.style.fontSize = 11;
            label.style.color = PanelTheme.TextSecondary;
            label.style.unityFontStyleAndWeight = FontStyle.Bold;
            label.style.marginTop = 8;
            label.style.marginBottom = 4;
            return label;
        }
    }
}
