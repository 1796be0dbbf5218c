/*
 * Binds incoming control signals from MIDI, keyboard and OSC to UI controls identified by string
 * target ids, and routes later signals to each bound control's value callback. Controls register a
 * float callback and get an assign overlay. In assign mode, selecting a control and then sending a
 * MIDI or keyboard signal learns a mapping: it is recorded in an index keyed by signal and
 * announced through OnMappingCreated so the owner can store it. MIDI and keyboard mappings live in
 * a string-keyed index, while OSC mappings use an (address, argument) index that only OnOscSignal
 * reads. When MIDI is learned on a grid's [0,0] cell, a popup asks for the grid size and captures
 * three more corner presses, from which notes for the remaining cells are interpolated and bound
 * in one pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class MidiMappingManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to run Awake; other components reach the manager through it.
        /// </summary>
        public static MidiMappingManager instance;

        /// <summary>
        /// Maps a target id to its value setter. Route and OnOscSignal invoke these, and a target
        /// without an entry here is skipped even if it is still indexed.
        /// </summary>
        private Dictionary<string, System.Action<float>> callbacks = new();
        /// <summary>
        /// One overlay per target id, attached to that target's element by Register and shown or
        /// hidden as a group when assign mode toggles.
        /// </summary>
        private Dictionary<string, MidiAssignOverlay> overlays = new();
        /// <summary>
        /// Maps a signal key from GetSignalKey (MIDI and keyboard) to the target ids bound to it; a
        /// key with several ids drives all of them from one signal.
        /// </summary>
        private Dictionary<string, List<string>> signalIndex = new();
        // OSC uses a composite key (address + arg index) since one OSC signal carries multiple args
        private Dictionary<(string addr, int arg), List<string>> oscIndex = new();
        /// <summary>
        /// Per-target functions that return the owner's current mapping list; the manager itself
        /// keeps only the index built by AddMapping, not the mappings.
        /// </summary>
        private Dictionary<string, Func<List<MidiMapping>>> mappingProviders = new();

        public bool IsAssignMode { get; private set; } = false;
        /// <summary>
        /// Set only through SelectTarget while assign mode is on. ToggleAssignMode, ClearSelection
        /// and Unregister of the selected id reset it to null.
        /// </summary>
        public string SelectedTargetId { get; private set; }

        /// <summary>
        /// Raised for each learned, manually assigned or pattern-generated mapping; the manager
        /// only indexes it, so subscribers are where it gets stored.
        /// </summary>
        public event Action<string, MidiMapping> OnMappingCreated;
        public event Action<string, MidiMapping> OnMappingDeleted;
        public event Action<string> OnSelectionChanged;
        public event Action<bool> OnAssignModeChanged;

        /// <summary>
        /// MIDI numbers captured for the grid corners in the order top-left, top-right,
        /// bottom-left, bottom-right; index 0 comes from the mapping that opened the size popup.
        /// </summary>
        private int[] cornerNotes = new int[4];
        /// <summary>
        /// Grid size chosen in the size popup; the defaults of 8 are replaced before pattern
        /// detection starts.
        /// </summary>
        private int selectedRows = 8;
        private int selectedCols = 8;
        /// <summary>
        /// Targets returned by a sequential provider, in the order that ApplyPatternToGrid hands
        /// them to grid cells row by row.
        /// </summary>
        private List<string> pendingSequentialTargets;
        /// <summary>
        /// True from the moment the size popup opens until the pattern is applied or cancelled;
        /// pattern capture in HandleSignal also needs patternStep above 0.
        /// </summary>
        public bool IsSequentialPending { get; private set; } = false;
        /// <summary>
        /// Each provider maps a [0,0] target id to the full list of targets in its grid, or returns
        /// null or a short list for ids it does not own.
        /// </summary>
        private List<Func<string, List<string>>> sequentialTargetProviders = new();

        // Pattern detection state
        private VisualElement sequentialPopup;
        private int patternStep = 0;  // 0=idle, 1=waiting for 0,cols-1, 2=waiting for rows-1,0, 3=waiting for rows-1,cols-1
        /// <summary>
        /// Message type and channel of the first corner; later corner presses must match both or
        /// they are ignored.
        /// </summary>
        private MidiMessageType patternMessageType;
        private int patternChannel;
        /// <summary>
        /// Label in the detection popup, rewritten after every captured corner; nulled by
        /// CloseSequentialPopup so a closed popup is not updated.
        /// </summary>
        private Label patternStepLabel;

        // Inspector window content element — set while assign mode is active.
        private VisualElement inspectorContent;
        /// <summary>
        /// Inspector view placed in the MIDI Inspector window while assign mode is on, and dropped
        /// when it turns off.
        /// </summary>
        private MidiInspectorView inspectorView;

        void Awake()
        {
            // Keeps the first instance; any later one destroys its whole GameObject, not just this
            // component.
            if (instance == null) instance = this;
            else Destroy(gameObject);
        }

        /// <summary>
        /// Register a value-receiving control. Every signal source (MIDI/keyboard/OSC)
        /// updates it through this callback.
        /// getCurrentMappings returns all mappings assigned to this control.
        /// </summary>
        public void Register(string targetId, Action<float> callback, VisualElement targetElement,
            Func<List<MidiMapping>> getCurrentMappings = null)
        {
            // Indexer assignment, so registering an id again replaces its callback rather than
            // throwing.
            callbacks[targetId] = callback;

            var overlay = new MidiAssignOverlay(targetId);
            // The overlay becomes a child of the control's element so it sits over that control.
            targetElement.Add(overlay);
            overlays[targetId] = overlay;

            // Without a provider, GetMappingsForTarget returns an empty list for this id.
            if (getCurrentMappings != null)
                mappingProviders[targetId] = getCurrentMappings;

            // A control registered while assign mode is already on must show its overlay here,
            // because ToggleAssignMode only shows overlays that exist when it runs.
            if (IsAssignMode)
                overlay.Show();
        }

        public void Unregister(string targetId)
        {
            callbacks.Remove(targetId);
            mappingProviders.Remove(targetId);

            if (overlays.TryGetValue(targetId, out var overlay))
            {
                overlay.RemoveFromHierarchy();
                overlays.Remove(targetId);
            }

            // Clears the id from every signal list so later signals no longer reach it.
            RemoveFromIndex(targetId);

            // Clearing the selection keeps a later learned signal from binding to an id that is no
            // longer registered; listeners hear about it through OnSelectionChanged(null).
            if (SelectedTargetId == targetId)
            {
                SelectedTargetId = null;
                OnSelectionChanged?.Invoke(null);
            }
        }

        /// <summary>
        /// Remove all registered targets whose key contains the given GUID.
        /// </summary>
        public void UnregisterByGuid(string guid)
        {
            // Keys are collected first because Unregister removes entries from callbacks, which
            // must not change while it is being enumerated.
            var keysToRemove = new List<string>();
            foreach (var key in callbacks.Keys)
            {
                // Matches the GUID only as a whole colon-delimited segment with a colon on each
                // side; for example a:G:b matches G, while a:b:G does not.
                if (key.Contains(":" + guid + ":"))
                    keysToRemove.Add(key);
            }
            foreach (var key in keysToRemove)
                Unregister(key);
        }

        // ========== Signal identity ==========

        public static SignalSourceType ResolveSource(MidiMapping m)
        {
            // Any explicit source other than Midi is returned as is; only Midi values need the
            // fallbacks below.
            if (m.sourceType != SignalSourceType.Midi) return m.sourceType; // explicit
            // Legacy records (pre-sourceType field) decode to Midi via the 0 default; recover
            // the real source from whichever fields are populated.
            if (m.keyCode != KeyCode.None) return SignalSourceType.Keyboard;
            // Keyboard is checked before OSC, so a Midi-typed record carrying both a key code and
            // an OSC address resolves to Keyboard.
            if (!string.IsNullOrEmpty(m.oscAddress)) return SignalSourceType.Osc;
            return SignalSourceType.Midi;
        }

        /// <summary>
        /// Builds the string key used by signalIndex. For example, a control change on channel 1,
        /// number 7 gives midi:cc:1:7, and every message type other than ControlChange is written
        /// as note.
        /// </summary>
        public static string GetSignalKey(MidiMapping m)
        {
            switch (ResolveSource(m))
            {
                case SignalSourceType.Keyboard:
                    return $"key:{(int)m.keyCode}";
                case SignalSourceType.Osc:
                    // OSC mappings get this form in log output, while AddMapping indexes them by
                    // the (address, argument) tuple instead.
                    return $"osc:{m.oscAddress}:{m.oscArgIndex}";
                default:
                    string typeStr = m.messageType == MidiMessageType.ControlChange ? "cc" : "note";
                    return $"midi:{typeStr}:{m.channel}:{m.number}";
            }
        }

        public void AddMapping(string targetId, MidiMapping mapping)
        {
            // OSC mappings are indexed by the (address, argument) tuple that OnOscSignal looks up;
            // every other source uses the string key.
            if (ResolveSource(mapping) == SignalSourceType.Osc)
            {
                var oscKey = (mapping.oscAddress, mapping.oscArgIndex);
                if (!oscIndex.TryGetValue(oscKey, out var list))
                {
                    list = new List<string>();
                    oscIndex[oscKey] = list;
                }
                // The Contains check keeps one entry per target per signal, so learning the same
                // signal twice does not call the callback twice per message.
                if (!list.Contains(targetId)) list.Add(targetId);
            }
            else
            {
                var key = GetSignalKey(mapping);
                if (!signalIndex.TryGetValue(key, out var list))
                {
                    list = new List<string>();
                    signalIndex[key] = list;
                }
                if (!list.Contains(targetId)) list.Add(targetId);
            }
        }

        /// <summary>
        /// Drops a list together with its key once it empties; OnMappingDeleted is raised whether
        /// or not the mapping was found in an index.
        /// </summary>
        public void RemoveMapping(string targetId, MidiMapping mapping)
        {
            if (ResolveSource(mapping) == SignalSourceType.Osc)
            {
                var oscKey = (mapping.oscAddress, mapping.oscArgIndex);
                if (oscIndex.TryGetValue(oscKey, out var list))
                {
                    list.Remove(targetId);
                    if (list.Count == 0) oscIndex.Remove(oscKey);
                }
            }
            else
            {
                var key = GetSignalKey(mapping);
                if (signalIndex.TryGetValue(key, out var list))
                {
                    list.Remove(targetId);
                    if (list.Count == 0) signalIndex.Remove(key);
                }
            }
            OnMappingDeleted?.Invoke(targetId, mapping);
        }

        /// <summary>
        /// Scans every list in both indexes, since the caller has only the id and not its mappings;
        /// keys stay in place even when their list becomes empty.
        /// </summary>
        private void RemoveFromIndex(string targetId)
        {
            foreach (var list in signalIndex.Values)
                list.Remove(targetId);
            foreach (var list in oscIndex.Values)
                list.Remove(targetId);
        }

        // ========== Source entry points ==========

        /// <summary>
        /// Common handling for every signal source. In assign mode the signal is learned
        /// (bound to the selected target); in any mode it is also routed to targets already
        /// bound to this signal. canLearn = false only routes the signal.
        /// Note-off is passed with canLearn = false and value 0.
        /// </summary>
        private void HandleSignal(MidiMapping descriptor, float value, bool canLearn)
        {
            // Pattern detection step: MIDI + canLearn + step>0 + matching ch/type.
            if (IsSequentialPending &&
                patternStep > 0 &&
                descriptor.sourceType == SignalSourceType.Midi &&
                canLearn)
            {
                // While corners are being captured, a learnable MIDI input is consumed here: it is
                // neither learned to the selected target nor routed.
                ProcessPatternInput(descriptor.messageType, descriptor.channel, descriptor.number);
                return;
            }

            // Learning needs a learnable signal, assign mode and a selected target; note-off and
            // key-up pass canLearn false, so releasing a control never creates a mapping.
            if (canLearn && IsAssignMode && SelectedTargetId != null)
            {
                // The control name is the target id without its first two colon segments, as
                // ExtractControlName builds it.
                descriptor.controlName = ExtractControlName(SelectedTargetId);
                AddMapping(SelectedTargetId, descriptor);
                OnMappingCreated?.Invoke(SelectedTargetId, descriptor);
                // Only MIDI learning can start grid pattern assignment; keyboard mappings are
                // added alone.
                if (descriptor.sourceType == SignalSourceType.Midi)
                    CheckSequentialAssignTrigger(SelectedTargetId, descriptor);
                Debug.Log($"[SignalMapping] Assigned {GetSignalKey(descriptor)} → {SelectedTargetId}");
            }

            // Routing comes after learning, so the signal that just created a mapping also drives
            // the newly bound control in the same call.
            Route(GetSignalKey(descriptor), value);
        }

        /// <summary>
        /// Looks up the key in signalIndex only and calls each bound target's callback with the
        /// same value; an unknown key is ignored.
        /// </summary>
        private void Route(string signalKey, float value)
        {
            if (signalIndex.TryGetValue(signalKey, out var targetIds))
            {
                foreach (var targetId in targetIds)
                {
                    if (callbacks.TryGetValue(targetId, out var callback))
                        callback(value);
                }
            }
        }

        public void OnMidiCC(int channel, int number, float value)
        {
            HandleSignal(new MidiMapping
            {
                sourceType = SignalSourceType.Midi,
                messageType = MidiMessageType.ControlChange,
                channel = channel,
                number = number
            }, value, true);
        }

        /// <summary>
        /// Note-on passes velocity on as the value that bound controls receive.
        /// </summary>
        public void OnMidiNoteOn(int channel, int number, float velocity)
        {
            HandleSignal(new MidiMapping
            {
                sourceType = SignalSourceType.Midi,
                messageType = MidiMessageType.NoteOn,
                channel = channel,
                number = number
            }, velocity, true);
        }

        /// <summary>Note-off — routed only, never learns.</summary>
        public void OnMidiNoteOff(int channel, int number)
        {
            // Built as NoteOn so its key matches the note-on mapping (midi:note:channel:number),
            // which lets the release drive the same controls with 0.
            HandleSignal(new MidiMapping
            {
                sourceType = SignalSourceType.Midi,
                messageType = MidiMessageType.NoteOn,
                channel = channel,
                number = number
            }, 0f, false);
        }

        /// <summary>
        /// Key presses send 1 and releases send 0, so a bound control sees a press as full value
        /// and a release as zero.
        /// </summary>
        public void OnKeyDown(KeyCode key)
        {
            HandleSignal(new MidiMapping
            {
                sourceType = SignalSourceType.Keyboard,
                keyCode = key
            }, 1f, true);
        }

        public void OnKeyUp(KeyCode key)
        {
            HandleSignal(new MidiMapping
            {
                sourceType = SignalSourceType.Keyboard,
                keyCode = key
            }, 0f, false);
        }

        /// <summary>
        /// OSC argument arrived. Routed by (address, argIndex).
        /// </summary>
        public void OnOscSignal(string address, int argIndex, float value)
        {
            // Returns early when no OSC mapping exists. OSC input is only routed here, never
            // learned, so OSC bindings reach oscIndex only through AddMapping, for example via
            // ManualAssign.
            if (oscIndex.Count == 0) return;
            if (oscIndex.TryGetValue((address, argIndex), out var targetIds))
            {
                foreach (var targetId in targetIds)
                {
                    if (callbacks.TryGetValue(targetId, out var callback))
                        callback(value);
                }
            }
        }

        /// <summary>
        /// Manual assignment from the inspector UI (no capture).
        /// </summary>
        public void ManualAssign(MidiMapping descriptor)
        {
            // Has the same effect as learning in HandleSignal but routes no value and never starts
            // grid pattern detection.
            if (!IsAssignMode || SelectedTargetId == null) return;

            descriptor.controlName = ExtractControlName(SelectedTargetId);
            AddMapping(SelectedTargetId, descriptor);
            OnMappingCreated?.Invoke(SelectedTargetId, descriptor);
            Debug.Log($"[SignalMapping] Manually assigned {GetSignalKey(descriptor)} → {SelectedTargetId}");
        }

        public void RegisterSequentialTargetProvider(Func<string, List<string>> provider)
        {
            sequentialTargetProviders.Add(provider);
        }

        public void UnregisterSequentialTargetProvider(Func<string, List<string>> provider)
        {
            sequentialTargetProviders.Remove(provider);
        }

        private void CheckSequentialAssignTrigger(string targetId, MidiMapping mapping)
        {
            // Only a target whose id contains :grid:0:0 can start sequential assignment; the
            // mapping just learned for it becomes the top-left corner.
            if (!targetId.Contains(":grid:0:0")) return;

            List<string> targets = null;
            foreach (var provider in sequentialTargetProviders)
            {
                var result = provider(targetId);
                // The first provider returning more than one target wins; a single-target result
                // leaves nothing else to fill.
                if (result != null && result.Count > 1)
                {
                    targets = result;
                    break;
                }
            }

            if (targets == null) return;

            ShowGridSizeSelectionPopup(targets, mapping);
        }

        private void ShowGridSizeSelectionPopup(List<string> targets, MidiMapping firstMapping)
        {
            // Removes any popup already open so only one overlay exists at a time.
            CloseSequentialPopup();

            var root = UIManager.instance?.Root;
            // Without a UI root no popup is shown and IsSequentialPending stays unchanged, so only
            // the single mapping just learned exists.
            if (root == null) return;

            // The first corner comes from the mapping just learned; its type and channel become
            // the filter for the three corner presses that follow.
            cornerNotes[0] = firstMapping.number;
            patternMessageType = firstMapping.messageType;
            patternChannel = firstMapping.channel;
            pendingSequentialTargets = targets;

            sequentialPopup = new VisualElement();
            sequentialPopup.style.position = Position.Absolute;
            sequentialPopup.style.left = 0;
            sequentialPopup.style.top = 0;
            sequentialPopup.style.right = 0;
            sequentialPopup.style.bottom = 0;
            sequentialPopup.style.backgroundColor = new Color(0, 0, 0, 0.7f);
            sequentialPopup.style.justifyContent = Justify.Center;
            sequentialPopup.style.alignItems = Align.Center;

            var panel = new VisualElement();
            panel.style.backgroundColor = new Color(0.15f, 0.15f, 0.15f, 1f);
            panel.style.paddingTop = 20;
            panel.style.paddingBottom = 20;
            panel.style.paddingLeft = 24;
            panel.style.paddingRight = 24;
            panel.style.borderTopLeftRadius = 8;
            panel.style.borderTopRightRadius = 8;
            panel.style.borderBottomLeftRadius = 8;
            panel.style.borderBottomRightRadius = 8;
            panel.style.minWidth = 300;

            var title = new Label(SymeVex.Localization.Loc.T("Select grid size"));
            title.style.fontSize = 16;
            title.style.unityFontStyleAndWeight = FontStyle.Bold;
            title.style.color = Color.white;
            title.style.marginBottom = 8;
            panel.Add(title);

            var desc = new Label(SymeVex.Localization.Loc.T("Assigned {0} {1} to [0,0].\nSelect your MIDI controller's grid size.", firstMapping.messageType, firstMapping.number));
            desc.style.fontSize = 12;
            desc.style.color = new Color(0.8f, 0.8f, 0.8f);
            desc.style.marginBottom = 16;
            desc.style.whiteSpace = WhiteSpace.Normal;
            panel.Add(desc);

            var buttonContainer = new VisualElement();
            buttonContainer.style.flexDirection = FlexDirection.Row;
            buttonContainer.style.flexWrap = Wrap.Wrap;
            buttonContainer.style.justifyContent = Justify.Center;
            buttonContainer.style.marginBottom = 16;

            var sizes = new (int rows, int cols, string label)[]
            {
                (4, 4, "4×4"),
                (4, 8, "4×8"),
                (8, 4, "8×4"),
                (8, 8, "8×8")
            };

            foreach (var size in sizes)
            {
                // Each button's lambda captures its own loop tuple, so pressing 4×8 sets rows to 4
                // and columns to 8 before detection starts.
                var btn = new Button(() =>
                {
                    selectedRows = size.rows;
                    selectedCols = size.cols;
                    StartPatternDetection();
                })
                {
                    text = size.label
                };
                btn.style.width = 60;
                btn.style.height = 40;
                btn.style.marginLeft = 4;
                btn.style.marginRight = 4;
                btn.style.marginTop = 4;
                btn.style.marginBottom = 4;
                btn.style.fontSize = 14;
                buttonContainer.Add(btn);
            }
            panel.Add(buttonContainer);

            var cancelContainer = new VisualElement();
            cancelContainer.style.flexDirection = FlexDirection.Row;
            cancelContainer.style.justifyContent = Justify.Center;

            // Cancelling keeps the [0,0] mapping already created and only drops the pending grid
            // fill.
            var cancelBtn = new Button(() => { CancelPatternDetect(); })
            {
                text = SymeVex.Localization.Loc.T("Cancel (assign single only)")
            };
            cancelBtn.style.fontSize = 12;
            cancelContainer.Add(cancelBtn);
            panel.Add(cancelContainer);

            sequentialPopup.Add(panel);
            root.Add(sequentialPopup);

            // Pending with step 0 means the size popup is up while MIDI input still learns and
            // routes normally, because HandleSignal's capture branch needs a step above 0.
            IsSequentialPending = true;
            patternStep = 0;
        }

        private void StartPatternDetection()
        {
            // Replaces the size popup with the detection popup; the UI root is read again here.
            CloseSequentialPopup();

            var root = UIManager.instance?.Root;
            if (root == null) return;

            patternStep = 1;  // Step 1: waiting for [0, cols-1] (top-right)

            sequentialPopup = new VisualElement();
            sequentialPopup.style.position = Position.Absolute;
            sequentialPopup.style.left = 0;
            sequentialPopup.style.top = 0;
            sequentialPopup.style.right = 0;
            sequentialPopup.style.bottom = 0;
            sequentialPopup.style.backgroundColor = new Color(0, 0, 0, 0.7f);
            sequentialPopup.style.justifyContent = Justify.Center;
            sequentialPopup.style.alignItems = Align.Center;

            var panel = new VisualElement();
            panel.style.backgroundColor = new Color(0.15f, 0.15f, 0.15f, 1f);
            panel.style.paddingTop = 20;
            panel.style.paddingBottom = 20;
            panel.style.paddingLeft = 24;
            panel.style.paddingRight = 24;
            panel.style.borderTopLeftRadius = 8;
            panel.style.borderTopRightRadius = 8;
            panel.style.borderBottomLeftRadius = 8;
            panel.style.borderBottomRightRadius = 8;
            panel.style.minWidth = 350;

            var title = new Label(SymeVex.Localization.Loc.T("{0}×{1} pattern detected", selectedRows, selectedCols));
            title.style.fontSize = 16;
            title.style.unityFontStyleAndWeight = FontStyle.Bold;
            title.style.color = Color.white;
            title.style.marginBottom = 16;
            panel.Add(title);

            // Grid cells are built before UpdatePatternStepLabel runs, because it colors them by
            // looking them up by name inside sequentialPopup.
            var gridDisplay = CreatePatternGridDisplay();
            panel.Add(gridDisplay);

            patternStepLabel = new Label();
            patternStepLabel.style.fontSize = 14;
            patternStepLabel.style.color = Color.white;
            patternStepLabel.style.marginTop = 16;
            patternStepLabel.style.marginBottom = 16;
            patternStepLabel.style.whiteSpace = WhiteSpace.Normal;
            panel.Add(patternStepLabel);
            UpdatePatternStepLabel();

            var cancelContainer = new VisualElement();
            cancelContainer.style.flexDirection = FlexDirection.Row;
            cancelContainer.style.justifyContent = Justify.FlexEnd;
            cancelContainer.style.marginTop = 8;

            var cancelBtn = new Button(() => { CancelPatternDetect(); }) { text = SymeVex.Localization.Loc.T("Cancel") };
            cancelContainer.Add(cancelBtn);
            panel.Add(cancelContainer);

            sequentialPopup.Add(panel);
            root.Add(sequentialPopup);
        }

        private VisualElement CreatePatternGridDisplay()
        {
            var container = new VisualElement();
            container.style.alignItems = Align.Center;

            // Fits the larger dimension into about 160 pixels with a 16 pixel floor: a largest
            // side of 8 gives 20, and 4 gives 40.
            var buttonSize = Mathf.Max(16, 160 / Mathf.Max(selectedRows, selectedCols));
            var grid = new VisualElement();
            grid.style.flexDirection = FlexDirection.Row;
            grid.style.flexWrap = Wrap.Wrap;
            // Fixing the grid width to exactly cols cells makes the wrapping row layout break
            // after each row.
            grid.style.width = buttonSize * selectedCols;
            grid.style.height = buttonSize * selectedRows;

            for (int row = 0; row < selectedRows; row++)
            {
                for (int col = 0; col < selectedCols; col++)
                {
                    var cell = new VisualElement();
                    // HighlightCorner finds cells by this name, so both must use the same format.
                    cell.name = $"PatternCell_{row}_{col}";
                    cell.style.width = buttonSize;
                    cell.style.height = buttonSize;
                    cell.style.backgroundColor = new Color(0.3f, 0.3f, 0.3f);
                    cell.style.borderTopWidth = 1;
                    cell.style.borderBottomWidth = 1;
                    cell.style.borderLeftWidth = 1;
                    cell.style.borderRightWidth = 1;
                    cell.style.borderTopColor = new Color(0.2f, 0.2f, 0.2f);
                    cell.style.borderBottomColor = new Color(0.2f, 0.2f, 0.2f);
                    cell.style.borderLeftColor = new Color(0.2f, 0.2f, 0.2f);
                    cell.style.borderRightColor = new Color(0.2f, 0.2f, 0.2f);

                    // All four corners start blue; HighlightCorner later turns them orange while
                    // awaited and green once captured.
                    if ((row == 0 && col == 0) ||
                        (row == 0 && col == selectedCols - 1) ||
                        (row == selectedRows - 1 && col == 0) ||
                        (row == selectedRows - 1 && col == selectedCols - 1))
                    {
                        cell.style.backgroundColor = new Color(0.2f, 0.4f, 0.6f);
                    }

                    grid.Add(cell);
                }
            }

            container.Add(grid);
            return container;
        }

        private void UpdatePatternStepLabel()
        {
            // Does nothing after the popup has closed, since the label is nulled then.
            if (patternStepLabel == null) return;

            int rightCol = selectedCols - 1;
            int bottomRow = selectedRows - 1;

            // Each step turns the corner just captured green and the next one orange; earlier
            // greens stay because the same cells remain in the popup.
            if (patternStep == 1)
            {
                patternStepLabel.text = SymeVex.Localization.Loc.T(
                    "✓ [0,0] top-left: {0} {1}\n\n→ Press the top-right button [0,{2}]",
                    patternMessageType, cornerNotes[0], rightCol);
                HighlightCorner(0, 0, completed: true);
                HighlightCorner(0, rightCol, completed: false, current: true);
            }
            else if (patternStep == 2)
            {
                patternStepLabel.text = SymeVex.Localization.Loc.T(
                    "✓ [0,0] top-left: {0}\n✓ [0,{1}] top-right: {2}\n\n→ Press the bottom-left button [{3},0]",
                    cornerNotes[0], rightCol, cornerNotes[1], bottomRow);
                HighlightCorner(0, rightCol, completed: true);
                HighlightCorner(bottomRow, 0, completed: false, current: true);
            }
            else if (patternStep == 3)
            {
                patternStepLabel.text = SymeVex.Localization.Loc.T(
                    "✓ [0,0] top-left: {0}\n✓ [0,{1}] top-right: {2}\n✓ [{3},0] bottom-left: {4}\n\n→ Press the bottom-right button [{3},{1}]",
                    cornerNotes[0], rightCol, cornerNotes[1], bottomRow, cornerNotes[2]);
                HighlightCorner(bottomRow, 0, completed: true);
                HighlightCorner(bottomRow, rightCol, completed: false, current: true);
            }
        }

        /// <summary>
        /// With both completed and current false, the cell keeps its color.
        /// </summary>
        private void HighlightCorner(int row, int col, bool completed, bool current = false)
        {
            var cell = sequentialPopup?.Q<VisualElement>($"PatternCell_{row}_{col}");
            if (cell == null) return;

            if (completed)
            {
                cell.style.backgroundColor = new Color(0.2f, 0.7f, 0.3f);
            }
            else if (current)
            {
                cell.style.backgroundColor = new Color(0.8f, 0.6f, 0.2f);
            }
        }

        /// <summary>
        /// Called from HandleSignal when a MIDI input arrives during pattern detection.
        /// Processes the next corner of the rectangle.
        /// </summary>
        private void ProcessPatternInput(MidiMessageType messageType, int channel, int number)
        {
            // Ignores input when no pattern run is active or its target list has been cleared.
            if (!IsSequentialPending || pendingSequentialTargets == null) return;

            // A press of another message type or channel is logged and dropped without advancing
            // the step, so the user can press the right control again.
            if (messageType != patternMessageType || channel != patternChannel)
            {
                Debug.Log($"[MidiMapping] Ignoring: different channel/type");
                return;
            }

            if (patternStep == 1)
            {
                cornerNotes[1] = number;
                patternStep = 2;
                UpdatePatternStepLabel();
            }
            else if (patternStep == 2)
            {
                cornerNotes[2] = number;
                patternStep = 3;
                UpdatePatternStepLabel();
            }
            else if (patternStep == 3)
            {
                // The fourth corner is only checked against the prediction; it is not used to
                // compute cell notes.
                cornerNotes[3] = number;
                ApplyPatternToGrid();
            }
        }

        private void ApplyPatternToGrid()
        {
            int rightCol = selectedCols - 1;
            int bottomRow = selectedRows - 1;

            // Column and row steps come from the top-right and bottom-left corners; a single
            // column or row gives a step of 0. Example for 4×4 with corners 36, 39, 48: colStep =
            // (39 − 36) / 3 = 1 and rowStep = (48 − 36) / 3 = 4.
            float colStep = (rightCol > 0) ? (float)(cornerNotes[1] - cornerNotes[0]) / rightCol : 0;
            float rowStep = (bottomRow > 0) ? (float)(cornerNotes[2] - cornerNotes[0]) / bottomRow : 0;

            Debug.Log($"[MidiMapping] Pattern detected: start={cornerNotes[0]}, colStep={colStep}, rowStep={rowStep}");
            Debug.Log($"[MidiMapping] Grid size: {selectedRows}x{selectedCols}");
            Debug.Log($"[MidiMapping] Corners: [0,0]={cornerNotes[0]}, [0,{rightCol}]={cornerNotes[1]}, [{bottomRow},0]={cornerNotes[2]}, [{bottomRow},{rightCol}]={cornerNotes[3]}");

            // Predicts the bottom-right note from both steps; in the example it is 36 + 12 + 3 =
            // 51. A different pressed value only logs a warning, and the fill proceeds.
            int expectedRB = cornerNotes[0] + Mathf.RoundToInt(bottomRow * rowStep) + Mathf.RoundToInt(rightCol * colStep);
            if (expectedRB != cornerNotes[3])
            {
                Debug.LogWarning($"[MidiMapping] Pattern mismatch: expected [{bottomRow},{rightCol}]={expectedRB}, got {cornerNotes[3]}");
            }

            int assignedCount = 0;
            for (int row = 0; row < selectedRows; row++)
            {
                for (int col = 0; col < selectedCols; col++)
                {
                    // Row-major cell index; page * 8 + posInPage rebuilds the same number, so
                    // target i receives cell i.
                    int nonGridIndex = row * selectedCols + col;
                    int page = nonGridIndex / 8;
                    int posInPage = nonGridIndex % 8;
                    int targetIndex = page * 8 + posInPage;

                    // Cell 0 is skipped because [0,0] was mapped before the popup opened; cells
                    // beyond the end of the target list stay unmapped.
                    if (targetIndex < pendingSequentialTargets.Count && nonGridIndex != 0)
                    {
                        // Each step is rounded separately and added to the top-left note; in the
                        // example, cell [2,1] gets 36 + 8 + 1 = 45.
                        int note = cornerNotes[0] + Mathf.RoundToInt(row * rowStep) + Mathf.RoundToInt(col * colStep);

                        var mapping = new MidiMapping
                        {
                            controlName = ExtractControlName(pendingSequentialTargets[targetIndex]),
                            sourceType = SignalSourceType.Midi,
                            messageType = patternMessageType,
                            channel = patternChannel,
                            number = note
                        };
                        AddMapping(pendingSequentialTargets[targetIndex], mapping);
                        OnMappingCreated?.Invoke(pendingSequentialTargets[targetIndex], mapping);
                        assignedCount++;
                    }
                }
            }

            // The + 1 counts the [0,0] mapping made before detection began.
            Debug.Log($"[MidiMapping] Pattern assign completed: {assignedCount + 1} targets ({selectedRows}x{selectedCols})");
            // Resets all pending state so HandleSignal stops diverting MIDI input into pattern
            // capture.
            CloseSequentialPopup();
            IsSequentialPending = false;
            pendingSequentialTargets = null;
            patternStep = 0;
        }

        /// <summary>
        /// Leaves every mapping created so far in place; only the pending grid state is cleared.
        /// </summary>
        private void CancelPatternDetect()
        {
            CloseSequentialPopup();
            IsSequentialPending = false;
            pendingSequentialTargets = null;
            patternStep = 0;
            Debug.Log("[MidiMapping] Pattern detect cancelled");
        }

        /// <summary>
        /// Works when no popup is open and always drops the step label reference.
        /// </summary>
        private void CloseSequentialPopup()
        {
            if (sequentialPopup != null)
            {
                sequentialPopup.RemoveFromHierarchy();
                sequentialPopup = null;
            }
            patternStepLabel = null;
        }

        // ========== Mode / selection / inspector ==========

        public void ToggleAssignMode()
        {
            IsAssignMode = !IsAssignMode;

            if (IsAssignMode)
            {
                foreach (var overlay in overlays.Values)
                {
                    overlay.Show();
                    overlay.SetSelected(false);
                }
                // Opens the window on entering assign mode; its content element, the third tuple
                // item, is cleared and given a new inspector view.
                var winModel = UIManager.instance.ShowEmptyWindow(
                    "MIDI Inspector",
                    new Vector2(600, 100),
                    new Vector2(280, 350),
                    "MidiInspector", false, true, true);
                inspectorContent = winModel.Item3;
                inspectorContent.Clear();
                inspectorView = new MidiInspectorView();
                inspectorContent.Add(inspectorView);
            }
            else
            {
                foreach (var overlay in overlays.Values)
                    overlay.Hide();
                UIManager.instance.CloseWindow("MidiInspector");
                inspectorView = null;
                inspectorContent = null;
                // Leaving assign mode also abandons any grid pattern in progress, so MIDI input is
                // no longer diverted.
                CancelPatternDetect();
            }

            // Selection is reset in both directions, so entering assign mode always starts with
            // nothing selected.
            SelectedTargetId = null;
            OnSelectionChanged?.Invoke(null);
            OnAssignModeChanged?.Invoke(IsAssignMode);
            Debug.Log($"[MidiMapping] AssignMode: {IsAssignMode}");
        }

        public void SelectTarget(string targetId)
        {
            // Selections are ignored outside assign mode.
            if (!IsAssignMode) return;

            // The previous overlay is unhighlighted before the id changes; an id without an
            // overlay is still accepted as the selection.
            if (SelectedTargetId != null && overlays.TryGetValue(SelectedTargetId, out var prevOverlay))
                prevOverlay.SetSelected(false);

            SelectedTargetId = targetId;

            if (overlays.TryGetValue(targetId, out var overlay))
                overlay.SetSelected(true);

            OnSelectionChanged?.Invoke(targetId);
            Debug.Log($"[MidiMapping] Selected: {targetId}");
        }

        public List<MidiMapping> GetMappingsForTarget(string targetId)
        {
            // Asks the owner for its current list on every call; ids without a provider get a new
            // empty list.
            if (mappingProviders.TryGetValue(targetId, out var provider))
                return provider();
            return new List<MidiMapping>();
        }

        private string ExtractControlName(string targetId)
        {
            // Drops the first two colon-separated segments and rejoins the rest, so a:b:c:d gives
            // c:d; ids with fewer than three segments are returned whole.
            var parts = targetId.Split(':');
            if (parts.Length >= 3)
                return string.Join(":", parts, 2, parts.Length - 2);
            return targetId;
        }

        /// <summary>
        /// Unlike SelectTarget, this works outside assign mode too.
        /// </summary>
        public void ClearSelection()
        {
            if (SelectedTargetId != null && overlays.TryGetValue(SelectedTargetId, out var overlay))
                overlay.SetSelected(false);

            SelectedTargetId = null;
            OnSelectionChanged?.Invoke(null);
            Debug.Log("[MidiMapping] Selection cleared");
        }
    }
}
