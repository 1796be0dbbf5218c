/*
 * Connects graph input ports and the node's inline preview controls to a shared content player,
 * and reports playback state back through output ports. Four reactive properties (loop, crossfade
 * loop, BPM sync, native resolution) hold the live mode state. Ports, toggles, saved data and the
 * player's controllers mirror them through subscriptions set up in SetupEvent. Each frame, Update
 * copies the output buffer into a master-size texture when global mode has one, rebinds the
 * preview when the texture or its size changes, and emits position, rate, playing, beat and
 * resolution only when they differ from the last emitted value. Saving and loading copy the
 * reactive values to and from ContentPlayerModuleData, and loading chooses between a media path
 * and a live source.
 */
using System;
using Cysharp.Threading.Tasks;
using SymeVex.Content;
using SymeVex.Layer;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Plays media through the shared ContentPlayer, with optional crossfade loop, BPM sync
    /// and an inline play/seek/speed preview. In native resolution mode the output follows
    /// the content size; otherwise it is copied into a master-size global buffer.
    /// </summary>
    [NodeCategory("Source", "Content Player", "Play media (MediaBrowser drag & drop / preview select)", 8, "ContentPlayer")]
    public class ContentPlayerModule : AppMediaPlayerModule, IContentAssignTarget
    {
        /// <summary>
        /// Serialized state for one module. The media path and the live source fields are
        /// alternatives: on load, the live fields are used only when mediaPath is empty and
        /// liveContentType is not.
        /// </summary>
        [Serializable]
        public class ContentPlayerModuleData : PolymorphicModuleData
        {
            public bool crossfadeLoop = false;
            public bool bpmSync = false;

            [PackageDependency(PackageDependencyKind.File)]
            public string mediaPath = "";

            public bool loop = true;
            public bool nativeResolution = true;

            // Live source: has no media file, so it is restored by content type + source id.
            public string liveContentType = "";
            public string liveSourceId = "";
        }

        /// <summary>
        /// After initialisation or load this is the same object as moduleData. GetDerivedModuleData
        /// replaces it with whatever object it is handed.
        /// </summary>
        [SerializeField] private ContentPlayerModuleData contentPlayerModuleData;

        private MasterOutput masterOutput;
        /// <summary>
        /// The three crossfade components are looked up once in SetupEvent. Any of them may be
        /// null, and the crossfadeLoop subscription writes only to those that were found.
        /// </summary>
        private HapCrossfadeLoop hapCrossfadeLoop;
        private UnityVideoCrossfadeLoop unityVideoCrossfadeLoop;
        private VLCCrossfadeLoop vlcCrossfadeLoop;
        /// <summary>
        /// Starts false, so a player that is not playing emits nothing on the Playing port until it
        /// first starts.
        /// </summary>
        private bool lastEmittedPlaying;
        /// <summary>
        /// Exists only in global mode, and only once a master size above zero is known.
        /// </summary>
        private RenderTexture globalRT;

        [InputPort("Play", "Play", 1)]
        public BoolInput playInput = new BoolInput(true);

        [InputPort("Seek", "Seek", 2)]
        public FloatInput seekInput = new FloatInput(true);

        [InputPort("Speed", "Speed", 3)]
        public FloatInput speedInput = new FloatInput(true);

        [InputPort("ToStart", "To Start", 4)]
        public TriggerInput toStartTrigger = new TriggerInput(true);

        [InputPort("ToEnd", "To End", 5)]
        public TriggerInput toEndTrigger = new TriggerInput(true);

        [InputPort("SpeedHalf", "Speed /2", 6)]
        public TriggerInput speedHalfTrigger = new TriggerInput(true);

        [InputPort("SpeedReset", "Speed Reset", 7)]
        public TriggerInput speedResetTrigger = new TriggerInput(true);

        [InputPort("SpeedDouble", "Speed *2", 8)]
        public TriggerInput speedDoubleTrigger = new TriggerInput(true);

        [InputPort("Loop", "Loop", 9)]
        public BoolInput loopInput = new BoolInput(true);

        [InputPort("CrossfadeLoop", "Crossfade Loop", 10)]
        public BoolInput crossfadeInput = new BoolInput(true);

        [InputPort("BPMSync", "BPM Sync", 11)]
        public BoolInput bpmSyncInput = new BoolInput(true);

        [InputPort("Beat", "BPM Sync Beat", 12)]
        public IntInput beatInput = new IntInput(true);

        [InputPort("Reset", "Reset Content", 13)]
        public TriggerInput resetTrigger = new TriggerInput(true);

        [InputPort("NativeRes", "Native Resolution", 14)]
        public BoolInput nativeResInput = new BoolInput(true);

        [OutputPort("Position", "Position", 1)]
        public FloatOutput positionOutput = new FloatOutput();

        [OutputPort("SpeedOut", "Speed", 2)]
        public FloatOutput speedOutput = new FloatOutput();

        [OutputPort("Playing", "Playing", 3)]
        public BoolOutput playingOutput = new BoolOutput();

        [OutputPort("LoopOut", "Loop", 4)]
        public BoolOutput loopOutput = new BoolOutput();

        [OutputPort("CrossfadeOut", "Crossfade Loop", 5)]
        public BoolOutput crossfadeOutput = new BoolOutput();

        [OutputPort("BPMSyncOut", "BPM Sync", 6)]
        public BoolOutput bpmSyncOutput = new BoolOutput();

        [OutputPort("PathOut", "Media Path", 7)]
        public StringOutput pathOutput = new StringOutput();

        [OutputPort("BeatOut", "BPM Sync Beat", 8)]
        public IntOutput beatOutput = new IntOutput();

        [OutputPort("End", "Reached End", 9)]
        public TriggerOutput endTrigger = new TriggerOutput();

        [OutputPort("NativeResOut", "Native Resolution", 10)]
        public BoolOutput nativeResOutput = new BoolOutput();

        [OutputPort("ResolutionX", "Resolution X", 11)]
        public IntOutput resolutionXOutput = new IntOutput();

        [OutputPort("ResolutionY", "Resolution Y", 12)]
        public IntOutput resolutionYOutput = new IntOutput();

        /// <summary>
        /// Shared by IContentAssignTarget.IsPreviewSelected and the preview toggle in the node UI.
        /// </summary>
        private readonly ReactiveProperty<bool> isPreviewSelected = new ReactiveProperty<bool>(false);
        string IContentAssignTarget.ContentTargetId => moduleData?.guidStr;
        string IContentAssignTarget.ContentTargetName
        {
            get
            {
                var id = moduleData?.guidStr;
                // For example, an id of "3f9a2c71e0" gives " [3f9a2c]". An id shorter than six
                // characters is used whole, and a null or empty id adds no suffix.
                var suffix = string.IsNullOrEmpty(id) ? "" : " [" + id.Substring(0, Mathf.Min(6, id.Length)) + "]";
                return "Content Player" + suffix;
            }
        }
        bool IContentAssignTarget.IsPreviewSelected
        {
            get => isPreviewSelected.Value;
            set => isPreviewSelected.Value = value;
        }
        /// <summary>
        /// Starts the load and returns before it finishes, because the task is not awaited.
        /// </summary>
        void IContentAssignTarget.AssignContent(PolymorphicContentData content) => LoadContent(content).Forget();

        /// <summary>
        /// These properties are the live mode state. Changing one updates the player, the output
        /// ports and the UI toggles through the subscriptions made in SetupEvent and InitCustomUI.
        /// </summary>
        private readonly ReactiveProperty<bool> loop = new ReactiveProperty<bool>(true);
        private readonly ReactiveProperty<bool> crossfadeLoop = new ReactiveProperty<bool>(false);
        private readonly ReactiveProperty<bool> bpmSync = new ReactiveProperty<bool>(false);
        private readonly ReactiveProperty<bool> nativeResolution = new ReactiveProperty<bool>(true);

        /// <summary>
        /// The -1 start values are sentinels: the first reading that differs from them is emitted.
        /// </summary>
        private float lastEmittedPosition = -1f;
        private float lastEmittedRate = -1f;
        private int lastEmittedBeat = -1;
        private int lastEmittedResX = -1;
        private int lastEmittedResY = -1;
        /// <summary>
        /// The size the preview was last bound with. -1 forces a binding on the first frame that
        /// has a texture.
        /// </summary>
        private int boundW = -1;
        private int boundH = -1;

        /// <summary>
        /// Order matters here. UniRx ReactiveProperty emits its current value on Subscribe, so the
        /// crossfade components must be found before crossfadeLoop is subscribed, and masterOutput
        /// must be set before the nativeResolution subscription runs ApplyResolutionMode.
        /// </summary>
        protected override void SetupEvent()
        {
            base.SetupEvent();

            ContentTargetRegistry.Register(this);

            // Sends the current loop value to the player at once and on every change. Update also
            // re-applies it whenever the player's own loop flag differs.
            loop.Subscribe(v => ContentPlayer?.SetLoop(v)).AddTo(this);

            var cp = ContentPlayer;
            if (cp != null)
            {
                hapCrossfadeLoop = cp.GetComponentInChildren<HapCrossfadeLoop>(true);
                unityVideoCrossfadeLoop = cp.GetComponentInChildren<UnityVideoCrossfadeLoop>(true);
                vlcCrossfadeLoop = cp.GetComponentInChildren<VLCCrossfadeLoop>(true);
                // The end event is attached only if a player exists at setup. OnModuleDestroy
                // detaches it.
                cp.OnPlaybackReachedEnd += OnPlaybackEnd;
            }

            crossfadeLoop.Subscribe(v =>
            {
                if (hapCrossfadeLoop != null) hapCrossfadeLoop.isCrossfade.Value = v;
                if (unityVideoCrossfadeLoop != null) unityVideoCrossfadeLoop.isCrossfade.Value = v;
                if (vlcCrossfadeLoop != null) vlcCrossfadeLoop.isCrossfade.Value = v;
            }).AddTo(this);

            // Reads the player on each change rather than caching it, and sets sync on every speed
            // controller that exists.
            bpmSync.Subscribe(v =>
            {
                var c = ContentPlayer;
                if (c == null) return;
                if (c.hapPlaySpeedController != null) c.hapPlaySpeedController.isSync.Value = v;
                if (c.unityVideoPlaySpeedController != null) c.unityVideoPlaySpeedController.isSync.Value = v;
                if (c.vlcPlaySpeedController != null) c.vlcPlaySpeedController.isSync.Value = v;
            }).AddTo(this);

            // Controls
            playInput.OnBoolChanged.Subscribe(v => { if (v) ContentPlayer?.Play(); else ContentPlayer?.Pause(); }).AddTo(this);
            // The value is passed to SeekTo unchanged. This is the same scale SeekToEnd uses,
            // where 1 is the full duration.
            seekInput.OnFloatChanged.Subscribe(v => ContentPlayer?.SeekTo(v)).AddTo(this);
            // Near-zero values are ignored; any other value sets the playback rate.
            speedInput.OnFloatChanged.Subscribe(v => { if (Mathf.Abs(v) > 0.0001f) SetRate(v); }).AddTo(this);
            toStartTrigger.OnTriggerChanged.Subscribe(_ => ContentPlayer?.SeekTo(0f)).AddTo(this);
            toEndTrigger.OnTriggerChanged.Subscribe(_ => SeekToEnd()).AddTo(this);
            // CurrentRate turns a rate of 0 into 1, so halving from a stopped rate gives 0.5
            // instead of 0. SetRate clamps the result, so doubling from 4 gives 5, not 8.
            speedHalfTrigger.OnTriggerChanged.Subscribe(_ => SetRate(CurrentRate() * 0.5f)).AddTo(this);
            speedResetTrigger.OnTriggerChanged.Subscribe(_ => SetRate(1f)).AddTo(this);
            speedDoubleTrigger.OnTriggerChanged.Subscribe(_ => SetRate(CurrentRate() * 2f)).AddTo(this);

            // Mode inputs (initialize values, defaults; restored from saved data later)
            loopInput.Value = loop.Value;
            // Seeds the mode inputs with the current property values before their change handlers
            // are attached.
            crossfadeInput.Value = crossfadeLoop.Value;
            bpmSyncInput.Value = bpmSync.Value;
            nativeResInput.Value = nativeResolution.Value;
            loopInput.OnBoolChanged.Subscribe(v => loop.Value = v).AddTo(this);
            crossfadeInput.OnBoolChanged.Subscribe(v => crossfadeLoop.Value = v).AddTo(this);
            bpmSyncInput.OnBoolChanged.Subscribe(v => bpmSync.Value = v).AddTo(this);
            nativeResInput.OnBoolChanged.Subscribe(v => nativeResolution.Value = v).AddTo(this);
            // A beat of 0 or below is ignored.
            beatInput.OnIntChanged.Subscribe(v => { if (v > 0) SetBeat(v); }).AddTo(this);
            resetTrigger.OnTriggerChanged.Subscribe(_ => ResetContent()).AddTo(this);

            // Mode -> outputs
            loop.Subscribe(v => loopOutput.OnNext(v)).AddTo(this);
            crossfadeLoop.Subscribe(v => crossfadeOutput.OnNext(v)).AddTo(this);
            bpmSync.Subscribe(v => bpmSyncOutput.OnNext(v)).AddTo(this);
            // A null media path is sent as an empty string.
            mediaPath.Subscribe(v => pathOutput.OnNext(v ?? "")).AddTo(this);

            // Master resolution changes resize the global buffer (global mode only)
            masterOutput = UnityEngine.Object.FindFirstObjectByType<MasterOutput>();
            if (masterOutput != null)
            {
                masterOutput.OnMasterResolutionX.Subscribe(_ =>
                {
                    if (!nativeResolution.Value) { EnsureGlobalRT(); EmitOutput(); }
                }).AddTo(this);
                masterOutput.OnMasterResolutionY.Subscribe(_ =>
                {
                    if (!nativeResolution.Value) { EnsureGlobalRT(); EmitOutput(); }
                }).AddTo(this);
            }

            // Subscribed last, so the immediate first call to ApplyResolutionMode already sees
            // masterOutput.
            nativeResolution.Subscribe(v =>
            {
                nativeResOutput.OnNext(v);
                ApplyResolutionMode(v);
            }).AddTo(this);
        }

        // Native resolution lets the output use the texture's native (original) size; global
        // mode renders the output into the master-size buffer instead.
        private void ApplyResolutionMode(bool native)
        {
            // Native mode drops the global buffer, then sizes the output from the content. If the
            // content size is unknown it uses the master size. If neither is above zero, the
            // output resolution is left unchanged.
            if (native)
            {
                ReleaseGlobalRT();
                var contentSize = ContentPlayer != null ? ContentPlayer.GetContentSize() : Vector2Int.zero;
                if (contentSize.x > 0 && contentSize.y > 0)
                    ApplyOutputResolution(contentSize.x, contentSize.y);
                else
                {
                    var mx = masterOutput != null ? masterOutput.MasterResolutionX : 0;
                    var my = masterOutput != null ? masterOutput.MasterResolutionY : 0;
                    if (mx > 0 && my > 0)
                        ApplyOutputResolution(mx, my);
                }
                EmitOutput();
            }
            else
            {
                EnsureGlobalRT();
                EmitOutput();
            }
        }

        // Global mode outputs the master-size buffer when it exists.
        protected override RenderTexture GetOutputTexture() =>
            !nativeResolution.Value && globalRT != null ? globalRT : outputBuffer;

        /// <summary>
        /// Recreates the buffer only when the master size changes. If it stays 1920x1080 nothing
        /// happens; a change to 1280x720 releases the old buffer and creates a new one. A master
        /// size of 0 in either axis leaves any existing buffer in place.
        /// </summary>
        private void EnsureGlobalRT()
        {
            var w = masterOutput != null ? masterOutput.MasterResolutionX : 0;
            var h = masterOutput != null ? masterOutput.MasterResolutionY : 0;
            if (w <= 0 || h <= 0)
                return;
            if (globalRT != null && globalRT.width == w && globalRT.height == h)
                return;
            ReleaseGlobalRT();
            globalRT = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32)
            {
                name = "ContentPlayerGlobalOutput"
            };
            globalRT.Create();
            // Clears the new buffer to black so it shows black until Update first copies into it.
            Graphics.Blit(Texture2D.blackTexture, globalRT);
        }

        private void ReleaseGlobalRT()
        {
            if (globalRT == null) return;
            // Release frees the GPU memory and Destroy frees the object. Nulling the field lets
            // EnsureGlobalRT build a new buffer later.
            globalRT.Release();
            UnityEngine.Object.Destroy(globalRT);
            globalRT = null;
        }

        protected override void OnContentRendered()
        {
            // Native mode releases the global RT and adopts the new content size; global
            // mode refreshes its buffer.
            if (nativeResolution.Value) ApplyResolutionMode(true);
            else { EnsureGlobalRT(); EmitOutput(); }
        }

        /// <summary>
        /// The finish kind is ignored: every end of playback fires the End trigger.
        /// </summary>
        private void OnPlaybackEnd(ContentFinishedKind _) => endTrigger.OnNext();

        /// <summary>
        /// Writes the beat to every speed controller that exists, whichever backend is active.
        /// </summary>
        private void SetBeat(int beat)
        {
            var cp = ContentPlayer;
            if (cp == null) return;
            if (cp.hapPlaySpeedController != null) cp.hapPlaySpeedController.beat.Value = beat;
            if (cp.unityVideoPlaySpeedController != null) cp.unityVideoPlaySpeedController.beat.Value = beat;
            if (cp.vlcPlaySpeedController != null) cp.vlcPlaySpeedController.beat.Value = beat;
        }

        /// <summary>
        /// Checks the Hap, Unity video and VLC controllers in that order and returns the beat of
        /// the first active one. It returns -1 when no player, no active controller or no speed
        /// controller is found, and Update skips such values.
        /// </summary>
        private int CurrentBeat()
        {
            var cp = ContentPlayer;
            if (cp == null) return -1;
            if (cp.hapController != null && cp.hapController.isActive.Value)
                return cp.hapPlaySpeedController ? cp.hapPlaySpeedController.beat.Value : -1;
            if (cp.unityVideoController != null && cp.unityVideoController.isActive.Value)
                return cp.unityVideoPlaySpeedController ? cp.unityVideoPlaySpeedController.beat.Value : -1;
            if (cp.vlcController != null && cp.vlcController.isActive.Value)
                return cp.vlcPlaySpeedController ? cp.vlcPlaySpeedController.beat.Value : -1;
            return -1;
        }

        private void SeekToEnd()
        {
            var cp = ContentPlayer;
            if (cp == null) return;
            var duration = cp.GetDuration();
            // Seeks to 0.1 seconds before the end as a fraction of the duration. A duration of 10
            // gives 9.9/10 = 0.99. A duration of 0.2 or less, including 0, seeks to 1 and avoids
            // dividing by zero.
            cp.SeekTo(duration > 0.2f ? (duration - 0.1f) / duration : 1f);
        }

        private void ResetContent()
        {
            // Playback is stopped before the media path is cleared.
            StopPlayback(true);
            SetMediaPath("", false);
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            base.OnInitializeDerivedModuleData(id);
            // Only the path is set explicitly; the other fields keep their declared defaults (loop
            // and native resolution on, crossfade and BPM sync off).
            contentPlayerModuleData = new ContentPlayerModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                mediaPath = ""
            };
            moduleData = contentPlayerModuleData;
            return contentPlayerModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // A failed cast returns false and leaves the current state untouched.
            if (!PolymorphicModuleData.TryCast<ContentPlayerModuleData>(baseData, rawJson, out var data))
                return false;
            contentPlayerModuleData = data;
            moduleData = contentPlayerModuleData;
            // Setting the reactive properties first pushes the saved modes to the player and
            // outputs. The input ports are then set to match them.
            loop.Value = contentPlayerModuleData.loop;
            crossfadeLoop.Value = contentPlayerModuleData.crossfadeLoop;
            bpmSync.Value = contentPlayerModuleData.bpmSync;
            nativeResolution.Value = contentPlayerModuleData.nativeResolution;
            loopInput.Value = loop.Value;
            crossfadeInput.Value = crossfadeLoop.Value;
            bpmSyncInput.Value = bpmSync.Value;
            nativeResInput.Value = nativeResolution.Value;
            // Media file wins; a live source has no file and is restored separately.
            var mediaPathToLoad = contentPlayerModuleData.mediaPath ?? "";
            // With a path "clip.mov" this calls SetMediaPath("clip.mov", true) and ignores the
            // live fields. With an empty path and a live type set, it calls SetMediaPath("",
            // false) and then restores the live source. With both empty, it calls SetMediaPath("",
            // true).
            var restoreLive = string.IsNullOrEmpty(mediaPathToLoad)
                              && !string.IsNullOrEmpty(contentPlayerModuleData.liveContentType);
            SetMediaPath(mediaPathToLoad, !restoreLive);
            if (restoreLive)
                RestoreLiveSource(contentPlayerModuleData.liveContentType,
                                  contentPlayerModuleData.liveSourceId);
            return true;
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws if md is not ContentPlayerModuleData.
            contentPlayerModuleData = (ContentPlayerModuleData)md;
            contentPlayerModuleData.mediaPath = mediaPath.Value ?? "";
            contentPlayerModuleData.loop = loop.Value;
            contentPlayerModuleData.crossfadeLoop = crossfadeLoop.Value;
            contentPlayerModuleData.bpmSync = bpmSync.Value;
            contentPlayerModuleData.nativeResolution = nativeResolution.Value;
            // Both live source fields are filled through out parameters.
            GetLiveSourceForSave(out contentPlayerModuleData.liveContentType,
                                 out contentPlayerModuleData.liveSourceId);
            return contentPlayerModuleData;
        }

        private const string NodeUxmlResourceName = "ContentPlayerNode";

        /// <summary>
        /// All UI fields stay null until InitCustomUI succeeds, which is why SetRate and Update
        /// check them before use.
        /// </summary>
        private AspectRatioRenderTexture aspectRatioRT;
        private SynapseSlider seekSlider;
        private SynapseSlider speedSlider;
        private ImageToggle playToggleUI;
        private Label rateLabel;
        private Label beatLabel;
        private RenderTexture boundRT;
        /// <summary>
        /// Set while Update moves the play toggle to match the player, so that change does not call
        /// Play or Pause back.
        /// </summary>
        private bool syncingPlayToggle = false;

        /// <summary>
        /// If the UXML asset is missing, this logs an error and returns without building any UI.
        /// Every named element other than Root is then looked up and used without a null check.
        /// </summary>
        public override void InitCustomUI()
        {
            var prefab = Resources.Load<VisualTreeAsset>(NodeUxmlResourceName);
            if (prefab == null)
            {
                Debug.LogError("[ContentPlayer] UXML 'ContentPlayerNode' not found in Resources");
                return;
            }

            var ui = prefab.Instantiate();
            ui.AddToClassList("non-draggable-node-ui");

            aspectRatioRT = ui.Q<AspectRatioRenderTexture>("AspectRatioRenderTexture");

            seekSlider = ui.Q<SynapseSlider>("SeekSlider");
            speedSlider = ui.Q<SynapseSlider>("SpeedSlider");
            rateLabel = ui.Q<Label>("RateText");
            beatLabel = ui.Q<Label>("BeatText");
            playToggleUI = ui.Q<ImageToggle>("PlayToggle");

            var previewArea = ui.Q<VisualElement>("Preview");
            var previewToggleUI = ui.Q<Toggle>("PreviewToggle");
            // Two-way binding. SetValueWithoutNotify keeps the property's echo from firing the
            // callback again.
            previewToggleUI.RegisterValueChangedCallback(evt => isPreviewSelected.Value = evt.newValue);
            isPreviewSelected.Subscribe(v => previewToggleUI.SetValueWithoutNotify(v)).AddTo(this);

            playToggleUI.OnValueChanged.Subscribe(v =>
            {
                if (syncingPlayToggle) return;
                if (v) ContentPlayer?.Play(); else ContentPlayer?.Pause();
            }).AddTo(this);

            var crossfadeToggleUI = ui.Q<ImageToggle>("CrossfadeToggle");
            // Two-way binding. The loop stops because ReactiveProperty does not re-emit a value
            // equal to its current one.
            crossfadeToggleUI.OnValueChanged.Subscribe(v => crossfadeLoop.Value = v).AddTo(this);
            crossfadeLoop.Subscribe(v => crossfadeToggleUI.Value = v).AddTo(this);

            var syncToggleUI = ui.Q<ImageToggle>("SyncToggle");
            syncToggleUI.OnValueChanged.Subscribe(v => bpmSync.Value = v).AddTo(this);
            bpmSync.Subscribe(v => syncToggleUI.Value = v).AddTo(this);

            var backwardButton = ui.Q<LayerButton>("BackwardButton");
            backwardButton.OnClick.Subscribe(_ => ContentPlayer?.SeekTo(0f)).AddTo(this);
            var forwardButton = ui.Q<LayerButton>("ForwardButton");
            forwardButton.OnClick.Subscribe(_ => SeekToEnd()).AddTo(this);
            var resetButton = ui.Q<LayerButton>("ResetButton");
            resetButton.OnClick.Subscribe(_ => ResetContent()).AddTo(this);

            // Update moves this slider without notifying, so only user changes cause a seek.
            seekSlider.RegisterValueChangedCallback(evt => ContentPlayer?.SeekTo(evt.newValue));
            var speedHalfButton = ui.Q<LayerButton>("SpeedHalfButton");
            speedHalfButton.OnClick.Subscribe(_ => SetRate(CurrentRate() * 0.5f)).AddTo(this);
            var speedResetButton = ui.Q<LayerButton>("SpeedResetButton");
            speedResetButton.OnClick.Subscribe(_ => SetRate(1f)).AddTo(this);
            var speedDoubleButton = ui.Q<LayerButton>("SpeedDoubleButton");
            speedDoubleButton.OnClick.Subscribe(_ => SetRate(CurrentRate() * 2f)).AddTo(this);
            // SetRate clamps the slider value and writes it back without notifying.
            speedSlider.RegisterValueChangedCallback(evt => SetRate(evt.newValue));

            // Marks the preview area as a drop target tied to this module's content target id.
            LayerDropTarget.Mark(previewArea, ((IContentAssignTarget)this).ContentTargetId);

            // Native Resolution toggle row.
            var resRow = new VisualElement();
            resRow.style.flexDirection = FlexDirection.Row;
            resRow.style.alignItems = Align.Center;
            resRow.style.height = 20;
            resRow.style.marginTop = 2;
            resRow.style.marginBottom = 2;
            resRow.style.marginLeft = 1;
            resRow.AddToClassList("non-draggable-node-ui");
            var resLabel = new Label("Native Res");
            resLabel.style.fontSize = 10;
            resLabel.style.color = new Color(200 / 255f, 200 / 255f, 200 / 255f);
            resLabel.style.flexGrow = 1;
            resLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
            resRow.Add(resLabel);
            // Starts at the current native resolution value and is bound both ways to the
            // property.
            var resToggle = new SynapseToggle { Value = nativeResolution.Value };
            resToggle.style.width = 18;
            resToggle.style.height = 18;
            resToggle.style.marginRight = 4;
            resToggle.OnValueChanged.Subscribe(v => nativeResolution.Value = v).AddTo(this);
            nativeResolution.Subscribe(v => resToggle.Value = v).AddTo(this);
            resRow.Add(resToggle);

            // If the UXML has no element named Root, the row is added to the instantiated tree's
            // content container.
            var nodeRoot = ui.Q<VisualElement>("Root") ?? ui.contentContainer;
            nodeRoot.Add(resRow);

            GeneratedNode.AddContent(ui);
        }

        /// <summary>
        /// Returns 1 when there is no player or its rate is zero, so the halve and double controls
        /// always have a nonzero base.
        /// </summary>
        private float CurrentRate()
        {
            var r = ContentPlayer != null ? ContentPlayer.GetRate() : 1f;
            return Mathf.Approximately(r, 0f) ? 1f : r;
        }

        /// <summary>
        /// Clamps to the range -5 to 5, so -8 becomes -5 and shows "x-5.00". The slider is updated
        /// without notifying, so it does not call SetRate again.
        /// </summary>
        private void SetRate(float rate)
        {
            rate = Mathf.Clamp(rate, -5f, 5f);
            ContentPlayer?.SetRate(rate);
            if (rateLabel != null) rateLabel.text = $"x{rate:F2}";
            speedSlider?.SetValueWithoutNotify(rate);
        }

        public override void RefreshFromData()
        {
            base.RefreshFromData();
            // Each assignment propagates through the subscriptions. When there is no data, every
            // mode falls back to off except native resolution, which falls back to on.
            loop.Value = contentPlayerModuleData?.loop ?? false;
            crossfadeLoop.Value = contentPlayerModuleData?.crossfadeLoop ?? false;
            bpmSync.Value = contentPlayerModuleData?.bpmSync ?? false;
            nativeResolution.Value = contentPlayerModuleData?.nativeResolution ?? true;
        }

        /// <summary>
        /// The copy into the global buffer runs first, so the preview and the resolution outputs
        /// below reflect this frame's content.
        /// </summary>
        private void Update()
        {
            // Global mode: copy the output buffer into the master-size buffer.
            if (!nativeResolution.Value && globalRT != null && outputBuffer != null)
                Graphics.Blit(outputBuffer, globalRT);

            var textureToDisplay = GetOutputTexture();

            if (aspectRatioRT != null && textureToDisplay != null)
            {
                // Rebinds only when the texture object or its size changes, not every frame.
                if (boundRT != textureToDisplay
                    || textureToDisplay.width != boundW
                    || textureToDisplay.height != boundH)
                {
                    aspectRatioRT.Texture = textureToDisplay;
                    // For example, 1920x1080 gives an aspect ratio of about 1.78.
                    aspectRatioRT.AspectRatio = (float)textureToDisplay.width / textureToDisplay.height;
                    boundRT = textureToDisplay;
                    boundW = textureToDisplay.width;
                    boundH = textureToDisplay.height;
                }
            }

            // In global mode the same checks report the master buffer size.
            if (textureToDisplay != null)
            {
                // Native mode: the texture size follows the media, so it changes between
                // media items (portrait vs landscape) — emit straight from the bound texture.
                if (textureToDisplay.width != lastEmittedResX)
                {
                    lastEmittedResX = textureToDisplay.width;
                    resolutionXOutput.OnNext(textureToDisplay.width);
                }
                if (textureToDisplay.height != lastEmittedResY)
                {
                    lastEmittedResY = textureToDisplay.height;
                    resolutionYOutput.OnNext(textureToDisplay.height);
                }
            }

            var cp = ContentPlayer;
            if (cp == null) return;

            // Corrects any drift between the player's loop flag and the module's loop value on
            // every frame.
            if (cp.GetLoop() != loop.Value) cp.SetLoop(loop.Value);

            // Set without notifying so following the playhead does not trigger a seek.
            seekSlider?.SetValueWithoutNotify(cp.GetPlaybackPosition());

            if (playToggleUI != null && playToggleUI.Value != cp.IsPlaying())
            {
                syncingPlayToggle = true;
                playToggleUI.Value = cp.IsPlaying();
                syncingPlayToggle = false;
            }

            var position = cp.GetPlaybackPosition();
            // Changes of 0.0005 or less are not emitted. For example, a move from 0.1000 to 0.1003
            // sends nothing.
            if (Mathf.Abs(position - lastEmittedPosition) > 0.0005f) { lastEmittedPosition = position; positionOutput.OnNext(position); }

            var rate = cp.GetRate();
            if (!Mathf.Approximately(rate, lastEmittedRate))
            {
                lastEmittedRate = rate;
                speedOutput.OnNext(rate);
                if (rateLabel != null) rateLabel.text = $"x{rate:F2}";
                // The slider is clamped to the same ±5 range as SetRate, but the label and the
                // Speed output show the unclamped rate.
                speedSlider?.SetValueWithoutNotify(Mathf.Clamp(rate, -5f, 5f));
            }

            var playing = cp.IsPlaying();
            if (playing != lastEmittedPlaying) { lastEmittedPlaying = playing; playingOutput.OnNext(playing); }

            var beat = CurrentBeat();
            // Beats of 0 or below are skipped, and the label is updated only when a new beat is
            // emitted.
            if (beat > 0 && beat != lastEmittedBeat)
            {
                lastEmittedBeat = beat;
                if (beatLabel != null) beatLabel.text = beat.ToString();
                beatOutput.OnNext(beat);
            }
        }

        /// <summary>
        /// Unregisters the module, detaches the end event and frees the global buffer before the
        /// base teardown runs.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            ContentTargetRegistry.Unregister(this);
            if (ContentPlayer != null)
                ContentPlayer.OnPlaybackReachedEnd -= OnPlaybackEnd;
            ReleaseGlobalRT();
            base.OnModuleDestroy();
        }
    }
}
