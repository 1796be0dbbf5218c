/*
 * Builds a live mosaic from up to twelve render-texture inputs, with up to 32 tiles, and draws it
 * with a shader into one render-texture output at the global resolution. Shuffle, next-focus, beat
 * pulses and the global tempo only raise a request flag. The next Update then generates a seeded
 * layout: a hero rectangle for the focus source, with the rest of the frame split into tiles that
 * each get a connected source. Each tile keeps a current and a target state, and the eased
 * transition blends between the two. Reactive properties hold the live settings shared by the node
 * UI, control UI, MIDI, input ports and saved data.
 */
using System;
using System.Collections.Generic;
using SymeVex.UIToolkit;
using SymeVex.Wrapper;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("ProFx", "Adaptive Mosaic",
        "Rearrange multiple inputs into a live mosaic and switch the featured one while performing",
        3, "AdaptiveMosaic")]
    public class AdaptiveMosaicModule : Module
    {
        /// <summary>
        /// Twelve sources fit exactly into the three Vector4 aspect uniforms of four lanes each,
        /// and into the shader textures _Tex0 to _Tex11.
        /// </summary>
        private const int MaxSources = 12;
        /// <summary>
        /// Sizes every per-tile array and the shader vector arrays, so the layout can never hold
        /// more than this many tiles.
        /// </summary>
        private const int MaxTiles = 32;
        private const int DefaultSourceCount = 6;

        /// <summary>
        /// Persisted settings for the module. TryLoadModuleData clamps the loaded values and
        /// GetDerivedModuleData writes the live values back before saving.
        /// </summary>
        [Serializable]
        public class AdaptiveMosaicModuleData : PolymorphicModuleData
        {
            public bool pauseMotion;
            public bool focusOutline;
            public int sourceCount = DefaultSourceCount;
            public int tileCount = 18;
            public int focusSource = 1;
            public int beatInterval = 4;
            public int seed = 1;
            public float focusAmount = 0.72f;
            public float transitionSeconds = 0.45f;
            public float randomness = 0.78f;
            public float gap = 0.006f;
            public float roundness = 0.09f;
            public float drift = 0.18f;
            public float accent = 0.75f;
            public bool autoBeat = true;
        }

        /// <summary>
        /// One tile's animation state. current* is where the tile starts the running transition and
        /// target* is where it ends; seed is a per-tile random value sent to the shader in the
        /// style vector.
        /// </summary>
        private struct TileState
        {
            public Rect currentRect;
            public Rect targetRect;
            public int currentSource;
            public int targetSource;
            public bool currentHero;
            public bool targetHero;
            public float seed;
        }

        [SerializeField] private AdaptiveMosaicModuleData mosaicData;

        [InputPort("Shuffle", "Shuffle", 0)]
        public TriggerInput shuffleInput = new TriggerInput(true);

        [InputPort("Next Focus", "NextFocus", 1)]
        public TriggerInput nextFocusInput = new TriggerInput(true);

        [InputPort("Beat", "Beat", 2)]
        public TriggerInput beatInput = new TriggerInput();

        [InputPort("Focus", "FocusSource", 3)]
        public IntInput focusSourceInput = new IntInput();

        [InputPort("Tiles", "TileCount", 4)]
        public IntInput tileCountInput = new IntInput();

        [InputPort("Focus Size", "FocusAmount", 5)]
        public FloatInput focusAmountInput = new FloatInput();

        [InputPort("Transition", "Transition", 6)]
        public FloatInput transitionInput = new FloatInput();

        [InputPort("Auto Beat", "AutoBeat", 7)]
        public BoolInput autoBeatInput = new BoolInput();

        [InputPort("Pause", "Pause", 8)]
        public BoolInput pauseInput = new BoolInput();

        [InputPort("Focus Outline", "FocusOutline", 9)]
        public BoolInput focusOutlineInput = new BoolInput();

        [OutputPort("Out", "Out", 0)]
        public RenderTextureOutput output = new RenderTextureOutput();

        /// <summary>
        /// Live settings that the UI, MIDI, ports and save data all read and write. Their initial
        /// values repeat the data class defaults so they agree before any data is applied.
        /// </summary>
        public readonly ReactiveProperty<int> currentTileCount = new ReactiveProperty<int>(18);
        public readonly ReactiveProperty<int> currentFocusSource = new ReactiveProperty<int>(1);
        public readonly ReactiveProperty<int> currentBeatInterval = new ReactiveProperty<int>(4);
        public readonly ReactiveProperty<float> currentFocusAmount = new ReactiveProperty<float>(0.72f);
        public readonly ReactiveProperty<float> currentTransitionSeconds = new ReactiveProperty<float>(0.45f);
        public readonly ReactiveProperty<float> currentRandomness = new ReactiveProperty<float>(0.78f);
        public readonly ReactiveProperty<float> currentGap = new ReactiveProperty<float>(0.006f);
        public readonly ReactiveProperty<float> currentRoundness = new ReactiveProperty<float>(0.09f);
        public readonly ReactiveProperty<float> currentDrift = new ReactiveProperty<float>(0.18f);
        public readonly ReactiveProperty<float> currentAccent = new ReactiveProperty<float>(0.75f);
        public readonly ReactiveProperty<bool> currentAutoBeat = new ReactiveProperty<bool>(true);
        public readonly ReactiveProperty<bool> currentPauseMotion = new ReactiveProperty<bool>(false);
        public readonly ReactiveProperty<bool> currentFocusOutline = new ReactiveProperty<bool>(false);

        /// <summary>
        /// Dynamic source inputs in slot order. Slot i feeds shader texture _Tex{i} and is source
        /// index i, shown to the user as focus number i + 1.
        /// </summary>
        private readonly List<DynamicPort<RenderTextureInput>> sourcePorts = new List<DynamicPort<RenderTextureInput>>();
        /// <summary>
        /// Preallocated and reused on every layout, so only the first activeTileCount entries are
        /// meaningful.
        /// </summary>
        private readonly TileState[] tiles = new TileState[MaxTiles];
        /// <summary>
        /// Per-frame shader uniforms. Entries past activeTileCount are zeroed in RenderMosaic so
        /// that stale tiles from a larger layout are not drawn.
        /// </summary>
        private readonly Vector4[] rectVectors = new Vector4[MaxTiles];
        private readonly Vector4[] tileDataVectors = new Vector4[MaxTiles];
        private readonly Vector4[] tileStyleVectors = new Vector4[MaxTiles];

        private RenderTexture outputTexture;
        private Material mosaicMaterial;

        private int activeTileCount;
        /// <summary>
        /// Bumped on every generated layout and mixed into the seed, so each shuffle differs while
        /// still being repeatable from the stored seed.
        /// </summary>
        private int layoutRevision;
        private int beatCounter;
        /// <summary>
        /// A value of 1 means settled, with current and target equal after UpdateTransition
        /// commits. It starts at 1 so nothing animates before the first layout.
        /// </summary>
        private float transitionProgress = 1f;
        private float transitionElapsed;
        private float motionTime;
        /// <summary>
        /// False until the first layout is generated. While false, RenderMosaic outputs black and
        /// the first layout appears without animation.
        /// </summary>
        private bool hasLayout;
        /// <summary>
        /// Starts true so the first Update with at least one source port builds a layout.
        /// </summary>
        private bool layoutRequested = true;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // New modules get a fresh seed so two instances shuffle differently; every other field
            // keeps its declared default.
            mosaicData = new AdaptiveMosaicModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                seed = NewSeed()
            };

            // Pushes the defaults into the reactive properties and input wrappers before the data
            // object is returned to the base class.
            ApplyDataToProperties(mosaicData);
            return mosaicData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // Rejects data of another module type, which leaves this module's state unchanged.
            if (!TryCast(baseData, rawJson, out AdaptiveMosaicModuleData loaded))
            {
                return false;
            }

            mosaicData = loaded;
            // Clamps the stored values to the ranges the rest of the code assumes, for example so
            // that sourceCount stays between 1 and 12 before ports are created from it.
            mosaicData.sourceCount = Mathf.Clamp(mosaicData.sourceCount, 1, MaxSources);
            mosaicData.tileCount = Mathf.Clamp(mosaicData.tileCount, 1, MaxTiles);
            mosaicData.focusSource = Mathf.Clamp(mosaicData.focusSource, 1, MaxSources);
            mosaicData.beatInterval = Mathf.Clamp(mosaicData.beatInterval, 1, 16);
            ApplyDataToProperties(mosaicData);
            moduleData = mosaicData;
            // Forces a fresh layout under the loaded settings on the next Update.
            layoutRequested = true;
            return true;
        }

        /// <summary>
        /// Copies data into the reactive properties with the same clamps used elsewhere, then
        /// mirrors those clamped values onto the input port wrappers so the ports show what the
        /// module actually uses.
        /// </summary>
        private void ApplyDataToProperties(AdaptiveMosaicModuleData data)
        {
            currentTileCount.Value = Mathf.Clamp(data.tileCount, 1, MaxTiles);
            currentFocusSource.Value = Mathf.Clamp(data.focusSource, 1, MaxSources);
            currentBeatInterval.Value = Mathf.Clamp(data.beatInterval, 1, 16);
            currentFocusAmount.Value = Mathf.Clamp01(data.focusAmount);
            currentTransitionSeconds.Value = Mathf.Clamp(data.transitionSeconds, 0f, 4f);
            currentRandomness.Value = Mathf.Clamp01(data.randomness);
            currentGap.Value = Mathf.Clamp(data.gap, 0f, 0.04f);
            currentRoundness.Value = Mathf.Clamp(data.roundness, 0f, 0.3f);
            currentDrift.Value = Mathf.Clamp01(data.drift);
            currentAccent.Value = Mathf.Clamp01(data.accent);
            currentAutoBeat.Value = data.autoBeat;
            currentPauseMotion.Value = data.pauseMotion;
            currentFocusOutline.Value = data.focusOutline;

            // Writes the clamped values, not the raw data, so a saved tileCount of 50 shows as 32
            // on the port.
            tileCountInput.Value = currentTileCount.Value;
            focusSourceInput.Value = currentFocusSource.Value;
            focusAmountInput.Value = currentFocusAmount.Value;
            transitionInput.Value = currentTransitionSeconds.Value;
            autoBeatInput.Value = currentAutoBeat.Value;
            pauseInput.Value = currentPauseMotion.Value;
            focusOutlineInput.Value = currentFocusOutline.Value;
        }

        /// <summary>
        /// The renderer is created first, so the material and output texture exist once the
        /// subscriptions below can fire.
        /// </summary>
        protected override void SetupEvent()
        {
            CreateRenderer();
            BindStateToInputWrappers();

            // Shuffle only re-rolls the layout, while next-focus first moves the focus to the next
            // connected source.
            shuffleInput.OnTriggerChanged.Subscribe(_ => RequestLayout(false)).AddTo(this);
            nextFocusInput.OnTriggerChanged.Subscribe(_ => AdvanceFocusAndRequestLayout()).AddTo(this);
            beatInput.OnTriggerChanged.Subscribe(_ => OnBeatPulse()).AddTo(this);

            focusSourceInput.OnIntChanged
                .Subscribe(SetFocusSourceAndRequestLayout)
                .AddTo(this);

            // A value that equals the current count after clamping, including one written back by
            // BindStateToInputWrappers if it arrives here, requests no new layout.
            tileCountInput.OnIntChanged
                .Subscribe(value =>
                {
                    int clamped = Mathf.Clamp(value, 1, MaxTiles);
                    if (currentTileCount.Value == clamped)
                    {
                        return;
                    }

                    currentTileCount.Value = clamped;
                    RequestLayout(false);
                }).AddTo(this);

            focusAmountInput.OnFloatChanged
                .Subscribe(value =>
                {
                    currentFocusAmount.Value = Mathf.Clamp01(value);
                    RequestLayout(false);
                }).AddTo(this);

            transitionInput.OnFloatChanged
                .Subscribe(value =>
                {
                    float clamped = Mathf.Clamp(value, 0f, 4f);
                    currentTransitionSeconds.Value = clamped;
                    // When the incoming value was out of range, the clamped value is written back
                    // so the port displays the value in use, for example 6 becomes 4.
                    if (!Mathf.Approximately(clamped, value))
                    {
                        transitionInput.Value = clamped;
                    }
                }).AddTo(this);

            autoBeatInput.OnBoolChanged
                .Subscribe(value => currentAutoBeat.Value = value).AddTo(this);
            pauseInput.OnBoolChanged
                .Subscribe(value => currentPauseMotion.Value = value).AddTo(this);
            focusOutlineInput.OnBoolChanged
                .Subscribe(value => currentFocusOutline.Value = value).AddTo(this);

            // The tempo feed is optional; without it, beats come only through the Beat port.
            var tempo = GlobalTempoWrapper.Instance.globalTempo;
            if (tempo != null)
            {
                // The first emission is skipped so it is not counted as a beat. Beats are filtered
                // by the auto-beat flag at the time each one arrives, so toggling auto beat takes
                // effect at once.
                tempo.OnBeatCountChanged
                    .Skip(1)
                    .Where(_ => currentAutoBeat.Value)
                    .Subscribe(_ => OnBeatPulse())
                    .AddTo(this);
            }
        }

        /// <summary>
        /// Keeps the input port wrappers in step with the live properties, so a change from UI or
        /// MIDI is reflected on the ports.
        /// </summary>
        private void BindStateToInputWrappers()
        {
            currentFocusSource.Subscribe(value => focusSourceInput.Value = value).AddTo(this);
            currentTileCount.Subscribe(value => tileCountInput.Value = value).AddTo(this);
            currentFocusAmount.Subscribe(value => focusAmountInput.Value = value).AddTo(this);
            currentTransitionSeconds.Subscribe(value => transitionInput.Value = value).AddTo(this);
            currentAutoBeat.Subscribe(value => autoBeatInput.Value = value).AddTo(this);
            currentPauseMotion.Subscribe(value => pauseInput.Value = value).AddTo(this);
            currentFocusOutline.Subscribe(value => focusOutlineInput.Value = value).AddTo(this);
        }

        /// <summary>
        /// The shader is loaded by resource name. If it is missing, the material stays null and
        /// RenderMosaic blits black; in that case the output texture is first created by Update.
        /// </summary>
        private void CreateRenderer()
        {
            Shader shader = Resources.Load<Shader>("AdaptiveMosaic");
            if (shader == null)
            {
                Debug.LogError("[AdaptiveMosaic] Resources/AdaptiveMosaic shader was not found.");
                return;
            }

            mosaicMaterial = new Material(shader)
            {
                name = "Adaptive Mosaic (Runtime)"
            };
            EnsureOutputTexture();
        }

        /// <summary>
        /// Called every frame from Update. It rebuilds the output texture only when the global
        /// resolution differs from the current size, and sends the new texture downstream.
        /// </summary>
        private void EnsureOutputTexture()
        {
            int width = Mathf.Max(1, GlobalSettings.Instance.Global_x_width);
            int height = Mathf.Max(1, GlobalSettings.Instance.Global_y_height);

            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height)
            {
                return;
            }

            // The old texture is released and destroyed before it is replaced, so a resolution
            // change does not leave GPU memory behind.
            if (outputTexture != null)
            {
                outputTexture.Release();
                Destroy(outputTexture);
            }

            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                name = "Adaptive Mosaic Output",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            outputTexture.Create();
            // Downstream modules receive the new texture only when it has been created or
            // recreated, not every frame.
            output.OnNext(outputTexture);
        }

        public override void InitCustomUI()
        {
            GeneratedNode.InitDynamicPortContainers();

            // Recreates the saved number of source ports, or the default six when no data has been
            // loaded yet.
            int requestedSources = mosaicData != null ? Mathf.Clamp(mosaicData.sourceCount, 1, MaxSources) : DefaultSourceCount;
            for (int i = 0; i < requestedSources; i++)
            {
                AddSourcePort();
            }

            BuildNodeUI();
            layoutRequested = true;
        }

        /// <summary>
        /// Brings the port count in line with the data by adding or removing ports at the end.
        /// AddSourcePort and RemoveSourcePort enforce the 12 and 1 limits themselves.
        /// </summary>
        public override void RefreshFromData()
        {
            if (mosaicData == null)
            {
                return;
            }

            int requestedSources = Mathf.Clamp(mosaicData.sourceCount, 1, MaxSources);
            while (sourcePorts.Count < requestedSources)
            {
                AddSourcePort();
            }
            while (sourcePorts.Count > requestedSources)
            {
                RemoveSourcePort();
            }
        }

        /// <summary>
        /// Adds one input slot at the end of the list, up to MaxSources, and reconnects edge
        /// subscriptions so the new port can take a connection.
        /// </summary>
        private void AddSourcePort()
        {
            if (sourcePorts.Count >= MaxSources)
            {
                return;
            }

            int slot = sourcePorts.Count;
            var port = new DynamicPort<RenderTextureInput>(
                $"Source {slot + 1}",
                $"source_{slot}",
                PortDirection.Input);

            // One connection per slot keeps the mapping of slot index to shader texture
            // one-to-one.
            port.Port.MaxConnections = 1;
            // Only a change between having a texture and having none triggers a layout. A new
            // texture on a port that is already connected, such as each frame of a video, does not
            // reshuffle the mosaic.
            port.Wrapper.OnRenderTextureChanged
                .Select(texture => texture != null)
                .DistinctUntilChanged()
                .Subscribe(_ => RequestLayout(false))
                .AddTo(this);
            // Clearing the value on disconnect is what makes GetActiveSources stop counting this
            // slot.
            port.Wrapper.OnDisconnect
                .Subscribe(_ => port.Wrapper.Value = null)
                .AddTo(this);

            sourcePorts.Add(port);
            GeneratedNode.AddDynamicPortRow(port.Row, isOutput: false);
            EdgeManager.instance?.RefreshPortSubscriptions();
            EdgeManager.instance?.connectionManager?.SubscribeToAllPorts(
                EdgeManager.instance.projectManager.ActiveProject.nodeContainer);

            layoutRequested = true;
        }

        /// <summary>
        /// Removes the last slot but always keeps at least one. This keeps sourcePorts.Count - 1 a
        /// valid index in GenerateTargetLayout's fallback.
        /// </summary>
        private void RemoveSourcePort()
        {
            if (sourcePorts.Count <= 1)
            {
                return;
            }

            int index = sourcePorts.Count - 1;
            var port = sourcePorts[index];
            GeneratedNode.RemoveDynamicPortRow(port.Row);
            sourcePorts.RemoveAt(index);
            port.Dispose();

            // Pulls the focus back inside the remaining slots, for example six ports with focus 6
            // become five ports with focus 5.
            currentFocusSource.Value = Mathf.Min(currentFocusSource.Value, sourcePorts.Count);
            layoutRequested = true;
        }

        private void BuildNodeUI()
        {
            var root = new VisualElement();
            root.style.flexDirection = FlexDirection.Column;
            root.style.minWidth = 230f;
            root.AddToClassList("non-draggable-node-ui");

            var actionRow = new VisualElement();
            actionRow.style.flexDirection = FlexDirection.Row;

            Button shuffleButton = ModuleUIHelper.CreateButton("Shuffle", () => RequestLayout(false));
            shuffleButton.style.flexGrow = 1;
            actionRow.Add(shuffleButton);

            Button nextButton = ModuleUIHelper.CreateButton("Next Focus", AdvanceFocusAndRequestLayout);
            nextButton.style.flexGrow = 1;
            actionRow.Add(nextButton);
            root.Add(actionRow);

            // MIDI values above 0.5 count as a press; lower values are ignored.
            RegisterMidiControl("shuffle", value =>
            {
                if (value > 0.5f)
                {
                    RequestLayout(false);
                }
            }, shuffleButton);
            RegisterMidiControl("nextFocus", value =>
            {
                if (value > 0.5f)
                {
                    AdvanceFocusAndRequestLayout();
                }
            }, nextButton);

            var sourceCountLabel = new Label();
            VisualElement sourceRow = CreateStepperRow("Sources", sourceCountLabel,
                RemoveSourcePort, AddSourcePort);
            root.Add(sourceRow);
            // Polls the port count every frame and updates the label only when the count changes,
            // since ports can change from data refresh as well as from the stepper.
            Observable.EveryUpdate()
                .Select(_ => sourcePorts.Count)
                .DistinctUntilChanged()
                .Subscribe(count => sourceCountLabel.text = count.ToString())
                .AddTo(this);

            var focusField = new IntegerField("Focus slot") { value = currentFocusSource.Value };
            // The typed value goes through SetFocusSourceAndRequestLayout, which clamps it to 1 to
            // 12 and ignores a value equal to the current focus.
            focusField.RegisterValueChangedCallback(evt => SetFocusSourceAndRequestLayout(evt.newValue));
            // Uses SetValueWithoutNotify so that property changes coming from elsewhere do not
            // loop back through the change callback.
            currentFocusSource.Subscribe(value => focusField.SetValueWithoutNotify(value)).AddTo(this);
            root.Add(focusField);

            var tileSlider = new SliderInt("Tiles", 1, MaxTiles) { value = currentTileCount.Value, showInputField = true };
            tileSlider.RegisterValueChangedCallback(evt =>
            {
                // A slider change is applied directly, without the equality check used by the
                // Tiles port, so each move requests a layout.
                currentTileCount.Value = evt.newValue;
                RequestLayout(false);
            });
            currentTileCount.Subscribe(value => tileSlider.SetValueWithoutNotify(value)).AddTo(this);
            root.Add(tileSlider);

            // Only focus size and randomness change the geometry, so only these two sliders
            // request a new layout. Gap and drift are read by RenderMosaic every frame.
            Slider focusSlider = CreateLabeledSlider("Focus size", currentFocusAmount, 0f, 1f,
                _ => RequestLayout(false));
            root.Add(focusSlider);

            Slider transitionSlider = CreateLabeledSlider("Morph sec", currentTransitionSeconds, 0f, 2f);
            root.Add(transitionSlider);

            Slider gapSlider = CreateLabeledSlider("Gap", currentGap, 0f, 0.025f);
            root.Add(gapSlider);

            Slider driftSlider = CreateLabeledSlider("Drift", currentDrift, 0f, 1f);
            root.Add(driftSlider);

            Slider randomSlider = CreateLabeledSlider("Random", currentRandomness, 0f, 1f,
                _ => RequestLayout(false));
            root.Add(randomSlider);

            var beatRow = new VisualElement();
            beatRow.style.flexDirection = FlexDirection.Row;
            beatRow.style.alignItems = Align.Center;
            Toggle autoBeatToggle = ModuleUIHelper.CreateToggle(currentAutoBeat, this, "Auto BPM");
            autoBeatToggle.style.flexGrow = 1;
            beatRow.Add(autoBeatToggle);

            var beatSlider = new SliderInt(1, 16) { value = currentBeatInterval.Value, showInputField = true };
            beatSlider.style.width = 105f;
            // Changes the interval used by OnBeatPulse without resetting beatCounter.
            beatSlider.RegisterValueChangedCallback(evt => currentBeatInterval.Value = evt.newValue);
            currentBeatInterval.Subscribe(value => beatSlider.SetValueWithoutNotify(value)).AddTo(this);
            beatRow.Add(beatSlider);
            root.Add(beatRow);

            Toggle pauseToggle = ModuleUIHelper.CreateToggle(currentPauseMotion, this, "Pause motion");
            root.Add(pauseToggle);

            Toggle outlineToggle = ModuleUIHelper.CreateToggle(currentFocusOutline, this, "Focus outline");
            root.Add(outlineToggle);

            // Maps the 0 to 1 MIDI range onto 1 to 32 tiles, for example 0.25 gives Lerp(1, 32,
            // 0.25) = 8.75, which rounds to 9.
            RegisterMidiControl("tileCount", value =>
            {
                currentTileCount.Value = Mathf.RoundToInt(Mathf.Lerp(1, MaxTiles, value));
                RequestLayout(false);
            }, tileSlider);
            RegisterMidiControl("focusAmount", value =>
            {
                currentFocusAmount.Value = Mathf.Clamp01(value);
                RequestLayout(false);
            }, focusSlider);
            RegisterMidiControl("transition", value =>
                currentTransitionSeconds.Value = Mathf.Lerp(0f, 2f, value), transitionSlider);
            // Scales MIDI 0 to 1 onto the same 0 to 0.025 range as the gap slider.
            RegisterMidiControl("gap", value =>
                currentGap.Value = value * 0.025f, gapSlider);
            RegisterMidiControl("drift", value =>
                currentDrift.Value = Mathf.Clamp01(value), driftSlider);
            RegisterMidiControl("autoBeat", value =>
                currentAutoBeat.Value = value > 0.5f, autoBeatToggle);
            RegisterMidiControl("pause", value =>
                currentPauseMotion.Value = value > 0.5f, pauseToggle);
            RegisterMidiControl("focusOutline", value =>
                currentFocusOutline.Value = value > 0.5f, outlineToggle);

            GeneratedNode.AddContent(root);
        }

        /// <summary>
        /// Builds a label, a minus button, a value label and a plus button in one row. The caller
        /// owns valueLabel so it can keep the text up to date.
        /// </summary>
        private static VisualElement CreateStepperRow(string labelText, Label valueLabel,
            Action onMinus, Action onPlus)
        {
            var row = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center } };
            var label = new Label(labelText);
            label.style.flexGrow = 1f;
            row.Add(label);
            row.Add(ModuleUIHelper.CreateInlineButton("-", onMinus, 26f));
            valueLabel.style.width = 28f;
            valueLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            row.Add(valueLabel);
            row.Add(ModuleUIHelper.CreateInlineButton("+", onPlus, 26f));
            return row;
        }

        /// <summary>
        /// Wraps ModuleUIHelper's slider bound to property and adds an optional extra callback for
        /// settings that need a new layout.
        /// </summary>
        private Slider CreateLabeledSlider(string label, ReactiveProperty<float> property,
            float min, float max, Action<float> onChanged = null)
        {
            Slider slider = ModuleUIHelper.CreateSlider(property, this, min, max);
            slider.label = label;
            slider.showInputField = true;
            if (onChanged != null)
            {
                slider.RegisterValueChangedCallback(evt => onChanged(evt.newValue));
            }
            return slider;
        }

        /// <summary>
        /// A smaller performance panel that shares the same reactive properties as the node UI, so
        /// both stay in sync.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var root = new VisualElement();
            root.Add(ModuleUIHelper.CreateButton("Shuffle Layout", () => RequestLayout(false)));
            root.Add(ModuleUIHelper.CreateButton("Next Focus", AdvanceFocusAndRequestLayout));
            root.Add(CreateLabeledSlider("Focus size", currentFocusAmount, 0f, 1f, _ => RequestLayout(false)));
            root.Add(CreateLabeledSlider("Morph sec", currentTransitionSeconds, 0f, 2f));
            root.Add(CreateLabeledSlider("Gap", currentGap, 0f, 0.025f));
            root.Add(CreateLabeledSlider("Drift", currentDrift, 0f, 1f));
            root.Add(ModuleUIHelper.CreateToggle(currentAutoBeat, this, "Auto BPM"));
            root.Add(ModuleUIHelper.CreateToggle(currentPauseMotion, this, "Pause motion"));
            root.Add(ModuleUIHelper.CreateToggle(currentFocusOutline, this, "Focus outline"));
            return root;
        }

        /// <summary>
        /// Runs once per frame in a fixed order: resize output, build any requested layout, advance
        /// motion time, advance the transition, render. Building before UpdateTransition means a
        /// new layout starts counting from zero in the same frame.
        /// </summary>
        private void Update()
        {
            EnsureOutputTexture();
            // Without any source port there is nothing to assign, so the request stays pending
            // until a port exists.
            if (layoutRequested && sourcePorts.Count > 0)
            {
                GenerateTargetLayout();
            }

            // Pause freezes the drift clock; layout transitions still finish.
            if (!currentPauseMotion.Value)
            {
                motionTime += Time.deltaTime;
            }
            UpdateTransition();
            RenderMosaic();
        }

        /// <summary>
        /// Advances transitionProgress from transitionElapsed / transitionSeconds. A duration of
        /// about zero or less snaps to 1 right away.
        /// </summary>
        private void UpdateTransition()
        {
            if (!hasLayout || transitionProgress >= 1f)
            {
                return;
            }

            float duration = currentTransitionSeconds.Value;
            if (duration <= 0.0001f)
            {
                transitionProgress = 1f;
            }
            else
            {
                transitionElapsed += Time.deltaTime;
                // The duration is read live, so changing Morph sec mid-transition rescales the
                // remaining progress, for example 0.3 s elapsed out of 0.45 s is about 0.67.
                transitionProgress = Mathf.Clamp01(transitionElapsed / duration);
            }

            if (transitionProgress < 1f)
            {
                return;
            }

            // On completion the targets become the current state, so the next layout starts from
            // where the tiles actually are.
            for (int i = 0; i < activeTileCount; i++)
            {
                TileState tile = tiles[i];
                tile.currentRect = tile.targetRect;
                tile.currentSource = tile.targetSource;
                tile.currentHero = tile.targetHero;
                tiles[i] = tile;
            }
        }

        /// <summary>
        /// Fills the uniform arrays from the tile states eased by smoothstep, binds up to twelve
        /// source textures with their aspect ratios, and draws the mosaic with one full-screen
        /// blit.
        /// </summary>
        private void RenderMosaic()
        {
            if (outputTexture == null)
            {
                return;
            }

            // Before the first layout or without a material, the output is cleared to black.
            if (mosaicMaterial == null || !hasLayout)
            {
                Graphics.Blit(Texture2D.blackTexture, outputTexture);
                return;
            }

            float eased = SmoothTransition(transitionProgress);
            for (int i = 0; i < MaxTiles; i++)
            {
                if (i >= activeTileCount)
                {
                    rectVectors[i] = Vector4.zero;
                    tileDataVectors[i] = Vector4.zero;
                    tileStyleVectors[i] = Vector4.zero;
                    continue;
                }

                TileState tile = tiles[i];
                // The gap is applied after blending so tile spacing stays constant while tiles
                // move.
                Rect rect = LerpRect(tile.currentRect, tile.targetRect, eased);
                rect = ApplyGap(rect, currentGap.Value);
                rectVectors[i] = new Vector4(rect.x, rect.y, rect.width, rect.height);
                // x and y are the outgoing and incoming source indices and z is the blend factor.
                // w fades the hero flag, so a tile that stops being the hero fades its hero
                // styling out.
                tileDataVectors[i] = new Vector4(
                    tile.currentSource,
                    tile.targetSource,
                    eased,
                    Mathf.Lerp(tile.currentHero ? 1f : 0f, tile.targetHero ? 1f : 0f, eased));
                tileStyleVectors[i] = new Vector4(tile.seed, 0f, 0f, 0f);
            }

            Vector4 aspectA = Vector4.one;
            Vector4 aspectB = Vector4.one;
            Vector4 aspectC = Vector4.one;
            for (int source = 0; source < MaxSources; source++)
            {
                // Missing or empty slots bind the built-in black texture and use a 16:9 aspect, so
                // the shader always gets a value for all twelve slots.
                RenderTexture texture = source < sourcePorts.Count ? sourcePorts[source].Wrapper.Value : null;
                mosaicMaterial.SetTexture($"_Tex{source}", texture != null ? texture : Texture2D.blackTexture);
                float aspect = texture != null && texture.height > 0
                    ? (float)texture.width / texture.height
                    : 16f / 9f;

                // Packs aspect ratios four per vector: sources 0 to 3 go into A, 4 to 7 into B and
                // 8 to 11 into C, for example source 9 lands in C's lane 1.
                if (source < 4)
                {
                    aspectA[source] = aspect;
                }
                else if (source < 8)
                {
                    aspectB[source - 4] = aspect;
                }
                else
                {
                    aspectC[source - 8] = aspect;
                }
            }

            mosaicMaterial.SetInt("_TileCount", activeTileCount);
            mosaicMaterial.SetVectorArray("_Rects", rectVectors);
            mosaicMaterial.SetVectorArray("_TileData", tileDataVectors);
            mosaicMaterial.SetVectorArray("_TileStyle", tileStyleVectors);
            mosaicMaterial.SetVector("_SourceAspectA", aspectA);
            mosaicMaterial.SetVector("_SourceAspectB", aspectB);
            mosaicMaterial.SetVector("_SourceAspectC", aspectC);
            mosaicMaterial.SetFloat("_OutputAspect", (float)outputTexture.width / outputTexture.height);
            mosaicMaterial.SetFloat("_Roundness", currentRoundness.Value);
            mosaicMaterial.SetFloat("_Drift", currentDrift.Value);
            mosaicMaterial.SetFloat("_MotionTime", motionTime);
            // Sending 0 turns the outline off without a separate shader switch.
            mosaicMaterial.SetFloat("_Accent", currentFocusOutline.Value ? currentAccent.Value : 0f);
            mosaicMaterial.SetColor("_AccentColor", new Color(0.2f, 0.85f, 1f, 1f));

            Graphics.Blit(Texture2D.blackTexture, outputTexture, mosaicMaterial);
        }

        /// <summary>
        /// Only sets a flag, so many triggers in one frame produce a single layout in the next
        /// Update. Focus advances at once so the focus field shows it right away.
        /// </summary>
        private void RequestLayout(bool advanceFocus)
        {
            if (advanceFocus)
            {
                AdvanceFocus();
            }
            layoutRequested = true;
        }

        private void SetFocusSourceAndRequestLayout(int value)
        {
            int clamped = Mathf.Clamp(value, 1, MaxSources);
            if (currentFocusSource.Value == clamped)
            {
                return;
            }

            currentFocusSource.Value = clamped;
            RequestLayout(false);
        }

        private void AdvanceFocusAndRequestLayout()
        {
            RequestLayout(true);
        }

        /// <summary>
        /// Moves the focus to the next connected source and wraps around. For example, with sources
        /// 0, 2 and 5 connected and focus 3 (index 2), the next focus is 6; focus 6 wraps to 1.
        /// When the current focus is not connected, it jumps to the first connected source.
        /// </summary>
        private void AdvanceFocus()
        {
            List<int> activeSources = GetActiveSources();
            if (activeSources.Count == 0)
            {
                // With nothing connected it just cycles through the slots, for example focus 4 of
                // 4 ports becomes 4 % 4 + 1 = 1.
                currentFocusSource.Value = currentFocusSource.Value % Mathf.Max(1, sourcePorts.Count) + 1;
                return;
            }

            int currentIndex = activeSources.IndexOf(currentFocusSource.Value - 1);
            int nextIndex = currentIndex < 0 ? 0 : (currentIndex + 1) % activeSources.Count;
            currentFocusSource.Value = activeSources[nextIndex] + 1;
        }

        /// <summary>
        /// Counts beats and re-lays out with the next focus on every Nth beat, where N is the beat
        /// interval. With an interval of 4, beats 1 to 3 return early and beat 4 resets the counter
        /// and fires. While paused, beats are not counted at all.
        /// </summary>
        private void OnBeatPulse()
        {
            if (currentPauseMotion.Value)
            {
                return;
            }

            beatCounter++;
            if (beatCounter < currentBeatInterval.Value)
            {
                return;
            }

            beatCounter = 0;
            RequestLayout(true);
        }

        /// <summary>
        /// Builds a new target layout and starts the transition toward it. The flag is cleared
        /// first, so a request raised while this runs is kept for the next frame.
        /// </summary>
        private void GenerateTargetLayout()
        {
            layoutRequested = false;
            int count = Mathf.Clamp(currentTileCount.Value, 1, MaxTiles);
            List<int> activeSources = GetActiveSources();
            // With nothing connected, the focus slot is used anyway, clamped into the existing
            // ports, so every tile shows that slot and the lists below are never empty.
            if (activeSources.Count == 0)
            {
                int fallback = Mathf.Clamp(currentFocusSource.Value - 1, 0, sourcePorts.Count - 1);
                activeSources.Add(fallback);
            }

            // Freezes the position currently on screen as the starting point, so a request during
            // a transition does not make tiles jump.
            BakeCurrentLayout();

            // The random generator is seeded from the stored seed and the revision, for example
            // seed 1 at revision 2 gives 1 + 2 * 7919 = 15839. One generator drives both the
            // geometry and the source choices.
            int seed = mosaicData.seed + layoutRevision * 7919;
            layoutRevision++;
            var random = new System.Random(seed);
            List<Rect> rects = GenerateLayoutRects(count, currentFocusAmount.Value, currentRandomness.Value, random);

            int focusSource = ResolveFocusSource(activeSources);
            int previousTileCount = activeTileCount;
            activeTileCount = count;

            for (int i = 0; i < activeTileCount; i++)
            {
                TileState tile = tiles[i];
                // Tile 0 is always the first rectangle from GenerateLayoutRects, which is the hero
                // when focus size is above 0.05, and it always gets the focus source. Other tiles
                // pick connected sources at random, so duplicates are allowed.
                int nextSource = i == 0
                    ? focusSource
                    : activeSources[random.Next(activeSources.Count)];

                // On the first layout, and for tiles that did not exist before, the start is set
                // equal to the target so new tiles appear in place rather than growing from an
                // empty rect. Only these tiles get a new style seed; existing tiles keep theirs.
                if (!hasLayout || i >= previousTileCount)
                {
                    tile.currentRect = rects[i];
                    tile.currentSource = nextSource;
                    tile.currentHero = i == 0 && currentFocusAmount.Value > 0.05f;
                    tile.seed = (float)random.NextDouble();
                }

                tile.targetRect = rects[i];
                tile.targetSource = nextSource;
                tile.targetHero = i == 0 && currentFocusAmount.Value > 0.05f;
                tiles[i] = tile;
            }

            transitionElapsed = 0f;
            // The first layout appears at once; later layouts animate from progress 0.
            transitionProgress = hasLayout ? 0f : 1f;
            hasLayout = true;
        }

        /// <summary>
        /// Sets the current state to the blended state at the present progress. Source and hero
        /// switch over once the blend passes the halfway point, so a switch reached on screen is
        /// not undone.
        /// </summary>
        private void BakeCurrentLayout()
        {
            if (!hasLayout)
            {
                return;
            }

            float eased = SmoothTransition(transitionProgress);
            for (int i = 0; i < activeTileCount; i++)
            {
                TileState tile = tiles[i];
                tile.currentRect = LerpRect(tile.currentRect, tile.targetRect, eased);
                if (eased >= 0.5f)
                {
                    tile.currentSource = tile.targetSource;
                    tile.currentHero = tile.targetHero;
                }
                tiles[i] = tile;
            }
        }

        /// <summary>
        /// Returns the indices of slots that have a texture, in slot order. Focus and tile
        /// assignment use only these slots.
        /// </summary>
        private List<int> GetActiveSources()
        {
            var sources = new List<int>();
            for (int i = 0; i < sourcePorts.Count; i++)
            {
                if (sourcePorts[i].Wrapper.Value != null)
                {
                    sources.Add(i);
                }
            }
            return sources;
        }

        /// <summary>
        /// Converts the 1-based focus to a slot index. If that slot is not connected, it falls back
        /// to the first connected slot and writes it back, so the UI shows the focus actually used.
        /// The caller must pass a non-empty list.
        /// </summary>
        private int ResolveFocusSource(List<int> activeSources)
        {
            int requested = Mathf.Clamp(currentFocusSource.Value - 1, 0, MaxSources - 1);
            if (activeSources.Contains(requested))
            {
                return requested;
            }

            int fallback = activeSources[0];
            currentFocusSource.Value = fallback + 1;
            return fallback;
        }

        /// <summary>
        /// Returns exactly count normalized rectangles in the 0 to 1 frame, with the hero first
        /// when focus size is above 0.05. The hero is cut out, and the strips around it are split
        /// in proportion to their area.
        /// </summary>
        private static List<Rect> GenerateLayoutRects(int count, float focusAmount, float randomness, System.Random random)
        {
            if (count <= 1)
            {
                return new List<Rect> { new Rect(0f, 0f, 1f, 1f) };
            }

            // When focus size is 0.05 or less there is no hero, and the whole frame is split
            // evenly by the same splitting rule.
            if (focusAmount <= 0.05f)
            {
                return SplitZone(new Rect(0f, 0f, 1f, 1f), count, randomness, random);
            }

            Rect hero = CreateHeroRect(focusAmount, random);
            var rects = new List<Rect> { hero };
            var surrounding = new List<Rect>();
            // Left and right strips cover the full height, while top and bottom strips cover only
            // the hero's width, so the four zones tile the frame without overlap.
            AddZoneIfVisible(surrounding, new Rect(0f, 0f, hero.xMin, 1f));
            AddZoneIfVisible(surrounding, new Rect(hero.xMax, 0f, 1f - hero.xMax, 1f));
            AddZoneIfVisible(surrounding, new Rect(hero.xMin, 0f, hero.width, hero.yMin));
            AddZoneIfVisible(surrounding, new Rect(hero.xMin, hero.yMax, hero.width, 1f - hero.yMax));

            // The count of count - 1 leaves one slot for the hero. The adjustment loops below keep
            // the list at exactly count entries whatever the zones yield.
            int[] counts = AllocateZoneCounts(surrounding, count - 1);
            for (int i = 0; i < surrounding.Count; i++)
            {
                rects.AddRange(SplitZone(surrounding[i], counts[i], randomness, random));
            }

            while (rects.Count < count)
            {
                // A protected prefix of 1 keeps the hero rectangle at index 0 from being split.
                SplitLargestRect(rects, 1, randomness, random);
            }
            if (rects.Count > count)
            {
                rects.RemoveRange(count, rects.Count - count);
            }
            return rects;
        }

        /// <summary>
        /// Picks one of five hero shapes at random: centered, wide band, tall on the left, tall on
        /// the right, or wide at the top or bottom. focusAmount blends each shape from its smallest
        /// size to its largest.
        /// </summary>
        private static Rect CreateHeroRect(float focusAmount, System.Random random)
        {
            float focus = Mathf.Clamp01(focusAmount);
            int variation = random.Next(5);
            switch (variation)
            {
                case 1:
                    {
                        float width = Mathf.Lerp(0.62f, 0.9f, focus);
                        float height = Mathf.Lerp(0.28f, 0.52f, focus);
                        return CenteredRect(width, height, 0.5f, 0.5f);
                    }
                case 2:
                    {
                        float width = Mathf.Lerp(0.3f, 0.56f, focus);
                        float height = Mathf.Lerp(0.6f, 0.9f, focus);
                        // Places the hero's left edge at 0.04, for example at focus 1 the width is
                        // 0.56, so the center is 0.32 and x is 0.04.
                        return CenteredRect(width, height, 0.04f + width * 0.5f, 0.5f);
                    }
                case 3:
                    {
                        float width = Mathf.Lerp(0.3f, 0.56f, focus);
                        float height = Mathf.Lerp(0.6f, 0.9f, focus);
                        return CenteredRect(width, height, 0.96f - width * 0.5f, 0.5f);
                    }
                case 4:
                    {
                        float width = Mathf.Lerp(0.58f, 0.88f, focus);
                        float height = Mathf.Lerp(0.3f, 0.56f, focus);
                        float centerY = random.NextDouble() > 0.5
                            ? 0.04f + height * 0.5f
                            : 0.96f - height * 0.5f;
                        return CenteredRect(width, height, 0.5f, centerY);
                    }
                default:
                    {
                        float width = Mathf.Lerp(0.46f, 0.76f, focus);
                        float height = Mathf.Lerp(0.38f, 0.72f, focus);
                        return CenteredRect(width, height, 0.5f, 0.5f);
                    }
            }
        }

        /// <summary>
        /// Clamps the size to between 0.05 and 0.94 and keeps the rectangle within a 0.02 margin.
        /// For example, a width of 0.9 centered at 0.5 gives x = 0.05, inside the allowed 0.02 to
        /// 0.08.
        /// </summary>
        private static Rect CenteredRect(float width, float height, float centerX, float centerY)
        {
            width = Mathf.Clamp(width, 0.05f, 0.94f);
            height = Mathf.Clamp(height, 0.05f, 0.94f);
            float x = Mathf.Clamp(centerX - width * 0.5f, 0.02f, 0.98f - width);
            float y = Mathf.Clamp(centerY - height * 0.5f, 0.02f, 0.98f - height);
            return new Rect(x, y, width, height);
        }

        /// <summary>
        /// Drops slivers with an area of 0.001 or less, so none of the tiles end up invisibly thin.
        /// </summary>
        private static void AddZoneIfVisible(List<Rect> zones, Rect rect)
        {
            if (rect.width * rect.height > 0.001f)
            {
                zones.Add(rect);
            }
        }

        /// <summary>
        /// Shares total tiles among the zones by area using the largest remainder. For example, 5
        /// tiles over areas 0.3, 0.2 and 0.1 give raw shares of 2.5, 1.67 and 0.83. These floor to
        /// 2, 1 and 0, and the two leftover tiles go to the largest remainders, giving 2, 2 and 1.
        /// </summary>
        private static int[] AllocateZoneCounts(List<Rect> zones, int total)
        {
            var result = new int[zones.Count];
            if (total <= 0 || zones.Count == 0)
            {
                return result;
            }

            float area = 0f;
            for (int i = 0; i < zones.Count; i++)
            {
                area += zones[i].width * zones[i].height;
            }

            var remainders = new float[zones.Count];
            int assigned = 0;
            for (int i = 0; i < zones.Count; i++)
            {
                float raw = total * (zones[i].width * zones[i].height) / area;
                result[i] = Mathf.FloorToInt(raw);
                remainders[i] = raw - result[i];
                assigned += result[i];
            }

            for (; assigned < total; assigned++)
            {
                int best = 0;
                for (int i = 1; i < remainders.Length; i++)
                {
                    if (remainders[i] > remainders[best])
                    {
                        best = i;
                    }
                }
                result[best]++;
                // Marking a zone as -1 makes sure no zone gets more than one extra tile.
                remainders[best] = -1f;
            }
            return result;
        }

        /// <summary>
        /// Splits the zone into count pieces by repeatedly halving the largest piece. A count of
        /// zero or less returns an empty list.
        /// </summary>
        private static List<Rect> SplitZone(Rect zone, int count, float randomness, System.Random random)
        {
            var rects = new List<Rect>();
            if (count <= 0)
            {
                return rects;
            }

            rects.Add(zone);
            while (rects.Count < count)
            {
                SplitLargestRect(rects, 0, randomness, random);
            }

            return rects;
        }

        /// <summary>
        /// Picks the largest rect at or after protectedPrefix and splits it in two: the first half
        /// replaces it and the second is appended. At randomness 1 each area is weighted by 0.65 to
        /// 1.35, so the largest rect is not always the one chosen.
        /// </summary>
        private static void SplitLargestRect(List<Rect> rects, int protectedPrefix, float randomness, System.Random random)
        {
            int target = Mathf.Clamp(protectedPrefix, 0, rects.Count - 1);
            float targetScore = -1f;
            for (int i = protectedPrefix; i < rects.Count; i++)
            {
                Rect rect = rects[i];
                float area = rect.width * rect.height;
                float jitter = Mathf.Lerp(1f, 0.65f + (float)random.NextDouble() * 0.7f, randomness);
                float score = area * jitter;
                if (score > targetScore)
                {
                    targetScore = score;
                    target = i;
                }
            }

            Rect source = rects[target];
            bool horizontal;
            float aspect = source.width / Mathf.Max(0.0001f, source.height);
            // Wide rects with an aspect above 1.35 are cut into left and right parts, and tall
            // rects below 0.74 into top and bottom parts. Shapes in between pick at random, which
            // keeps tiles from getting thin.
            if (aspect > 1.35f)
            {
                horizontal = true;
            }
            else if (aspect < 0.74f)
            {
                horizontal = false;
            }
            else
            {
                horizontal = random.NextDouble() > 0.5;
            }

            // At randomness 0 every split is 50/50; at 1 the first part takes 28% to 72%.
            float ratio = Mathf.Lerp(0.5f, 0.28f + (float)random.NextDouble() * 0.44f, randomness);
            Rect first;
            Rect second;
            if (horizontal)
            {
                float firstWidth = source.width * ratio;
                first = new Rect(source.x, source.y, firstWidth, source.height);
                second = new Rect(source.x + firstWidth, source.y, source.width - firstWidth, source.height);
            }
            else
            {
                float firstHeight = source.height * ratio;
                first = new Rect(source.x, source.y, source.width, firstHeight);
                second = new Rect(source.x, source.y + firstHeight, source.width, source.height - firstHeight);
            }

            rects[target] = first;
            rects.Add(second);
        }

        /// <summary>
        /// Shrinks the rect by the gap around its center, using at most 45% of each side. For
        /// example, a width of 0.01 with a gap of 0.006 loses 0.0045 and moves right by 0.00225.
        /// Sizes never drop below 0.0001.
        /// </summary>
        private static Rect ApplyGap(Rect rect, float gap)
        {
            float x = Mathf.Min(gap, rect.width * 0.45f);
            float y = Mathf.Min(gap, rect.height * 0.45f);
            return new Rect(
                rect.x + x * 0.5f,
                rect.y + y * 0.5f,
                Mathf.Max(0.0001f, rect.width - x),
                Mathf.Max(0.0001f, rect.height - y));
        }

        private static Rect LerpRect(Rect a, Rect b, float t)
        {
            return new Rect(
                Mathf.Lerp(a.x, b.x, t),
                Mathf.Lerp(a.y, b.y, t),
                Mathf.Lerp(a.width, b.width, t),
                Mathf.Lerp(a.height, b.height, t));
        }

        /// <summary>
        /// Smoothstep easing, for example 0.25 gives 0.0625 * 2.5 = 0.15625, so tiles speed up and
        /// slow down gently at the ends.
        /// </summary>
        private static float SmoothTransition(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3f - 2f * value);
        }

        /// <summary>
        /// Writes the live state back into the data object before saving. sourceCount comes from
        /// the actual number of ports.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            mosaicData = (AdaptiveMosaicModuleData)md;
            mosaicData.sourceCount = sourcePorts.Count;
            mosaicData.tileCount = currentTileCount.Value;
            mosaicData.focusSource = currentFocusSource.Value;
            mosaicData.beatInterval = currentBeatInterval.Value;
            mosaicData.focusAmount = currentFocusAmount.Value;
            mosaicData.transitionSeconds = currentTransitionSeconds.Value;
            mosaicData.randomness = currentRandomness.Value;
            mosaicData.gap = currentGap.Value;
            mosaicData.roundness = currentRoundness.Value;
            mosaicData.drift = currentDrift.Value;
            mosaicData.accent = currentAccent.Value;
            mosaicData.autoBeat = currentAutoBeat.Value;
            mosaicData.pauseMotion = currentPauseMotion.Value;
            mosaicData.focusOutline = currentFocusOutline.Value;
            return mosaicData;
        }

        /// <summary>
        /// Disposes the dynamic ports and frees the runtime texture and material this module
        /// created, then runs the base cleanup.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var port in sourcePorts)
            {
                port.Dispose();
            }
            sourcePorts.Clear();

            if (outputTexture != null)
            {
                outputTexture.Release();
                Destroy(outputTexture);
            }
            if (mosaicMaterial != null)
            {
                Destroy(mosaicMaterial);
            }

            base.OnDestroy();
        }
    }
}
