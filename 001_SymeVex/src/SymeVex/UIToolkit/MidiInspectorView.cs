/*
 * Builds a panel that shows the selected mapping target, lists that target's mappings with delete
 * buttons, toggles assign mode, and offers detected OSC addresses as click-to-assign buttons. It
 * subscribes to events from MidiMappingManager (selection, mapping created, mapping deleted) and
 * from OscInputManager (candidates) in its constructor, and unsubscribes when detached from its
 * panel. currentTargetId, which only OnSelectionChanged sets, is the shared state that gates every
 * list refresh and every deletion. Both lists are cleared and rebuilt from scratch on each
 * refresh. A manager that is null when the view is constructed is never subscribed to, so its
 * events never reach this view.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class MidiInspectorView : VisualElement
    {
        private Label selectedLabel;
        private VisualElement mappingList;
        private Button assignModeButton;
        private Label oscSourcesHeader;
        private VisualElement oscSourceList;
        /// <summary>
        /// Null or empty means no selection: both lists then stay empty and deletions are ignored.
        /// </summary>
        private string currentTargetId;

        public MidiInspectorView()
        {
            style.flexGrow = 1;
            style.paddingTop = style.paddingBottom = 8;
            style.paddingLeft = style.paddingRight = 12;
            style.backgroundColor = new Color(0.15f, 0.15f, 0.15f);

            BuildUI();

            if (MidiMappingManager.instance != null)
            {
                MidiMappingManager.instance.OnSelectionChanged += OnSelectionChanged;
                MidiMappingManager.instance.OnMappingCreated += OnMappingCreated;
                MidiMappingManager.instance.OnMappingDeleted += OnMappingDeleted;
            }

            if (OscInputManager.instance != null)
            {
                OscInputManager.instance.OnCandidatesChanged += RefreshOscSources;
            }

            // Subscribing happens only in the constructor, so a view that is detached and then
            // attached again gets no further events.
            RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                if (MidiMappingManager.instance != null)
                {
                    MidiMappingManager.instance.OnSelectionChanged -= OnSelectionChanged;
                    MidiMappingManager.instance.OnMappingCreated -= OnMappingCreated;
                    MidiMappingManager.instance.OnMappingDeleted -= OnMappingDeleted;
                }

                if (OscInputManager.instance != null)
                {
                    OscInputManager.instance.OnCandidatesChanged -= RefreshOscSources;
                }
            });
        }

        private void OnMappingDeleted(string targetId, MidiMapping mapping)
        {
            // Events for other targets are ignored, and the shown target's mappings are fetched
            // fresh from the manager.
            if (targetId == currentTargetId)
            {
                RefreshMappingList();
            }
        }

        private void BuildUI()
        {
            var header = new VisualElement();
            header.style.flexDirection = FlexDirection.Row;
            header.style.justifyContent = Justify.SpaceBetween;
            header.style.marginBottom = 12;

            var title = new Label("MIDI Inspector");
            title.style.fontSize = 14;
            title.style.unityFontStyleAndWeight = FontStyle.Bold;
            title.style.color = new Color(0.9f, 0.9f, 0.9f);
            header.Add(title);

            assignModeButton = new Button(OnAssignModeClick);
            assignModeButton.text = "Assign Mode";
            assignModeButton.style.backgroundColor = new Color(0.25f, 0.25f, 0.25f);
            assignModeButton.style.color = new Color(0.9f, 0.9f, 0.9f);
            header.Add(assignModeButton);

            Add(header);

            selectedLabel = new Label("No selection");
            selectedLabel.style.fontSize = 12;
            selectedLabel.style.color = new Color(0.7f, 0.7f, 0.7f);
            selectedLabel.style.marginBottom = 12;
            Add(selectedLabel);

            var mappingsHeader = new Label("Mappings:");
            mappingsHeader.style.fontSize = 12;
            mappingsHeader.style.color = new Color(0.8f, 0.8f, 0.8f);
            mappingsHeader.style.marginBottom = 4;
            Add(mappingsHeader);

            mappingList = new VisualElement();
            Add(mappingList);

            // ── OSC sources: click an address to manual-assign it ────────
            oscSourcesHeader = new Label("OSC sources (click to assign):");
            oscSourcesHeader.style.fontSize = 12;
            oscSourcesHeader.style.color = new Color(0.8f, 0.8f, 0.8f);
            oscSourcesHeader.style.marginTop = 12;
            oscSourcesHeader.style.marginBottom = 4;
            // Hidden until there is a target and an OSC manager; RefreshOscSources sets it.
            oscSourcesHeader.style.display = DisplayStyle.None;
            Add(oscSourcesHeader);

            oscSourceList = new VisualElement();
            oscSourceList.style.flexGrow = 1;
            Add(oscSourceList);
        }

        private void OnAssignModeClick()
        {
            // The button text is taken from the manager's IsAssignMode after toggling, not from a
            // local flag. With no manager it reads false. A mode change made elsewhere shows only
            // after the next click here.
            MidiMappingManager.instance?.ToggleAssignMode();
            UpdateAssignModeButton();
        }

        private void UpdateAssignModeButton()
        {
            bool isAssignMode = MidiMappingManager.instance?.IsAssignMode ?? false;
            assignModeButton.style.backgroundColor = isAssignMode 
                ? new Color(0.2f, 0.4f, 0.9f) 
                : new Color(0.25f, 0.25f, 0.25f);
            assignModeButton.text = isAssignMode ? "Assign Mode ON" : "Assign Mode";
        }

        private void OnSelectionChanged(string targetId)
        {
            currentTargetId = targetId;
            
            // With no selection the OSC header is hidden too; otherwise both lists are rebuilt for
            // the new target.
            if (string.IsNullOrEmpty(targetId))
            {
                selectedLabel.text = "No selection";
                mappingList.Clear();
                oscSourcesHeader.style.display = DisplayStyle.None;
                oscSourceList.Clear();
            }
            else
            {
                selectedLabel.text = $"Selected: {targetId}";
                RefreshMappingList();
                RefreshOscSources();
            }
        }

        private void OnMappingCreated(string targetId, MidiMapping mapping)
        {
            if (targetId == currentTargetId)
            {
                RefreshMappingList();
            }
        }

        private void RefreshMappingList()
        {
            // Clearing first keeps stale rows from surviving. With no target the list stays blank
            // and does not say "No mappings".
            mappingList.Clear();
            
            if (string.IsNullOrEmpty(currentTargetId))
                return;

            var mappings = MidiMappingManager.instance?.GetMappingsForTarget(currentTargetId);
            // A null result, from a missing manager or from the call itself, shows the same
            // placeholder as an empty list.
            if (mappings == null || mappings.Count == 0)
            {
                var empty = new Label("No mappings");
                empty.style.color = new Color(0.5f, 0.5f, 0.5f);
                empty.style.fontSize = 11;
                mappingList.Add(empty);
                return;
            }

            foreach (var mapping in mappings)
            {
                var row = CreateMappingRow(mapping);
                mappingList.Add(row);
            }
        }

        private static string DescribeMapping(MidiMapping m)
        {
            // The resolved source decides which fields are shown, and fields belonging to other
            // sources are ignored. For example, an OSC mapping with address "/fader1" and argument
            // 0 gives "OSC /fader1 [0]".
            switch (MidiMappingManager.ResolveSource(m))
            {
                case SignalSourceType.Keyboard:
                    return $"Key {m.keyCode}";
                case SignalSourceType.Osc:
                    return $"OSC {m.oscAddress} [{m.oscArgIndex}]";
                default:
                    // Any message type other than ControlChange is labelled "Note". The stored
                    // channel is shown plus one, so a CC mapping on channel 0, number 7, reads "CC
                    // 7 @ Ch1".
                    string typeStr = m.messageType == MidiMessageType.ControlChange ? "CC" : "Note";
                    return $"{typeStr} {m.number} @ Ch{m.channel + 1}";
            }
        }

        private VisualElement CreateMappingRow(MidiMapping mapping)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.alignItems = Align.Center;
            row.style.paddingTop = row.style.paddingBottom = 4;
            row.style.paddingLeft = row.style.paddingRight = 8;
            row.style.marginBottom = 4;
            row.style.backgroundColor = new Color(0.2f, 0.2f, 0.2f);
            row.style.borderTopLeftRadius = row.style.borderTopRightRadius =
                row.style.borderBottomLeftRadius = row.style.borderBottomRightRadius = 4;

            // The leave handler restores the same base colour as the one set above, so a change to
            // one must be matched in the other.
            row.RegisterCallback<MouseEnterEvent>(evt =>
            {
                row.style.backgroundColor = new Color(0.25f, 0.25f, 0.25f);
            });
            row.RegisterCallback<MouseLeaveEvent>(evt =>
            {
                row.style.backgroundColor = new Color(0.2f, 0.2f, 0.2f);
            });

            var label = new Label(DescribeMapping(mapping));
            label.style.fontSize = 12;
            label.style.color = new Color(0.9f, 0.9f, 0.9f);
            row.Add(label);

            // The closure captures this mapping object and hands it to RemoveMapping. The row
            // disappears only when OnMappingDeleted rebuilds the list for the current target.
            var deleteButton = new Button(() =>
            {
                DeleteMapping(mapping);
            });
            deleteButton.text = "×";
            deleteButton.style.width = 20;
            deleteButton.style.height = 20;
            deleteButton.style.fontSize = 12;
            deleteButton.style.backgroundColor = Color.clear;
            deleteButton.style.color = new Color(0.6f, 0.6f, 0.6f);
            deleteButton.style.borderTopWidth = deleteButton.style.borderBottomWidth =
                deleteButton.style.borderLeftWidth = deleteButton.style.borderRightWidth = 0;
            deleteButton.RegisterCallback<MouseEnterEvent>(evt =>
            {
                deleteButton.style.color = new Color(0.9f, 0.3f, 0.3f);
            });
            deleteButton.RegisterCallback<MouseLeaveEvent>(evt =>
            {
                deleteButton.style.color = new Color(0.6f, 0.6f, 0.6f);
            });
            row.Add(deleteButton);

            return row;
        }

        private void RefreshOscSources()
        {
            oscSourceList.Clear();

            var manager = OscInputManager.instance;
            // The section appears only when both a target and an OSC manager exist.
            bool show = !string.IsNullOrEmpty(currentTargetId) && manager != null;
            oscSourcesHeader.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (!show)
                return;

            var candidates = manager.Candidates;
            if (candidates.Count == 0)
            {
                var hint = new Label("Move an OSC control to detect its address...");
                hint.style.color = new Color(0.5f, 0.5f, 0.5f);
                hint.style.fontSize = 11;
                hint.style.whiteSpace = WhiteSpace.Normal;
                oscSourceList.Add(hint);
                return;
            }

            foreach (var candidate in candidates)
            {
                oscSourceList.Add(CreateOscSourceRow(candidate));
            }
        }

        private VisualElement CreateOscSourceRow(OscInputManager.OscCandidate candidate)
        {
            var button = new Button(() =>
            {
                // The new mapping sets only the source type, address and argument index, and
                // everything else keeps its defaults (minValue 0, threshold 0.5, maxValue 1). No
                // target id is passed, and this view redraws its mapping list only through
                // OnMappingCreated.
                MidiMappingManager.instance?.ManualAssign(new MidiMapping
                {
                    sourceType = SignalSourceType.Osc,
                    oscAddress = candidate.address,
                    oscArgIndex = candidate.argIndex
                });
            });
            // The value is fixed when the row is built and formatted to two decimals. For example,
            // "/x" with argument 1 and value 0.456 reads "/x [1]  (0.46)". The row changes only
            // when the candidates change and the list is rebuilt.
            button.text = $"{candidate.address} [{candidate.argIndex}]  ({candidate.value:0.00})";
            button.style.unityTextAlign = TextAnchor.MiddleLeft;
            button.style.fontSize = 12;
            button.style.marginBottom = 4;
            button.style.backgroundColor = new Color(0.18f, 0.22f, 0.3f);
            button.style.color = new Color(0.9f, 0.9f, 0.9f);
            return button;
        }

        private void DeleteMapping(MidiMapping mapping)
        {
            // The mapping is removed from the current selection. Rows are cleared on every
            // selection change, so they always belong to that selection.
            if (string.IsNullOrEmpty(currentTargetId))
                return;

            MidiMappingManager.instance?.RemoveMapping(currentTargetId, mapping);
        }
    }
}
