/*
 * Shows an options endpoint as a wrapping row of buttons, one per visible option, and colors them
 * to match the current value. Rebuild compares a key of the visible options and, only when it
 * differs, recreates the buttons and re-registers one MIDI target per button with the mapping
 * manager. Clicks and rising-edge MIDI input both write the endpoint, and its change notification
 * drives UpdateHighlight. Dispose unregisters the targets this widget added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    // Button row for an OptionsEndpoint, showing the options WidgetOptionList
    // reports as visible. The row is rebuilt only when the visible-option set
    // changes (not every value tick — rebuilding mid-callback would orphan the
    // button that fired it). Each button is also its own MIDI target that selects
    // its option on a rising edge.
    public class OptionButtonsWidget : PanelWidget
    {
        private readonly string defaultLabel;
        private readonly OptionsEndpoint endpoint;
        private readonly List<(ControlOption option, Button button)> buttons = new List<(ControlOption, Button)>();
        /// <summary>
        /// Value|Label lines of the options currently shown; an equal key means the row is already
        /// current.
        /// </summary>
        private string optionsKey = "";
        /// <summary>
        /// IDs this widget registered with the MIDI manager, kept so a rebuild or disposal
        /// unregisters exactly these.
        /// </summary>
        private readonly List<string> registeredMidiTargets = new List<string>();

        public OptionButtonsWidget(PanelWidgetData data, Module module, OptionsEndpoint optionsEndpoint)
            : base(data, module)
        {
            defaultLabel = optionsEndpoint.DisplayName;
            endpoint = optionsEndpoint;
            Body.style.flexDirection = FlexDirection.Row;
            Body.style.flexWrap = Wrap.Wrap;
            Body.style.alignItems = Align.Stretch;
            Body.style.paddingLeft = Body.style.paddingRight = 2f;
            Body.style.paddingTop = Body.style.paddingBottom = 2f;
            Rebuild();
            // Pointer enter and panel attach re-check the visible set, so option changes show up
            // without a value change.
            Body.RegisterCallback<PointerEnterEvent>(_ => Rebuild());
            Body.RegisterCallback<AttachToPanelEvent>(_ => Rebuild());
            // Value changes only recolor the existing buttons and never rebuild the row.
            endpoint.Observe().Subscribe(_ => UpdateHighlight()).AddTo(subscriptions);
        }

        protected override string DefaultLabel => defaultLabel;

        /// <summary>
        /// The widget itself is not a MIDI target; each button registers its own sub-target
        /// instead.
        /// </summary>
        public override bool AcceptsMidi => false;

        private void Rebuild()
        {
            var visible = WidgetOptionList.Visible(endpoint, Data);
            // Labels are part of the key, so renaming an option also triggers a rebuild.
            string key = string.Join("\n", visible.Select(o => o.Value + "|" + o.Label));
            if (key == optionsKey) return;
            optionsKey = key;
            Body.Clear();
            buttons.Clear();
            foreach (var option in visible)
            {
                var captured = option;
                var button = new Button(() => endpoint.Value = captured.Value) { text = option.Label };
                button.style.flexGrow = 1f;
                button.style.marginLeft = button.style.marginRight = 2f;
                button.style.marginTop = button.style.marginBottom = 2f;
                button.style.fontSize = LabelFontSize;
                button.style.unityFontStyleAndWeight = FontStyle.Bold;
                button.style.whiteSpace = WhiteSpace.Normal;
                button.style.borderTopWidth = button.style.borderBottomWidth = 0f;
                button.style.borderLeftWidth = button.style.borderRightWidth = 0f;
                SetBorderRadius(button, 4f);
                Body.Add(button);
                buttons.Add((option, button));
            }
            UpdateHighlight();
            // The buttons are new elements after each rebuild, so their MIDI targets are
            // registered again.
            RegisterButtonMidi();
        }

        private void RegisterButtonMidi()
        {
            var manager = MidiMappingManager.instance;
            // Without a manager nothing is registered and the tracked list keeps its previous
            // entries.
            if (manager == null) return;
            // Previous targets are unregistered first so IDs of options that were removed do not
            // linger.
            foreach (var target in registeredMidiTargets) manager.Unregister(target);
            registeredMidiTargets.Clear();
            foreach ((var option, var button) in buttons)
            {
                var captured = option;
                string targetId = WidgetPanel.MidiSubTargetId(Data, option.Value);
                // Edge state for each target: only an off-to-on change selects the option, so
                // holding a control on selects once.
                bool wasOn = false;
                manager.Register(targetId, (float value) =>
                {
                    bool on = IsMidiOn(value);
                    if (on && !wasOn) endpoint.Value = captured.Value;
                    wasOn = on;
                }, button, () => SubMappings(captured.Value));
                // Mappings saved for this option in the widget data are re-added to the new
                // target.
                foreach (var mapping in SubMappings(option.Value)) manager.AddMapping(targetId, mapping);
                registeredMidiTargets.Add(targetId);
            }
        }

        private List<MidiMapping> SubMappings(string optionValue)
        {
            // Uses the first entry whose subID matches; with none, it returns a new empty list
            // that is not stored in Data.
            return Data.subMidiMappings.FirstOrDefault(s => s.subID == optionValue)?.mappings ?? new List<MidiMapping>();
        }

        public override void Dispose()
        {
            var manager = MidiMappingManager.instance;
            if (manager != null)
            {
                foreach (var target in registeredMidiTargets) manager.Unregister(target);
            }
            registeredMidiTargets.Clear();
            base.Dispose();
        }

        private void UpdateHighlight()
        {
            var current = endpoint.Value;
            foreach ((var option, var button) in buttons)
            {
                // Every button whose value equals the current one gets onColor and the rest get
                // offColor; the text color is then derived from that fill.
                var fill = option.Value == current ? Data.onColor : Data.offColor;
                button.style.backgroundColor = fill;
                button.style.color = ReadableTextColor(fill);
            }
        }
    }
}
