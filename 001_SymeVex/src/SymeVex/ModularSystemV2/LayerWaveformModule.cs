/*
 * Watches one Layer, chosen through the Layer input, the node panel's dropdown or the "layer"
 * control endpoint, and shows its current content file as a three-band waveform with hot cue
 * markers, a playback line and time labels. A selection resolves to a Layer and its ContentPlayer,
 * the file path is sent to FFmpegHelper for band data, and the cached bands become a texture that
 * every attached WaveformView displays. A 50 ms poll reads position and duration, retries a lookup
 * that failed and restarts generation when the player's file changes. The cancellation source and
 * the waveformGeneration counter are shared by selection, clearing and destruction, so a run that
 * is overtaken never publishes its result. Selection and band toggles are mirrored into
 * LayerWaveformModuleData for saving and loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Cysharp.Threading.Tasks;
using SymeVex.Content;
using SymeVex.Content.FFmpeg;
using SymeVex.Layer;
using SymeVex.SynapseApps;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Preview module for a Layer's content: a 3-band waveform of the content's
    /// audio with every Hot Cue annotated over it, plus playback position
    /// tracking.
    /// </summary>
    [NodeCategory(
        "Layer",
        "LayerWaveform",
        "Layer waveform / hot cues",
        0,
        "LayerWaveform",
        false,
        null
    )]
    public class LayerWaveformModule : Module
    {
        /// <summary>
        /// Read-only views of the polled values; the view treats the position as a fraction,
        /// clamping it to 0..1 and multiplying it by Duration for the time label, and treats
        /// Duration as seconds.
        /// </summary>
        public UniRx.IReadOnlyReactiveProperty<float> PlaybackPosition => playbackPosition;
        public UniRx.IReadOnlyReactiveProperty<float> Duration => duration;

        /// <summary>
        /// Player of the watched Layer, or null while no Layer is watched.
        /// </summary>
        private SymeVex.Content.ContentPlayer TargetContentPlayer => targetContentPlayer.Value;

        [InputPort("Layer", "Layer", -1)]
        public LayerInput layerInput = new LayerInput();

        /// <summary>The Layer this node is watching, chosen from this node's own
        /// panel or through the Layer input.</summary>
        [NotAppSettable]
        public ReactiveProperty<string> selectedLayerId = new ReactiveProperty<string>("");

        // NotAppSettable: source-derived layer state is untargetable — see LayerModule on this grouping.

        [NotAppSettable]
        readonly ReactiveProperty<float> playbackPosition = new ReactiveProperty<float>(0f);
        /// <summary>
        /// Starts at 1 until the first poll; ClearSelectedLayer sets it to 0, so the time labels
        /// read 0:00 while nothing is watched.
        /// </summary>
        [NotAppSettable]
        readonly ReactiveProperty<float> duration = new ReactiveProperty<float>(1f);

        /// <summary>3-band waveform overlay controls — per-band on/off.</summary>
        public ReactiveProperty<bool> showLow = new ReactiveProperty<bool>(true);
        public ReactiveProperty<bool> showMid = new ReactiveProperty<bool>(true);
        public ReactiveProperty<bool> showHigh = new ReactiveProperty<bool>(true);

        /// <summary>
        /// Owned by the module: each replacement destroys the previous texture after the new one is
        /// published, and views only read it.
        /// </summary>
        private readonly ReactiveProperty<Texture2D> waveformTexture = new ReactiveProperty<Texture2D>();

        /// <summary>
        /// Drives the hot cue markers in every view; set by OnLayerSelected and reset to null by
        /// ClearSelectedLayer.
        /// </summary>
        private readonly ReactiveProperty<ContentPlayer> targetContentPlayer = new ReactiveProperty<ContentPlayer>();

        /// <summary>
        /// Persisted copy of the selection and band toggles; the reactive subscriptions write into
        /// whichever instance this field holds at that moment.
        /// </summary>
        [SerializeField] private LayerWaveformModuleData moduleDataInstance;

        /// <summary>
        /// Resolves ids and names to layers; every lookup in this class returns early or finds
        /// nothing while it is null.
        /// </summary>
        [SerializeField] private LayerStructureManager layerStructureManager;

        private SymeVex.Layer.Layer currentLayer;
        /// <summary>
        /// Path of the file whose waveform was last requested; a matching path suppresses
        /// regeneration, and clearing it to null lets the same file be regenerated after a Layer
        /// switch.
        /// </summary>
        private string currentContentPath;
        /// <summary>
        /// One source per generation run; starting a run cancels the previous one.
        /// </summary>
        private CancellationTokenSource waveformCts;
        /// <summary>
        /// The three bands are replaced together, and only by a run whose generation is still
        /// current; a texture is built only when all three are non-null.
        /// </summary>
        private float[] lowWaveformData;
        private float[] midWaveformData;
        private float[] highWaveformData;
        /// <summary>Shared all-zero band for toggled-off bands — avoids
        /// reallocating a silent waveform on every texture rebuild.</summary>
        private float[] silentBandData;

        /// <summary>
        /// Bumped when a run starts, on clear and on destroy. A run keeps the number it took and
        /// publishes only if it still matches: run A takes 3, run B takes 4, so A finishing later
        /// sees 4 and drops its data.
        /// </summary>
        private int waveformGeneration;

        /// <summary>
        /// Marker indexes 0..7 are looked up in HotCueLabels and HotCueColors, so both arrays need
        /// at least eight entries.
        /// </summary>
        private const int HotCueCount = 8;
        private static string[] HotCueLabels => CuePointOverlay.HotCueLabels;
        private static Color[] HotCueColors => CuePointOverlay.HotCueColors;

        /// <summary>
        /// Fresh data starts with no Layer selected, a 512 by 64 waveform and all bands on.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            moduleDataInstance = new LayerWaveformModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };
            return moduleDataInstance;
        }

        /// <summary>
        /// Returns false and changes nothing when the saved data is not this module's type.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out LayerWaveformModuleData data))
            {
                moduleDataInstance = data;
                // The loaded object is adopted before the properties are set, so subscribers that
                // write back into moduleDataInstance write into this loaded instance.
                selectedLayerId.Value = moduleDataInstance.selectedLayerId;
                showLow.Value = moduleDataInstance.showLow;
                showMid.Value = moduleDataInstance.showMid;
                showHigh.Value = moduleDataInstance.showHigh;
                this.moduleData = moduleDataInstance;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // Layer input connection — resolves the linked layer into the selection.
            layerInput.Bind(
                () => LayerAPIProvider.Instance.LayerAPIList,
                guid => selectedLayerId.SetValueAndForceNotify(ResolveWaveformTargetGuid(guid))
            ).AddTo(this);

            // Falls back to a scene search when no manager was assigned through serialization.
            if (layerStructureManager == null)
            {
                layerStructureManager = UnityEngine.Object.FindObjectOfType<LayerStructureManager>();
            }

            // Layer watching — attach a node to a Layer, then select that
            // Layer from this node's own panel to preview its content.
            selectedLayerId
                .Subscribe(id =>
                {
                    // Written before the branch so an empty selection is persisted too.
                    moduleDataInstance.selectedLayerId = id;
                    if (string.IsNullOrEmpty(id))
                    {
                        ClearSelectedLayer();
                        return;
                    }
                    OnLayerSelected(id);
                })
                .AddTo(this);

            // Periodic update — playback position plus a retry of the
            // watched-layer lookup, so waveform generation starts even when
            // the layer selection preceded layer registration.
            Observable.Interval(TimeSpan.FromMilliseconds(50))
                .Subscribe(_ =>
                {
                    // OnLayerSelected leaves currentLayer null when the id is not found, so each
                    // tick retries; a selection restored before its Layer exists binds on the
                    // first tick after the Layer appears.
                    if (currentLayer == null && !string.IsNullOrEmpty(selectedLayerId.Value))
                    {
                        OnLayerSelected(selectedLayerId.Value);
                    }
                    UpdatePlaybackPosition();
                })
                .AddTo(this);

            // Toggles only persist and rebuild the texture from cached bands, with no new FFmpeg
            // run; the immediate first notification hits RegenerateWaveformTexture's early return
            // while no data exists.
            showLow.Subscribe(v => { moduleDataInstance.showLow = v; RegenerateWaveformTexture(); }).AddTo(this);
            showMid.Subscribe(v => { moduleDataInstance.showMid = v; RegenerateWaveformTexture(); }).AddTo(this);
            showHigh.Subscribe(v => { moduleDataInstance.showHigh = v; RegenerateWaveformTexture(); }).AddTo(this);
        }

        /// <summary>Drops every reference derived from the watched Layer. Cue
        /// markers auto-clear: the view watches the ContentPlayer, which is
        /// gone.</summary>
        private void ClearSelectedLayer()
        {
            currentLayer = null;
            targetContentPlayer.Value = null;
            currentContentPath = null;
            playbackPosition.Value = 0f;
            duration.Value = 0f;
            waveformCts?.Cancel();
            // Makes any in-flight run discard its result, since the generation it captured no
            // longer matches.
            waveformGeneration++;
            lowWaveformData = null;
            midWaveformData = null;
            highWaveformData = null;
            // The texture is unpublished before it is destroyed, so views drop their reference
            // first.
            Texture2D oldTexture = waveformTexture.Value;
            waveformTexture.Value = null;
            if (oldTexture != null) Destroy(oldTexture);
        }

        /// <summary>
        /// An id that is missing or does not name a Layer (a group, for example) changes nothing
        /// and keeps any previous watch.
        /// </summary>
        private void OnLayerSelected(string layerId)
        {
            if (layerStructureManager == null) return;

            SymeVex.Layer.Layer layer = layerStructureManager.FindLayerFromID(layerId) as SymeVex.Layer.Layer;
            if (layer != null)
            {
                // A different Layer clears old data first so its waveform and path are not reused;
                // reselecting the same Layer keeps everything, and CheckAndGenerateWaveform then
                // skips because the path matches.
                if (layer != currentLayer) ClearSelectedLayer();
                currentLayer = layer;
                targetContentPlayer.Value = layer.ContentPlayer;
                CheckAndGenerateWaveform();
            }
        }

        /// <summary>
        /// Starts a run only for a non-empty path that differs from the last one requested.
        /// </summary>
        private void CheckAndGenerateWaveform()
        {
            if (currentLayer?.ContentPlayer == null) return;

            string filePath = currentLayer.ContentPlayer.GetCurrentContentFilePath();
            if (string.IsNullOrEmpty(filePath) || filePath == currentContentPath) return;

            // Recorded before the asynchronous run so the 50 ms poll does not start a duplicate
            // for the same file.
            currentContentPath = filePath;
            GenerateWaveformAsync(filePath).Forget();
        }

        /// <summary>
        /// A missing file logs and returns before the cancellation source or the generation counter
        /// is touched.
        /// </summary>
        private async UniTaskVoid GenerateWaveformAsync(string filePath)
        {
            if (!File.Exists(filePath))
            {
                Debug.LogWarning($"[LayerWaveform] File not found: {filePath}");
                return;
            }

            // Cancels the previous run so at most one run holds a live token.
            waveformCts?.Cancel();
            waveformCts = new CancellationTokenSource();
            int generation = ++waveformGeneration;
            CancellationToken ct = waveformCts.Token;

            try
            {
                // The width sets the sample count per band; RegenerateWaveformTexture builds the
                // texture at the same width.
                int totalWidth = moduleDataInstance.waveformWidth;
                var (lowWaveform, midWaveform, highWaveform) =
                    await FFmpegHelper.Generate3BandWaveformData(filePath, totalWidth, ct);
                // Reactive properties and textures are touched below, so execution moves to the
                // main thread first.
                await UniTask.SwitchToMainThread();
                // The main-thread switch yields — generator nodes and
                // project reloads may have selected a newer content
                // file since this run started.
                if (generation != waveformGeneration) return;

                lowWaveformData = lowWaveform;
                midWaveformData = midWaveform;
                highWaveformData = highWaveform;
                RegenerateWaveformTexture();
            }
            catch (OperationCanceledException)
            {
                // Reached when a newer run, a clear or destruction cancels this one; it is only
                // logged.
                Debug.Log("[LayerWaveform] Generation cancelled");
            }
            catch (Exception ex)
            {
                // Any other failure is logged, and the previous band data and texture stay as they
                // are.
                Debug.LogWarning($"[LayerWaveform] Failed to generate waveform: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Rebuilds from the cached bands, substituting a silent band for each band toggled off;
        /// this is called after each run and on each toggle change.
        /// </summary>
        private void RegenerateWaveformTexture()
        {
            if (lowWaveformData == null || midWaveformData == null || highWaveformData == null) return;

            int width = moduleDataInstance.waveformWidth;
            int height = moduleDataInstance.waveformHeight;
            Texture2D oldTexture = waveformTexture.Value;

            // Reallocated only when the width changes; a new float array is all zeros, which draws
            // as silence.
            if (silentBandData == null || silentBandData.Length != width)
                silentBandData = new float[width];

            Texture2D newTexture = FFmpegHelper.Create3BandWaveformTexture(
                showLow.Value ? lowWaveformData : silentBandData,
                showMid.Value ? midWaveformData : silentBandData,
                showHigh.Value ? highWaveformData : silentBandData,
                width, height);

            // The new texture is published before the old one is destroyed, so views never hold a
            // destroyed texture.
            waveformTexture.Value = newTexture;
            if (oldTexture != null) Destroy(oldTexture);
        }

        /// <summary>
        /// Runs on every 50 ms tick; it does nothing until a Layer with a player is watched.
        /// </summary>
        private void UpdatePlaybackPosition()
        {
            if (currentLayer == null) return;

            ContentPlayer player = currentLayer.ContentPlayer;
            if (player == null) return;

            // Copied straight from the player each tick; the view interprets the position as a
            // 0..1 fraction of the duration.
            playbackPosition.Value = player.GetPlaybackPosition();
            duration.Value = player.GetDuration();

            string currentPath = player.GetCurrentContentFilePath();
            // Regenerate the waveform when the source file actually
            // changes while watching.
            if (!string.IsNullOrEmpty(currentPath) && currentPath != currentContentPath)
            {
                currentContentPath = currentPath;
                GenerateWaveformAsync(currentPath).Forget();
            }
        }

        /// <summary>
        /// Node-body variant: includes the layer dropdown and uses a fixed 280 width.
        /// </summary>
        public override void InitCustomUI()
        {
            VisualElement root = new WaveformView(this, showLayerDropdown: true);
            root.style.width = 280;
            GeneratedNode.AddContent(root);
        }

        /// <summary>
        /// Control-panel variant without a dropdown; there the Layer is picked through the "layer"
        /// endpoint.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            return new WaveformView(this, showLayerDropdown: false)
            {
                style =
                {
                    flexGrow = 1,
                    minWidth = 400,
                }
            };
        }

        /// <summary>
        /// Keeps the guid only when it names a known non-group layer. A group guid or an unknown
        /// guid returns "", which clears the watch.
        /// </summary>
        private static string ResolveWaveformTargetGuid(string guid)
        {
            var apis = LayerAPIProvider.Instance.LayerAPIList;
            int idx = LayerTargetPort.IndexOf(apis, guid);
            return idx < 0 || apis[idx].GetIsLayerGroup() ? "" : guid;
        }

        /// <summary>Repopulates the panel's layer dropdown with the current
        /// Layer names. Display resolves the guid through the manager;
        /// choosing a name stores the guid. Replacing choices while the popup
        /// is closed is fine (only open-popup rows go stale).</summary>
        private void UpdateLayerDropdown(DropdownField dropdown)
        {
            if (dropdown == null || layerStructureManager == null) return;

            List<LayerAbstract> layers = layerStructureManager.GetLayerList();
            List<string> choices = new List<string>();
            foreach (LayerAbstract layer in layers)
            {
                if (layer is SymeVex.Layer.Layer) choices.Add(layer.CurrentLayerName);
            }
            dropdown.choices = choices;

            LayerAbstract current = string.IsNullOrEmpty(selectedLayerId.Value)
                ? null
                : layerStructureManager.FindLayerFromID(selectedLayerId.Value);
            dropdown.SetValueWithoutNotify(current != null ? current.CurrentLayerName : "None");
        }

        /// <summary>
        /// Returns the first layer in list order whose name matches exactly, groups included, or
        /// null. With two Layers sharing a name, choosing either name selects the first one.
        /// </summary>
        private LayerAbstract FindLayerByName(string name)
        {
            if (layerStructureManager == null) return null;
            foreach (LayerAbstract layer in layerStructureManager.GetLayerList())
            {
                if (layer.CurrentLayerName == name) return layer;
            }
            return null;
        }

        /// <summary>
        /// Clamps the fraction, so a click reported past the right edge, say 1.07, seeks to 1.
        /// </summary>
        private void SeekToPercent(float percent)
        {
            if (currentLayer == null) return;
            currentLayer.ContentPlayer?.SeekTo(Mathf.Clamp01(percent));
        }

        /// <summary>
        /// Formats 95 s as "1:35" and 3725 s as "1:02:05"; NaN, infinite or negative input shows
        /// "0:00".
        /// </summary>
        private static string FormatTime(float seconds)
        {
            if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds < 0f) return "0:00";
            TimeSpan ts = TimeSpan.FromSeconds(seconds);
            return ts.Hours > 0
                ? $"{ts.Hours}:{ts.Minutes:D2}:{ts.Seconds:D2}"
                : $"{ts.Minutes}:{ts.Seconds:D2}";
        }

        /// <summary>
        /// Yields the base endpoints first, then the "layer" options endpoint.
        /// </summary>
        public override IEnumerable<ControlEndpoint> GetControlEndpoints()
        {
            foreach (ControlEndpoint ep in base.GetControlEndpoints())
            {
                yield return ep;
            }

            yield return new OptionsEndpoint(
                "layer",
                "Layer",
                () => selectedLayerId.Value ?? "",
                guid =>
                {
                    // Ignored while the Layer input is connected, because the link owns the
                    // selection.
                    if (layerInput.Connected.Value) return;
                    selectedLayerId.Value = ResolveWaveformTargetGuid(guid);
                },
                selectedLayerId.Select(id => id ?? ""),
                () =>
                {
                    // Options are rebuilt on each call: "" stands for None, and layer groups are
                    // skipped to match ResolveWaveformTargetGuid.
                    List<ControlOption> options = new List<ControlOption>
                    {
                        new ControlOption("", "None"),
                    };
                    foreach (ILayerAPI api in LayerAPIProvider.Instance.LayerAPIList)
                    {
                        if (api.GetIsLayerGroup()) continue;
                        options.Add(new ControlOption(api.GetGUID(), api.GetLayerName().Value));
                    }
                    return options;
                }
            );
        }

        /// <summary>
        /// Adopts the data object passed in and fills it with current values, so later toggle and
        /// selection changes keep writing into it.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            moduleDataInstance = (LayerWaveformModuleData)md;
            moduleDataInstance.selectedLayerId = selectedLayerId.Value;
            moduleDataInstance.showLow = showLow.Value;
            moduleDataInstance.showMid = showMid.Value;
            moduleDataInstance.showHigh = showHigh.Value;
            return moduleDataInstance;
        }

        protected override void OnModuleDestroy()
        {
            // Cancelling and bumping the generation keep an in-flight run from publishing a
            // texture after destruction.
            waveformCts?.Cancel();
            waveformGeneration++;
            waveformCts?.Dispose();
            if (waveformTexture.Value != null)
            {
                Destroy(waveformTexture.Value);
            }
        }

        /// <summary>
        /// Width and height have no UI here; they set both the FFmpeg sample count and the texture
        /// size.
        /// </summary>
        [Serializable]
        public class LayerWaveformModuleData : PolymorphicModuleData
        {
            public string selectedLayerId = "";

            public int waveformWidth = 512;
            public int waveformHeight = 64;

            public bool showLow = true;
            public bool showMid = true;
            public bool showHigh = true;
        }

        /// <summary>Preview panel: optional layer dropdown, 3-band waveform
        /// with every Hot Cue marked in its own color, click-to-seek, and a
        /// time readout.</summary>
        private sealed class WaveformView : VisualElement
        {
            private const float WaveformMinHeight = 72f;

            private readonly LayerWaveformModule owner;
            private readonly CompositeDisposable disposables = new CompositeDisposable();
            private DropdownField layerDropdown;
            /// <summary>
            /// Index 0 is Low, 1 is Mid and 2 is High; this order matches BandLabels, BandColors
            /// and BandProp.
            /// </summary>
            private readonly Button[] bandToggles = new Button[3];
            private Image waveformImage;
            private VisualElement waveformArea;
            private VisualElement positionIndicator;
            private readonly VisualElement[] hotCueMarkers = new VisualElement[HotCueCount];
            private Label currentTimeLabel;
            private Label durationLabel;

            private static readonly Color PanelBackColor = new Color(0.1f, 0.1f, 0.1f, 0.9f);
            private static readonly Color IndicatorColor = new Color(1f, 0.3f, 0.3f, 0.9f);
            private static readonly Color ToggleOffBackColor = new Color(0.2f, 0.2f, 0.2f, 0.8f);
            private static readonly Color ToggleOffTextColor = new Color(0.5f, 0.5f, 0.5f);
            private static readonly Color TimeLabelColor = new Color(0.75f, 0.75f, 0.78f);
            // Low / Mid / High.
            private static readonly string[] BandLabels = { "L", "M", "H" };
            private static readonly Color[] BandColors =
            {
                new Color(0.2f, 0.4f, 1f),  // Low
                new Color(0.2f, 1f, 0.4f),  // Mid
                new Color(1f, 0.4f, 0.2f),  // High
            };

            /// <summary>
            /// Builds the element tree once; subscriptions exist only between attach and detach.
            /// </summary>
            public WaveformView(LayerWaveformModule owner, bool showLayerDropdown)
            {
                this.owner = owner;
                this.AddToClassList("non-draggable-node-ui");
                style.flexDirection = FlexDirection.Column;

                if (showLayerDropdown)
                {
                    Add(CreateLayerDropdown());
                }
                Add(CreateBandToggleRow());
                Add(CreateWaveformArea());
                Add(CreateTimeRow());

                // Node toggling rebuilds this view from scratch; bind only
                // while attached or disposables accumulate by the bucketful.
                this.RegisterCallback<AttachToPanelEvent>(_ => Bind());
                // Clear disposes the current subscriptions but keeps the container usable, so a
                // later attach can bind again.
                this.RegisterCallback<DetachFromPanelEvent>(_ => disposables.Clear());
            }

            /// <summary>
            /// ReactiveProperty subscriptions fire at once with current values, so the view syncs
            /// on every attach. layerDropdown is null in the control-panel variant, and
            /// UpdateLayerDropdown returns early for it.
            /// </summary>
            private void Bind()
            {
                owner.UpdateLayerDropdown(layerDropdown);
                if (layerDropdown != null)
                {
                    // Layer input link owns the watch; the dropdown is inert.
                    owner.layerInput.Connected
                        .Subscribe(connected => layerDropdown.SetEnabled(!connected))
                        .AddTo(disposables);
                    // Panel may outlive a project swap: re-resolve the guid.
                    owner.selectedLayerId
                        .Subscribe(_ => owner.UpdateLayerDropdown(layerDropdown))
                        .AddTo(disposables);
                }
                if (owner.layerStructureManager != null)
                {
                    // Tree changes keep names/availability current.
                    owner.layerStructureManager.OnUpdateTree
                        .Subscribe(_ => owner.UpdateLayerDropdown(layerDropdown))
                        .AddTo(disposables);
                }

                owner.waveformTexture
                    .Subscribe(tex => waveformImage.image = tex)
                    .AddTo(disposables);

                for (int i = 0; i < BandLabels.Length; i++)
                {
                    int index = i;
                    BandProp(index)
                        .Subscribe(isOn => ApplyBandToggleStyle(index, isOn))
                        .AddTo(disposables);
                }

                // Cue markers follow the watched ContentPlayer: the per-cue
                // subscriptions live in one CompositeDisposable that is
                // cleared on every layer switch.
                CompositeDisposable cueSubscriptions = new CompositeDisposable();
                // Nested in disposables so a detach also ends the per-cue subscriptions of the
                // current player.
                disposables.Add(cueSubscriptions);
                owner.targetContentPlayer
                    .Subscribe(contentPlayer =>
                    {
                        // Drops the previous player's cue subscriptions before subscribing to the
                        // new player.
                        cueSubscriptions.Clear();
                        for (int i = 0; i < HotCueCount; i++)
                        {
                            int index = i;
                            IReadOnlyReactiveProperty<float> observable =
                                contentPlayer != null ? contentPlayer.ObserveHotCue(index) : null;
                            // A null player or a cue with no observable hides its marker, just as
                            // a negative cue position does.
                            if (observable == null)
                            {
                                ApplyHotCue(index, -1f);
                                continue;
                            }
                            observable
                                .Subscribe(position => ApplyHotCue(index, position))
                                .AddTo(cueSubscriptions);
                        }
                    })
                    .AddTo(disposables);

                owner.playbackPosition
                    .Subscribe(position =>
                    {
                        // The position is clamped to 0..1 and becomes a left offset as a
                        // percentage of the area width.
                        positionIndicator.style.left = Length.Percent(Mathf.Clamp01(position) * 100f);
                        UpdateTimeLabels();
                    })
                    .AddTo(disposables);
                owner.duration
                    .Subscribe(_ => UpdateTimeLabels())
                    .AddTo(disposables);
            }

            /// <summary>
            /// Index 0 returns the Low toggle, 1 the Mid toggle, and any other index the High
            /// toggle.
            /// </summary>
            private ReactiveProperty<bool> BandProp(int index)
            {
                if (index == 0) return owner.showLow;
                if (index == 1) return owner.showMid;
                return owner.showHigh;
            }

            private VisualElement CreateLayerDropdown()
            {
                layerDropdown = new DropdownField("Layer");
                layerDropdown.style.marginBottom = 4;
                ControlEndpointAnchors.Register(owner, "layer", layerDropdown);
                layerDropdown.RegisterValueChangedCallback(evt =>
                {
                    // Name to guid through FindLayerByName; a name with no match leaves the
                    // selection unchanged.
                    LayerAbstract layer = owner.FindLayerByName(evt.newValue);
                    if (layer != null) owner.selectedLayerId.Value = layer.CurrentGuid;
                });
                // Lazy rule: fresh choices whenever the user is about to look.
                layerDropdown.RegisterCallback<PointerEnterEvent>(_ => owner.UpdateLayerDropdown(layerDropdown));
                return layerDropdown;
            }

            /// <summary>L / M / H visibility toggles for the 3-band overlay.</summary>
            private VisualElement CreateBandToggleRow()
            {
                VisualElement row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row;
                row.style.marginBottom = 4;

                for (int i = 0; i < BandLabels.Length; i++)
                {
                    int index = i;
                    Button band = new Button { text = BandLabels[index] };
                    band.style.width = 30;
                    band.style.height = 20;
                    band.style.marginRight = 4;
                    band.style.fontSize = 10;
                    band.style.unityFontStyleAndWeight = FontStyle.Bold;
                    // Only flips the property; styling, persistence and the texture rebuild follow
                    // through subscriptions.
                    band.clicked += () =>
                    {
                        ReactiveProperty<bool> prop = BandProp(index);
                        prop.Value = !prop.Value;
                    };
                    bandToggles[index] = band;
                    row.Add(band);
                }
                return row;
            }

            private void ApplyBandToggleStyle(int index, bool isOn)
            {
                VisualElement band = bandToggles[index];
                band.style.backgroundColor = isOn ? BandColors[index] : ToggleOffBackColor;
                band.style.color = isOn ? Color.white : ToggleOffTextColor;
            }

            private VisualElement CreateWaveformArea()
            {
                waveformArea = new VisualElement();
                waveformArea.style.flexGrow = 1;
                waveformArea.style.minHeight = WaveformMinHeight;
                waveformArea.style.backgroundColor = PanelBackColor;
                // Relative positioning anchors the absolute indicator and markers to this area,
                // and hidden overflow clips markers that cross its edges.
                waveformArea.style.position = Position.Relative;
                waveformArea.style.overflow = Overflow.Hidden;
                SetBorderRadius(waveformArea, 4f);

                waveformImage = new Image();
                waveformImage.style.width = Length.Percent(100);
                waveformImage.style.height = Length.Percent(100);
                waveformImage.scaleMode = ScaleMode.StretchToFill;
                waveformArea.Add(waveformImage);

                positionIndicator = new VisualElement();
                positionIndicator.style.position = Position.Absolute;
                positionIndicator.style.width = 2;
                positionIndicator.style.height = Length.Percent(100);
                positionIndicator.style.backgroundColor = IndicatorColor;
                positionIndicator.style.left = 0;
                // Ignoring picks lets clicks fall through to waveformArea for seeking; the hot cue
                // markers do the same.
                positionIndicator.pickingMode = PickingMode.Ignore;
                waveformArea.Add(positionIndicator);

                for (int i = 0; i < HotCueCount; i++)
                {
                    hotCueMarkers[i] = CreateHotCueMarker(i);
                    waveformArea.Add(hotCueMarkers[i]);
                }

                waveformArea.RegisterCallback<ClickEvent>(evt =>
                {
                    // Converts the click into a fraction of the width: x = 70 on a 280-wide area
                    // seeks to 0.25. An unresolved or zero width skips the seek.
                    float width = waveformArea.resolvedStyle.width;
                    if (float.IsNaN(width) || width <= 0f) return;
                    owner.SeekToPercent(evt.localPosition.x / width);
                });

                return waveformArea;
            }

            private VisualElement CreateHotCueMarker(int index)
            {
                VisualElement marker = new VisualElement();
                marker.style.position = Position.Absolute;
                marker.style.height = Length.Percent(100);
                marker.style.flexDirection = FlexDirection.Column;
                marker.style.alignItems = Align.Center;
                marker.style.display = DisplayStyle.None;
                marker.pickingMode = PickingMode.Ignore;
                // Shifts the marker left by half its own width, centering flag and bar on the cue
                // position.
                marker.style.translate = new Translate(Length.Percent(-50f), 0f);

                // Flag on top, bar below.
                Label flag = new Label(HotCueLabels[index]);
                flag.style.fontSize = 9;
                flag.style.color = Color.white;
                flag.style.backgroundColor = HotCueColors[index];
                flag.style.paddingLeft = 2;
                flag.style.paddingRight = 2;
                flag.style.unityFontStyleAndWeight = FontStyle.Bold;
                marker.Add(flag);

                VisualElement bar = new VisualElement();
                bar.style.width = 2;
                bar.style.flexGrow = 1;
                bar.style.backgroundColor = HotCueColors[index];
                marker.Add(bar);

                return marker;
            }

            /// <summary>
            /// A negative position hides the marker; otherwise 0.5 places it at left 50 percent,
            /// with values clamped to 0..1.
            /// </summary>
            private void ApplyHotCue(int index, float position)
            {
                VisualElement marker = hotCueMarkers[index];
                if (position < 0f)
                {
                    marker.style.display = DisplayStyle.None;
                    return;
                }
                marker.style.display = DisplayStyle.Flex;
                marker.style.left = Length.Percent(Mathf.Clamp01(position) * 100f);
            }

            private VisualElement CreateTimeRow()
            {
                VisualElement row = new VisualElement
                {
                    style =
                    {
                        flexDirection = FlexDirection.Row,
                        justifyContent = Justify.SpaceBetween,
                        marginTop = 4,
                    }
                };
                currentTimeLabel = new Label("0:00");
                currentTimeLabel.style.fontSize = 10;
                currentTimeLabel.style.color = TimeLabelColor;
                durationLabel = new Label("0:00");
                durationLabel.style.fontSize = 10;
                durationLabel.style.color = TimeLabelColor;
                row.Add(currentTimeLabel);
                row.Add(durationLabel);
                return row;
            }

            /// <summary>
            /// Elapsed time is the fraction times the duration: 0.25 of 200 s is 50 s, which shows
            /// as "0:50".
            /// </summary>
            private void UpdateTimeLabels()
            {
                float duration = owner.duration.Value;
                currentTimeLabel.text = FormatTime(owner.playbackPosition.Value * duration);
                durationLabel.text = FormatTime(duration);
            }

            private static void SetBorderRadius(VisualElement element, float radius)
            {
                element.style.borderTopLeftRadius = radius;
                element.style.borderTopRightRadius = radius;
                element.style.borderBottomLeftRadius = radius;
                element.style.borderBottomRightRadius = radius;
            }
        }
    }
}
