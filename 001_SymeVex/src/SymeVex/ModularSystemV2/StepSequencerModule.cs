/*
 * Runs a multi-track step sequencer node that advances one step per beat and sends each track's
 * on/off value through its own boolean output port. Update measures beats against the time of the
 * last sync, and Beat moves the shared currentStep. Beat pushes a value to a track's port only
 * when that track changes between two steps. The grid of reactive step flags, the track and step
 * counts and the BPM are shared by the node UI, the separate control panel and the save data.
 * Saving flattens the grid into a track-major bool array, and loading reads it back in the same
 * order. When the track count changes, the output ports are added or removed to match it.
 */
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using System;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Tempo", "Step Sequencer", "StepSequencer", 0)]
    public class StepSequencerModule : Module
    {
        /// <summary>
        /// Snapshot of the sequencer that is saved and loaded; the reactive fields are copied into
        /// it by GetDerivedModuleData and copied back out in TryLoadModuleData.
        /// </summary>
        [Serializable]
        public class StepSequencerModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Tempo in beats per minute; one step lasts 60 / bpm seconds, so the default of 120
            /// gives 0.5 s per step.
            /// </summary>
            public float bpm = 120;
            public int stepCount = 8;
            public int trackCount = 4;
            /// <summary>
            /// Step flags laid out track by track: index = track * stepCount + step. With 2 tracks
            /// of 3 steps the order is t0s0, t0s1, t0s2, t1s0, t1s1, t1s2.
            /// </summary>
            public bool[] flatTrackSteps;
            /// <summary>
            /// Restored into isPlaying on load, so a sequencer saved while running starts running
            /// again.
            /// </summary>
            public bool isPlaying = false;
        }

        /// <summary>
        /// Holds the same object that is returned as the module's data; GetDerivedModuleData
        /// overwrites it with the instance it is given.
        /// </summary>
        [SerializeField]
        StepSequencerModuleData stepSequencerModuleData;

        // Time-based sync
        private float _lastSyncTime = 0;
        /// <summary>
        /// Number of beat intervals counted from _lastSyncTime. Beat times are computed from the
        /// sync point, so frame-time errors do not build up from beat to beat.
        /// </summary>
        private uint _beatsSinceSync = 0;
        /// <summary>
        /// Set once playback has been synced, so that SyncBpm runs only when playback changes from
        /// stopped to playing.
        /// </summary>
        private bool _isChecked = false;

        // UI containers
        private VisualElement gridContainer;
        /// <summary>
        /// The node's own timeline strip; its indicators are kept in timelineIndicators and
        /// recoloured by UpdateTimelineUI.
        /// </summary>
        private VisualElement timelineContainer;
        private VisualElement stateColumn;

        /// <summary>
        /// Upper limit for both the track count buttons and AddTrackOutputPort, so there are never
        /// more than 16 track ports.
        /// </summary>
        private const int MAX_TRACKS = 16;
        private const int MAX_STEPS = 32;
        /// <summary>
        /// Lower limits for the minus buttons; keeping at least 2 steps means the modulo in Beat
        /// always moves to a different step.
        /// </summary>
        private const int MIN_TRACKS = 1;
        private const int MIN_STEPS = 2;

        /// <summary>
        /// Builds a fresh module with default values: 120 BPM, 8 steps, 4 tracks, stopped, and a
        /// diagonal staircase pattern.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            stepSequencerModuleData = new StepSequencerModuleData();
            stepSequencerModuleData.moduleType = ModuleType.Normal;
            stepSequencerModuleData.moduleID = id;
            stepSequencerModuleData.bpm = 120;
            stepSequencerModuleData.stepCount = 8;
            stepSequencerModuleData.trackCount = 4;
            stepSequencerModuleData.isPlaying = false;

            // The reactive properties have to hold the counts before the grid is built, because
            // the UI builders read the counts and not the data object.
            currentBpm.Value = stepSequencerModuleData.bpm;
            stepCount.Value = stepSequencerModuleData.stepCount;
            trackCount.Value = stepSequencerModuleData.trackCount;
            isPlaying.Value = stepSequencerModuleData.isPlaying;

            InitializeTracks(stepSequencerModuleData.trackCount, stepSequencerModuleData.stepCount);
            // Runs after InitializeTracks because the staircase needs the allocated grid; without
            // it a new module would start with every step off.
            ApplyDefaultStaircase();
            return stepSequencerModuleData;
        }

        /// <summary>
        /// Restores state from saved data. It returns false and changes nothing when the data
        /// cannot be cast to this module's type.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<StepSequencerModuleData>(baseData, rawJson, out var typed))
            {
                stepSequencerModuleData = typed;
                // Counts are set before InitializeTracks and LoadStepsFromData, because
                // LoadStepsFromData limits its loops by trackCount.Value and stepCount.Value.
                currentBpm.Value = stepSequencerModuleData.bpm;
                stepCount.Value = stepSequencerModuleData.stepCount;
                trackCount.Value = stepSequencerModuleData.trackCount;
                isPlaying.Value = stepSequencerModuleData.isPlaying;
                InitializeTracks(stepSequencerModuleData.trackCount, stepSequencerModuleData.stepCount);
                // Saved steps replace the all-off grid. No staircase is applied here, so a saved
                // empty pattern stays empty.
                LoadStepsFromData();
                // Makes the base class's moduleData refer to the loaded typed instance, so later
                // saves write to this object.
                moduleData = stepSequencerModuleData;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Initialize tracks with staircase pattern (diagonal, clockwise rotation).
        /// Track 0: step 0 ON, Track 1: step 1 ON, Track 2: step 2 ON, ...
        /// </summary>
        private void ApplyDefaultStaircase()
        {
            // The number of tracks is both the row count and the modulo of the diagonal.
            int tracks = allTrackSteps.Count;
            if (tracks <= 0) return;

            for (int t = 0; t < tracks; t++)
            {
                var steps = allTrackSteps[t];
                for (int s = 0; s < steps.Count; s++)
                {
                    // Step s is on in track s % tracks. With 4 tracks and 8 steps, track 1 is on
                    // at steps 1 and 5, so the diagonal repeats every 4 steps.
                    steps[s].Value = (s % tracks) == t;
                }
            }
        }

        /// <summary>
        /// Throws away every existing step and track state and allocates tracks × steps fresh
        /// properties, all false. Any UI subscriptions to the old properties stop receiving
        /// changes.
        /// </summary>
        private void InitializeTracks(int tracks, int steps)
        {
            allTrackSteps.Clear();
            // trackStates is rebuilt together with allTrackSteps so that both lists keep one entry
            // per track.
            trackStates.Clear();

            for (int t = 0; t < tracks; t++)
            {
                var trackStepsList = new List<ReactiveProperty<bool>>();
                for (int s = 0; s < steps; s++)
                {
                    trackStepsList.Add(new ReactiveProperty<bool>(false));
                }
                allTrackSteps.Add(trackStepsList);
                trackStates.Add(new ReactiveProperty<bool>(false));
            }
        }

        /// <summary>
        /// Copies the flat saved array into the grid in track-major order, the same order
        /// GetDerivedModuleData writes it in.
        /// </summary>
        private void LoadStepsFromData()
        {
            // With no saved steps the grid keeps the all-false values that InitializeTracks gave
            // it.
            if (stepSequencerModuleData.flatTrackSteps == null || stepSequencerModuleData.flatTrackSteps.Length == 0)
            {
                Debug.Log($"[LoadSteps] flatTrackSteps is null or empty");
                return;
            }

            int index = 0;
            // Both loops are bounded by the reactive counts and by the real list sizes, so data
            // whose counts do not match cannot index past the grid.
            for (int t = 0; t < trackCount.Value && t < allTrackSteps.Count; t++)
            {
                for (int s = 0; s < stepCount.Value && s < allTrackSteps[t].Count; s++)
                {
                    // If the array is shorter than tracks × steps, the steps left over stay false.
                    // If it is longer, the extra entries are ignored.
                    if (index < stepSequencerModuleData.flatTrackSteps.Length)
                    {
                        allTrackSteps[t][s].Value = stepSequencerModuleData.flatTrackSteps[index];
                        index++;
                    }
                }
            }
            Debug.Log($"[LoadSteps] Loaded {index} steps");
        }

        /// <summary>
        /// Connects the input ports to the sequencer state.
        /// </summary>
        protected override void SetupEvent()
        {
            // Initialize BPM input from current state
            bpmInput.Value = currentBpm.Value;

            // Listen to BPM input port
            bpmInput.OnFloatChanged.Subscribe(value =>
            {
                // An incoming BPM value is not clamped, unlike the /2 and *2 buttons. Each change
                // resyncs, so the next beat comes one new interval after it arrives.
                currentBpm.Value = value;
                SyncBpm();
            }).AddTo(this);

            // Listen to toggle input - set state only, checkbox controls the actual playing logic
            toggleInput.OnBoolChanged.Subscribe(v =>
            {
                // The toggle port only sets isPlaying. Update and the isPlaying subscription below
                // act on that flag.
                isPlaying.Value = v;
            }).AddTo(this);

            // Listen to reset input
            resetInput.OnTriggerChanged.Subscribe(_ => ResetSequencer()).AddTo(this);

            // Listen to playing state changes for sync
            isPlaying.Subscribe(playing =>
            {
                // The subscription also fires with the current value when it is created, so a
                // module loaded as playing syncs at setup time. It syncs on the start of playback
                // so that the first beat comes one interval after play is pressed.
                if (playing && !_isChecked)
                {
                    SyncBpm();
                    _isChecked = true;
                }
                else if (!playing)
                {
                    // Clearing the flag on stop lets the next start resync.
                    _isChecked = false;
                }
            }).AddTo(this);
        }

        // Process step when beat occurs (called from Update)
        private void Update()
        {
            // When stopped, the beat clock does not run; _beatsSinceSync keeps its value until the
            // next SyncBpm.
            if (!isPlaying.Value) return;

            // Time-based beat detection
            if (Time.time > _lastSyncTime + BeatsPerMinuteToDelay(currentBpm.Value) * _beatsSinceSync)
            {
                // The nth beat after a sync fires once Time.time passes syncTime + n × delay. At
                // 120 BPM, a sync at t = 10 gives beats after 10.5, 11.0, 11.5. Each frame fires
                // at most one beat, so after a long frame the missed beats fire on the following
                // frames.
                Beat();
            }
        }

        /// <summary>
        /// Advances one step and sends the value of every track whose on/off value differs between
        /// the old step and the new step.
        /// </summary>
        private void Beat()
        {
            _beatsSinceSync++;

            var lastStep = currentStep.Value;
            // Wraps to 0 after the last step; with 8 steps, step 7 goes to step 0.
            currentStep.Value = (currentStep.Value + 1) % stepCount.Value;
            var nextStep = currentStep.Value;

            // Output values for each track
            // Use SmartWrapper.OnNext directly to allow multiple outputs per tick
            for (int t = 0; t < trackCount.Value && t < trackOutputPorts.Count; t++)
            {
                // Only edges are sent. A track with pattern on, off, off, off sends true on the
                // 3→0 move and false on the 0→1 move, and sends nothing while it stays off.
                if (allTrackSteps[t][nextStep].Value != allTrackSteps[t][lastStep].Value)
                {
                    // trackStates mirrors the last value each port was sent, and the state column
                    // indicators display it.
                    trackStates[t].Value = allTrackSteps[t][nextStep].Value;
                    // Calling the wrapper directly sends a value on every change, even when the
                    // same port sends again on a later step.
                    trackOutputPorts[t].Wrapper.OnNext(allTrackSteps[t][nextStep].Value);
                }
            }

            // The node's timeline is recoloured here by hand; the control panel's timeline instead
            // subscribes to currentStep.
            UpdateTimelineUI();
        }

        /// <summary>
        /// Highlights the indicator at currentStep in white and shows all others in grey. It
        /// depends on timelineIndicators having one entry per step, in step order.
        /// </summary>
        private void UpdateTimelineUI()
        {
            for (int s = 0; s < timelineIndicators.Count; s++)
            {
                timelineIndicators[s].style.backgroundColor = s == currentStep.Value
                    ? new Color(1, 1, 1)
                    : new Color(0.3f, 0.3f, 0.3f);
            }
        }

        /// <summary>
        /// Makes the current moment the new time reference for beats.
        /// </summary>
        private void SyncBpm()
        {
            // Reset sync timing
            _lastSyncTime = Time.time;
            // Starting the count at 1 puts the first beat one full interval after the sync, not at
            // once.
            _beatsSinceSync = 1;
        }

        /// <summary>
        /// Returns to step 0 and sends every track's step-0 value, whether or not it changed, so
        /// connected nodes match the grid.
        /// </summary>
        private void ResetSequencer()
        {
            currentStep.Value = 0;
            // Resyncing means the move from step 0 to step 1 comes one full interval after the
            // reset.
            SyncBpm();

            // Output first step values for each track
            for (int t = 0; t < trackCount.Value && t < trackOutputPorts.Count; t++)
            {
                // Beat compares against this step next, so the following edge is measured from
                // step 0.
                trackStates[t].Value = allTrackSteps[t][0].Value;
                trackOutputPorts[t].Wrapper.OnNext(allTrackSteps[t][0].Value);
            }

            UpdateTimelineUI();
        }

        private static float BeatsPerMinuteToDelay(float bpm)
        {
            // Seconds per beat, equal to 60 / bpm: 120 BPM gives 0.5 and 90 BPM gives about 0.667.
            // A BPM of 0 gives positive infinity, and Update then fires no beats.
            return 1f / (bpm / 60f);
        }

        /// <summary>
        /// Builds the node UI and then its output ports; the order of these steps matters.
        /// </summary>
        public override void InitCustomUI()
        {
            // Create custom UI FIRST - this resolves DynamicContainerName for the template
            CreateCustomUI();

            // THEN generate template (now the dynamic container exists)
            GeneratedNode.InitDynamicPortContainers();

            // Create initial output ports based on saved trackCount (or default 4)
            int initialTracks = stepSequencerModuleData?.trackCount > 0 ? stepSequencerModuleData.trackCount : 4;
            // Uses the saved track count, or 4 when there is no data or the count is not positive.
            // Ports beyond MAX_TRACKS are refused by AddTrackOutputPort.
            for (int i = 0; i < initialTracks; i++)
            {
                AddTrackOutputPort();
            }
        }

        /// <summary>
        /// Stacks, from top to bottom: BPM, step count, track count, the grid with its state
        /// column, the timeline and the play controls.
        /// </summary>
        private void CreateCustomUI()
        {
            var uiContainer = new VisualElement();
            uiContainer.style.flexDirection = FlexDirection.Column;
            uiContainer.AddToClassList("non-draggable-node-ui");

            // BPM row: [BPM: field] [/2] [*2]
            var bpmRow = CreateBpmRow();
            uiContainer.Add(bpmRow);

            // Step count row: Steps: [-] 8 [+]
            var stepCountRow = CreateStepCountRow();
            uiContainer.Add(stepCountRow);

            // Track count row: Tracks: [-] 4 [+]
            var trackCountRow = CreateTrackCountRow();
            uiContainer.Add(trackCountRow);

            // Grid + State column
            var gridRow = new VisualElement();
            gridRow.style.flexDirection = FlexDirection.Row;
            gridRow.style.marginTop = 4;

            gridContainer = new VisualElement();
            gridContainer.style.flexDirection = FlexDirection.Column;
            // The grid and state column are built into containers kept as fields, so RebuildUI can
            // clear them and fill them again later.
            BuildGrid();
            gridRow.Add(gridContainer);

            stateColumn = new VisualElement();
            stateColumn.style.flexDirection = FlexDirection.Column;
            stateColumn.style.marginLeft = 8;
            BuildStateColumn();
            gridRow.Add(stateColumn);

            uiContainer.Add(gridRow);

            // Timeline row
            timelineContainer = new VisualElement();
            timelineContainer.style.flexDirection = FlexDirection.Row;
            timelineContainer.style.marginTop = 4;
            // BuildTimeline also refills timelineIndicators, which Beat and ResetSequencer depend
            // on through UpdateTimelineUI.
            BuildTimeline();
            uiContainer.Add(timelineContainer);

            // Play/Reset row
            var playRow = CreatePlayRow();
            uiContainer.Add(playRow);

            // Everything is added as one container with the non-draggable class.
            GeneratedNode.AddContent(uiContainer);
        }

        // --- Dynamic Port Management ---

        /// <summary>
        /// Add a new output port for a track.
        /// Returns the new port instance.
        /// </summary>
        private DynamicPort<BoolOutput> AddTrackOutputPort()
        {
            // At the cap it logs a warning and returns null; callers must allow for a null return.
            if (trackOutputPorts.Count >= MAX_TRACKS)
            {
                Debug.LogWarning($"[StepSequencerModule] Max tracks ({MAX_TRACKS}) reached");
                return null;
            }

            // The new port always goes at the end, so its index equals the current count.
            int trackIndex = trackOutputPorts.Count;

            // Create port: label = "TN", portId = "track_N" (fixed for connection identification)
            var port = new DynamicPort<BoolOutput>(
                $"T{trackIndex + 1}",
                $"track_{trackIndex}",
                PortDirection.Output);

            // Once added, this port's index in trackOutputPorts is the track index that Beat and
            // ResetSequencer use to send to it.
            trackOutputPorts.Add(port);

            // Add port to UI
            GeneratedNode.AddDynamicPortRow(port.Row, true);

            // Re-subscribe all port connections (needed after UI changes for existing connections)
            EdgeManager.instance?.RefreshPortSubscriptions();
            // Adding a port changes the UI, so connections are subscribed again. Both calls are
            // skipped when EdgeManager or its connection manager is null.
            EdgeManager.instance?.connectionManager?.SubscribeToAllPorts(EdgeManager.instance.projectManager.ActiveProject.nodeContainer);

            Debug.Log($"[StepSequencerModule] Added track output port {trackIndex + 1}");
            return port;
        }

        /// <summary>
        /// Remove an output port at a specific index.
        /// </summary>
        private void RemoveTrackOutputPort(int index)
        {
            // An index outside the list is ignored.
            if (index < 0 || index >= trackOutputPorts.Count)
                return;

            // The row is removed from the UI before the port is disposed, and then the remaining
            // labels are renumbered.
            var port = trackOutputPorts[index];

            // Remove from UI
            GeneratedNode.RemoveDynamicPortRow(port.Row);

            // Remove from list
            trackOutputPorts.RemoveAt(index);

            // Dispose the port
            port.Dispose();

            // Update remaining port labels
            UpdateOutputPortLabels();

            Debug.Log($"[StepSequencerModule] Removed track output port {index + 1}");
        }

        /// <summary>
        /// Update labels of remaining output ports after a removal.
        /// </summary>
        private void UpdateOutputPortLabels()
        {
            // Only labels are renumbered to T1..Tn; each port id keeps the value it was given at
            // creation.
            for (int i = 0; i < trackOutputPorts.Count; i++)
            {
                trackOutputPorts[i].SetLabel($"T{i + 1}");
            }
        }

        /// <summary>
        /// Called when loading from saved JSON. Restores ports to match saved data.
        /// </summary>
        public override void RefreshFromData()
        {
            // Ports are brought in line with trackCount before the UI is rebuilt from the current
            // grid.
            SyncOutputPorts();
            RebuildUI();
        }

        /// <summary>
        /// Sync output ports count with trackCount.
        /// </summary>
        private void SyncOutputPorts()
        {
            // Adds ports at the end or removes them from the end until the port count equals
            // trackCount, so the ports that remain keep their ids.
            while (trackOutputPorts.Count < trackCount.Value)
            {
                AddTrackOutputPort();
            }
            while (trackOutputPorts.Count > trackCount.Value)
            {
                RemoveTrackOutputPort(trackOutputPorts.Count - 1);
            }
        }

        /// <summary>
        /// Builds the BPM field with halve and double buttons, each of which also has a MIDI
        /// binding.
        /// </summary>
        private VisualElement CreateBpmRow()
        {
            var row = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center } };

            var label = new Label("BPM:");
            label.style.width = 35;
            row.Add(label);

            var field = ModuleUIHelper.CreateFloatField(currentBpm, this, "F0");
            field.style.width = 50;
            row.Add(field);

            var halfButton = ModuleUIHelper.CreateInlineButton("/2", () =>
            {
                // Halving never goes below 1 BPM: 120 gives 60, and 1.5 gives 1.
                currentBpm.Value = Mathf.Max(1, currentBpm.Value / 2);
                SyncBpm();
            }, 25);
            // MIDI binding: "/2" button receives value 1 when mapped
            RegisterMidiControl("bpm-half", v => { if (v > 0.5f) { currentBpm.Value = Mathf.Max(1, currentBpm.Value / 2); SyncBpm(); } }, halfButton);
            row.Add(halfButton);

            var doubleButton = ModuleUIHelper.CreateInlineButton("*2", () =>
            {
                // Doubling is capped at 999 BPM: 120 gives 240, and 600 gives 999.
                currentBpm.Value = Mathf.Min(999, currentBpm.Value * 2);
                SyncBpm();
            }, 25);
            // MIDI binding: "*2" button receives value 1 when mapped
            RegisterMidiControl("bpm-double", v => { if (v > 0.5f) { currentBpm.Value = Mathf.Min(999, currentBpm.Value * 2); SyncBpm(); } }, doubleButton);
            row.Add(doubleButton);

            return row;
        }

        /// <summary>
        /// Builds the step count row; changes are limited to MIN_STEPS..MAX_STEPS.
        /// </summary>
        private VisualElement CreateStepCountRow()
        {
            var row = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, marginTop = 2 } };

            var label = new Label("Steps:");
            label.style.width = 45;
            row.Add(label);

            var minusBtn = ModuleUIHelper.CreateInlineButton("-", () =>
            {
                // The count changes first. ResizeSteps then fits every track to it, and RebuildUI
                // redraws. RebuildUI indexes allTrackSteps by the new count, so it has to come
                // after the resize.
                if (stepCount.Value > MIN_STEPS)
                {
                    stepCount.Value--;
                    ResizeSteps();
                    RebuildUI();
                }
            }, 20);
            row.Add(minusBtn);

            var countLabel = new Label(stepCount.Value.ToString());
            countLabel.style.width = 25;
            countLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            // The label follows stepCount for changes made anywhere, not only through this row.
            stepCount.Subscribe(v => countLabel.text = v.ToString()).AddTo(this);
            row.Add(countLabel);

            var plusBtn = ModuleUIHelper.CreateInlineButton("+", () =>
            {
                if (stepCount.Value < MAX_STEPS)
                {
                    stepCount.Value++;
                    ResizeSteps();
                    RebuildUI();
                }
            }, 20);
            row.Add(plusBtn);

            return row;
        }

        /// <summary>
        /// Builds the track count row; changes are limited to MIN_TRACKS..MAX_TRACKS.
        /// </summary>
        private VisualElement CreateTrackCountRow()
        {
            var row = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, marginTop = 2 } };

            var label = new Label("Tracks:");
            label.style.width = 45;
            row.Add(label);

            var minusBtn = ModuleUIHelper.CreateInlineButton("-", () =>
            {
                // The order is: resize the grid, then fit the ports to the new count, then rebuild
                // the UI from the resized lists.
                if (trackCount.Value > MIN_TRACKS)
                {
                    trackCount.Value--;
                    ResizeTracks();
                    SyncOutputPorts();
                    RebuildUI();
                }
            }, 20);
            row.Add(minusBtn);

            var countLabel = new Label(trackCount.Value.ToString());
            countLabel.style.width = 25;
            countLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            trackCount.Subscribe(v => countLabel.text = v.ToString()).AddTo(this);
            row.Add(countLabel);

            var plusBtn = ModuleUIHelper.CreateInlineButton("+", () =>
            {
                if (trackCount.Value < MAX_TRACKS)
                {
                    trackCount.Value++;
                    ResizeTracks();
                    SyncOutputPorts();
                    RebuildUI();
                }
            }, 20);
            row.Add(plusBtn);

            return row;
        }

        /// <summary>
        /// Pads each track with off steps or cuts steps from its end; steps at indices that remain
        /// keep their values.
        /// </summary>
        private void ResizeSteps()
        {
            int newStepCount = stepCount.Value;
            foreach (var trackSteps in allTrackSteps)
            {
                while (trackSteps.Count < newStepCount)
                    trackSteps.Add(new ReactiveProperty<bool>(false));
                while (trackSteps.Count > newStepCount)
                    trackSteps.RemoveAt(trackSteps.Count - 1);
            }
            // If the playhead is beyond the new length it goes back to 0. For example, when step 7
            // of 8 is shrunk to 6 steps, Beat cannot index a step that was removed.
            if (currentStep.Value >= newStepCount)
                currentStep.Value = 0;
        }

        /// <summary>
        /// Adds new tracks at the end with all steps off, or removes tracks from the end.
        /// trackStates is changed in step so both lists stay the same length.
        /// </summary>
        private void ResizeTracks()
        {
            int newTrackCount = trackCount.Value;
            while (allTrackSteps.Count < newTrackCount)
            {
                var trackSteps = new List<ReactiveProperty<bool>>();
                for (int s = 0; s < stepCount.Value; s++)
                    trackSteps.Add(new ReactiveProperty<bool>(false));
                allTrackSteps.Add(trackSteps);
                trackStates.Add(new ReactiveProperty<bool>(false));
            }
            while (allTrackSteps.Count > newTrackCount)
            {
                allTrackSteps.RemoveAt(allTrackSteps.Count - 1);
                trackStates.RemoveAt(trackStates.Count - 1);
            }
        }

        /// <summary>
        /// Creates one toggle button per step, with rows as tracks and columns as steps.
        /// </summary>
        private void BuildGrid()
        {
            gridContainer.Clear();

            for (int t = 0; t < trackCount.Value; t++)
            {
                var trackRow = new VisualElement();
                trackRow.style.flexDirection = FlexDirection.Row;
                trackRow.style.marginBottom = 2;

                for (int s = 0; s < stepCount.Value; s++)
                {
                    // Each closure gets its own copies of the loop indices, so it refers to its
                    // own cell.
                    int trackIdx = t;
                    int stepIdx = s;
                    // The button and the MIDI binding both toggle the shared reactive step; the
                    // control panel's grid sees the same change.
                    var stepProp = allTrackSteps[trackIdx][stepIdx];

                    var btn = new Button();
                    btn.style.width = 18;
                    btn.style.height = 18;
                    btn.style.marginRight = 2;
                    btn.style.backgroundColor = stepProp.Value ? new Color(1, 1, 1) : new Color(0.2f, 0.2f, 0.2f);
                    btn.style.borderTopWidth = 1;
                    btn.style.borderBottomWidth = 1;
                    btn.style.borderLeftWidth = 1;
                    btn.style.borderRightWidth = 1;
                    btn.style.borderTopColor = new Color(0.5f, 0.5f, 0.5f);
                    btn.style.borderBottomColor = new Color(0.5f, 0.5f, 0.5f);
                    btn.style.borderLeftColor = new Color(0.5f, 0.5f, 0.5f);
                    btn.style.borderRightColor = new Color(0.5f, 0.5f, 0.5f);

                    btn.clicked += () => { stepProp.Value = !stepProp.Value; };
                    // The colour is tied to the property, so changes from MIDI, the control panel
                    // or loading also show here.
                    stepProp.Subscribe(v => btn.style.backgroundColor = v ? new Color(1, 1, 1) : new Color(0.2f, 0.2f, 0.2f)).AddTo(this);

                    // MIDI binding: grid button toggles step value when receiving 1
                    RegisterMidiControl($"grid:{trackIdx}:{stepIdx}", v => { if (v > 0.5f) stepProp.Value = !stepProp.Value; }, btn);

                    trackRow.Add(btn);
                }

                gridContainer.Add(trackRow);
            }
        }

        /// <summary>
        /// Builds one round indicator per track that shows the last value sent to that track's
        /// port.
        /// </summary>
        private void BuildStateColumn()
        {
            stateColumn.Clear();

            for (int t = 0; t < trackCount.Value; t++)
            {
                var stateProp = trackStates[t];
                var indicator = new VisualElement();
                indicator.style.width = 18;
                indicator.style.height = 18;
                indicator.style.marginBottom = 2;
                indicator.style.backgroundColor = stateProp.Value ? new Color(1, 1, 1) : new Color(0.2f, 0.2f, 0.2f);
                indicator.style.borderTopLeftRadius = 3;
                indicator.style.borderTopRightRadius = 3;
                indicator.style.borderBottomLeftRadius = 3;
                indicator.style.borderBottomRightRadius = 3;
                stateProp.Subscribe(v => indicator.style.backgroundColor = v ? new Color(1, 1, 1) : new Color(0.2f, 0.2f, 0.2f)).AddTo(this);
                stateColumn.Add(indicator);
            }
        }

        private void BuildTimeline()
        {
            timelineContainer.Clear();
            // Cleared together with the container so that indicator index s keeps matching step s.
            timelineIndicators.Clear();

            for (int s = 0; s < stepCount.Value; s++)
            {
                var indicator = new VisualElement();
                indicator.style.width = 18;
                indicator.style.height = 6;
                indicator.style.marginRight = 2;
                indicator.style.backgroundColor = s == currentStep.Value ? new Color(1, 1, 1) : new Color(0.3f, 0.3f, 0.3f);
                indicator.style.borderTopLeftRadius = 2;
                indicator.style.borderTopRightRadius = 2;
                indicator.style.borderBottomLeftRadius = 2;
                indicator.style.borderBottomRightRadius = 2;
                timelineIndicators.Add(indicator);
                timelineContainer.Add(indicator);
            }
        }

        /// <summary>
        /// Builds the play/stop toggle and the Reset button, each with a MIDI binding.
        /// </summary>
        private VisualElement CreatePlayRow()
        {
            var row = new VisualElement { style = { flexDirection = FlexDirection.Row, marginTop = 4 } };

            var playButton = new Button();
            playButton.style.width = 30;
            playButton.style.height = 20;
            playButton.text = isPlaying.Value ? "■" : "▶";
            // Toggling isPlaying also triggers the sync subscription set up in SetupEvent.
            playButton.clicked += () => { isPlaying.Value = !isPlaying.Value; };
            isPlaying.Subscribe(v => playButton.text = v ? "■" : "▶").AddTo(this);
            // MIDI binding: play button toggles playing when receiving 1
            RegisterMidiControl("play", v => { if (v > 0.5f) isPlaying.Value = !isPlaying.Value; }, playButton);
            row.Add(playButton);

            var resetButton = ModuleUIHelper.CreateInlineButton("Reset", () => ResetSequencer(), 45);
            resetButton.style.marginLeft = 4;
            // MIDI binding: reset button resets when receiving 1
            RegisterMidiControl("reset", v => { if (v > 0.5f) ResetSequencer(); }, resetButton);
            row.Add(resetButton);

            return row;
        }

        /// <summary>
        /// Rebuilds the grid, state column and timeline from the current counts and lists.
        /// </summary>
        private void RebuildUI()
        {
            BuildGrid();
            BuildStateColumn();
            BuildTimeline();
        }

        /// <summary>
        /// Copies the live state into the saved data. md must be a StepSequencerModuleData, because
        /// the cast throws otherwise.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            stepSequencerModuleData = (StepSequencerModuleData)md;
            stepSequencerModuleData.bpm = currentBpm.Value;
            stepSequencerModuleData.stepCount = stepCount.Value;
            stepSequencerModuleData.trackCount = trackCount.Value;
            stepSequencerModuleData.isPlaying = isPlaying.Value;

            // The whole grid is flattened track by track. Because the resize methods keep the
            // lists matched to the counts, the array holds trackCount × stepCount entries.
            var flatSteps = new List<bool>();
            foreach (var trackSteps in allTrackSteps)
            {
                foreach (var step in trackSteps)
                    flatSteps.Add(step.Value);
            }
            stepSequencerModuleData.flatTrackSteps = flatSteps.ToArray();

            md = stepSequencerModuleData;
            return md;
        }

        /// <summary>
        /// Builds a separate control panel on the same reactive state. Its MIDI ids start with
        /// "control-", so they do not clash with the node's own bindings.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var root = new VisualElement { style = { flexDirection = FlexDirection.Column } };

            // The BPM controls are built once here. The grid, states, timeline and play row go in
            // dynamicContainer and are rebuilt whenever the counts change.
            var staticContainer = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center } };
            var bpmLabel = new Label("BPM:");
            bpmLabel.style.width = 35;
            staticContainer.Add(bpmLabel);

            var bpmField = ModuleUIHelper.CreateFloatField(currentBpm, this, "F0");
            bpmField.style.width = 50;
            staticContainer.Add(bpmField);

            var halfButton = ModuleUIHelper.CreateInlineButton("/2", () =>
            {
                currentBpm.Value = Mathf.Max(1, currentBpm.Value / 2);
                SyncBpm();
            }, 25);
            // MIDI binding: "/2" button receives value 1 when mapped
            RegisterMidiControl("control-bpm-half", v => { if (v > 0.5f) { currentBpm.Value = Mathf.Max(1, currentBpm.Value / 2); SyncBpm(); } }, halfButton);
            staticContainer.Add(halfButton);

            var doubleButton = ModuleUIHelper.CreateInlineButton("*2", () =>
            {
                currentBpm.Value = Mathf.Min(999, currentBpm.Value * 2);
                SyncBpm();
            }, 25);
            // MIDI binding: "*2" button receives value 1 when mapped
            RegisterMidiControl("control-bpm-double", v => { if (v > 0.5f) { currentBpm.Value = Mathf.Min(999, currentBpm.Value * 2); SyncBpm(); } }, doubleButton);
            staticContainer.Add(doubleButton);

            root.Add(staticContainer);

            var dynamicContainer = new VisualElement();
            root.Add(dynamicContainer);

            // Clears the dynamic part and builds it again from the current counts.
            void BuildDynamicUI()
            {
                dynamicContainer.Clear();

                // If the lists are still shorter than the counts, the panel is left empty and not
                // indexed past their ends.
                if (allTrackSteps.Count < trackCount.Value || trackStates.Count < trackCount.Value)
                    return;

                for (int t = 0; t < trackCount.Value; t++)
                {
                    // A track with fewer steps than stepCount also stops the build.
                    if (allTrackSteps[t].Count < stepCount.Value)
                        return;
                }

                var dynamicRow = new VisualElement();
                dynamicRow.style.flexDirection = FlexDirection.Row;
                dynamicRow.style.marginTop = 4;

                var gridContainer = new VisualElement();
                gridContainer.style.flexDirection = FlexDirection.Column;

                for (int t = 0; t < trackCount.Value; t++)
                {
                    var trackRow = new VisualElement();
                    trackRow.style.flexDirection = FlexDirection.Row;
                    trackRow.style.marginBottom = 2;

                    for (int s = 0; s < stepCount.Value; s++)
                    {
                        int trackIdx = t;
                        int stepIdx = s;
                        var stepProp = allTrackSteps[trackIdx][stepIdx];

                        var btn = new Button();
                        btn.style.width = 18;
                        btn.style.height = 18;
                        btn.style.marginRight = 2;
                        btn.style.backgroundColor = stepProp.Value ? new Color(1, 1, 1) : new Color(0.2f, 0.2f, 0.2f);
                        btn.style.borderTopWidth = 1;
                        btn.style.borderBottomWidth = 1;
                        btn.style.borderLeftWidth = 1;
                        btn.style.borderRightWidth = 1;
                        btn.style.borderTopColor = new Color(0.5f, 0.5f, 0.5f);
                        btn.style.borderBottomColor = new Color(0.5f, 0.5f, 0.5f);
                        btn.style.borderLeftColor = new Color(0.5f, 0.5f, 0.5f);
                        btn.style.borderRightColor = new Color(0.5f, 0.5f, 0.5f);

                        btn.clicked += () => { stepProp.Value = !stepProp.Value; };
                        // Each rebuild adds new subscriptions tied to this module.
                        stepProp.Subscribe(v => btn.style.backgroundColor = v ? new Color(1, 1, 1) : new Color(0.2f, 0.2f, 0.2f)).AddTo(this);
                        RegisterMidiControl($"control-grid:{trackIdx}:{stepIdx}", v => { if (v > 0.5f) stepProp.Value = !stepProp.Value; }, btn);

                        trackRow.Add(btn);
                    }

                    gridContainer.Add(trackRow);
                }

                dynamicRow.Add(gridContainer);

                var stateColumn = new VisualElement();
                stateColumn.style.flexDirection = FlexDirection.Column;
                stateColumn.style.marginLeft = 8;

                for (int t = 0; t < trackCount.Value; t++)
                {
                    var stateProp = trackStates[t];
                    var indicator = new VisualElement();
                    indicator.style.width = 18;
                    indicator.style.height = 18;
                    indicator.style.marginBottom = 2;
                    indicator.style.backgroundColor = stateProp.Value ? new Color(1, 1, 1) : new Color(0.2f, 0.2f, 0.2f);
                    indicator.style.borderTopLeftRadius = 3;
                    indicator.style.borderTopRightRadius = 3;
                    indicator.style.borderBottomLeftRadius = 3;
                    indicator.style.borderBottomRightRadius = 3;
                    stateProp.Subscribe(v => indicator.style.backgroundColor = v ? new Color(1, 1, 1) : new Color(0.2f, 0.2f, 0.2f)).AddTo(this);
                    stateColumn.Add(indicator);
                }

                dynamicRow.Add(stateColumn);
                dynamicContainer.Add(dynamicRow);

                var timelineContainer = new VisualElement();
                timelineContainer.style.flexDirection = FlexDirection.Row;
                timelineContainer.style.marginTop = 4;

                for (int s = 0; s < stepCount.Value; s++)
                {
                    int stepIdx = s;
                    var indicator = new VisualElement();
                    indicator.style.width = 18;
                    indicator.style.height = 6;
                    indicator.style.marginRight = 2;
                    // This timeline follows currentStep through a subscription, unlike the node's
                    // timeline, which UpdateTimelineUI sets by hand.
                    indicator.style.backgroundColor = stepIdx == currentStep.Value ? new Color(1, 1, 1) : new Color(0.3f, 0.3f, 0.3f);
                    indicator.style.borderTopLeftRadius = 2;
                    indicator.style.borderTopRightRadius = 2;
                    indicator.style.borderBottomLeftRadius = 2;
                    indicator.style.borderBottomRightRadius = 2;

                    currentStep.Subscribe(step =>
                    {
                        indicator.style.backgroundColor = stepIdx == step
                            ? new Color(1, 1, 1)
                            : new Color(0.3f, 0.3f, 0.3f);
                    }).AddTo(this);
                    timelineContainer.Add(indicator);
                }
                dynamicContainer.Add(timelineContainer);

                var playRow = new VisualElement();
                playRow.style.flexDirection = FlexDirection.Row;
                playRow.style.marginTop = 4;

                var playButton = new Button();
                playButton.style.width = 30;
                playButton.style.height = 20;
                playButton.text = isPlaying.Value ? "■" : "▶";
                playButton.clicked += () => { isPlaying.Value = !isPlaying.Value; };
                isPlaying.Subscribe(v => playButton.text = v ? "■" : "▶").AddTo(this);
                RegisterMidiControl("control-play", v => { if (v > 0.5f) isPlaying.Value = !isPlaying.Value; }, playButton);
                playRow.Add(playButton);

                // Reset here runs the same ResetSequencer as the node's button.
                var resetButton = ModuleUIHelper.CreateInlineButton("Reset", () => ResetSequencer(), 45);
                resetButton.style.marginLeft = 4;
                RegisterMidiControl("control-reset", v => { if (v > 0.5f) ResetSequencer(); }, resetButton);
                playRow.Add(resetButton);

                dynamicContainer.Add(playRow);
            }

            // Builds the panel once at once with the current counts.
            BuildDynamicUI();

            // Skip(1) drops the value sent on subscription. The 10 ms delay lets a count button
            // finish resizing the lists before the panel rebuilds.
            trackCount.Skip(1).Delay(TimeSpan.FromMilliseconds(10)).Subscribe(_ => BuildDynamicUI()).AddTo(this);
            stepCount.Skip(1).Delay(TimeSpan.FromMilliseconds(10)).Subscribe(_ => BuildDynamicUI()).AddTo(this);

            return root;
        }

        /// <summary>
        /// Cleanup when module is destroyed.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            // Dispose all output ports (implements IDisposable)
            foreach (var port in trackOutputPorts)
            {
                // Disposes every track port before the list is cleared.
                port.Dispose();
            }
            trackOutputPorts.Clear();
        }

        // --- Input ports and state ---
        [InputPort("BPM", "BPM", 0)]
        public FloatInput bpmInput = new FloatInput();
        /// <summary>
        /// hasToggle is passed to both the toggle and reset inputs; the order values 0, 1 and 2 go
        /// with the BPM, toggle and reset ports.
        /// </summary>
        [InputPort("Toggle", "Toggle Play", 1)]
        public BoolInput toggleInput = new BoolInput(hasToggle: true);
        [InputPort("Reset", "Reset", 2)]
        public TriggerInput resetInput = new TriggerInput(hasToggle: true);

        /// <summary>
        /// Dynamic output ports for tracks. Created/destroyed based on trackCount.
        /// </summary>
        private List<DynamicPort<BoolOutput>> trackOutputPorts = new List<DynamicPort<BoolOutput>>();

        /// <summary>
        /// The BPM that drives beat timing. The node's field, the control panel's field and the BPM
        /// input port all write to it.
        /// </summary>
        public ReactiveProperty<float> currentBpm = new ReactiveProperty<float>(120);
        /// <summary>
        /// The counts are the source of truth for the grid size; the resize methods make
        /// allTrackSteps and trackStates follow them.
        /// </summary>
        public ReactiveProperty<int> stepCount = new ReactiveProperty<int>(8);
        public ReactiveProperty<int> trackCount = new ReactiveProperty<int>(4);
        public ReactiveProperty<bool> isPlaying = new ReactiveProperty<bool>(false);
        /// <summary>
        /// The playhead, in the range 0..stepCount-1. Beat, ResetSequencer and ResizeSteps write
        /// it.
        /// </summary>
        public ReactiveProperty<int> currentStep = new ReactiveProperty<int>(0);
        /// <summary>
        /// Indexed as [track][step]. Every UI and MIDI binding toggles these shared properties.
        /// </summary>
        public List<List<ReactiveProperty<bool>>> allTrackSteps = new List<List<ReactiveProperty<bool>>>();
        /// <summary>
        /// One entry per track, holding the last value sent on that track's port.
        /// </summary>
        public List<ReactiveProperty<bool>> trackStates = new List<ReactiveProperty<bool>>();
        /// <summary>
        /// The node timeline's indicators in step order, refilled by BuildTimeline.
        /// </summary>
        private List<VisualElement> timelineIndicators = new List<VisualElement>();
    }
}
