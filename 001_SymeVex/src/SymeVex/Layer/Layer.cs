/*
 * Plays one piece of content in a layer and keeps a small reference to it so it can be restored.
 * The content is either a file-backed item (Hap, Video, Image, Shader or VLC, read from a cached
 * JSON file) or a live Spout, NDI or node source, and it is drawn into the layer's own
 * RenderTexture, which a RawImage shows. Init copies saved LayerData into the current* fields,
 * creates the texture, and restores the saved content a few frames later. RenderContent and
 * TryStopRenderContent keep the source fields mutually exclusive and bump a render generation, so
 * a slower, older render cannot overwrite newer state. GetDerivedLayerData writes that state back
 * for saving, ApplyDerivedLiveData re-drives a restore when loaded data points elsewhere, and
 * SetupEvent ties the quad size to fit mode and resolution and keeps one speed shared by three
 * player speed controllers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UniRx;

using SymeVex.Content;
using Cysharp.Threading.Tasks;
using System.Linq;
using System.IO;

using SymeVex.ModularSystemV2;
using UnityEngine.Video;
using UnityEngine.UI;
using Newtonsoft.Json;
using SymeVex.UIToolkit;

namespace SymeVex.Layer
{
    /// <summary>
    /// A leaf layer that holds no child layers. It implements IContentAssignTarget so that
    /// ContentTargetRegistry callers can push content into it.
    /// </summary>
    public class Layer : LayerAbstract, IContentAssignTarget
    {
        /// <summary>
        /// Whole-quad sizing policy. <c>Fill</c> covers the quad by cropping
        /// the content (never distorted); the content's own aspect is preserved
        /// and the quad is sized to guarantee full coverage.
        /// </summary>
        public enum FitMode { Original = 0, Stretch = 1, Fit = 2, Fill = 3 }
        /// <summary>
        /// Serialized layer state. The content reference is stored as one of four alternatives: a
        /// node id, a Spout name, an NDI name, or a cache-file path.
        /// </summary>
        [Serializable]
        public class LayerData : PolymorphicLayerData
        {
            [SerializeField]
            private bool isStretchMode = false;  // legacy field, kept for old data; used only when fitMode is unset (true -> Stretch, false -> Original).
            [SerializeField]
            private int fitMode = -1;            // -1 = unset (old data) -> derived from legacy isStretchMode
            /// <summary>
            /// Path of the JSON file that describes file-backed content. It is empty when a live
            /// source or nothing is loaded.
            /// </summary>
            [PackageDependency(PackageDependencyKind.LocalOnly)]
            public string currentContentDataCachePath;
            public bool isPlaySpout = false;
            public string spoutName;
            public bool isPlayNode = false;
            public string nodeId;
    public bool isPlayNDI = false;
    public string ndiName;
    
            /// <summary>
            /// Example: fitMode 2 gives Fit. fitMode -1 with isStretchMode true gives Stretch. An
            /// undefined value such as 7 also falls back to the legacy bool.
            /// </summary>
            public FitMode GetFitMode()
            {
                if (fitMode >= 0 && System.Enum.IsDefined(typeof(FitMode), fitMode))
                    return (FitMode)fitMode;
                return isStretchMode ? FitMode.Stretch : FitMode.Original;
            }
            public void SetFitMode(FitMode mode)
            {
                fitMode = (int)mode;
                // Fit and Fill also set the bool to true, so the legacy fallback in GetFitMode
                // yields Stretch rather than Original for them.
                isStretchMode = mode != FitMode.Original; // keep legacy bool coherent
            }
        }
        /// <summary>
        /// Replaced with a fresh instance in Init, and by the object passed in to
        /// GetDerivedLayerData.
        /// </summary>
        [SerializeField]
        private LayerData layerData;


        /// <summary>
        /// Created in Init at the canvas resolution. Every content type renders into it. Released
        /// and destroyed in OnDestroy.
        /// </summary>
        [SerializeField] private RenderTexture contentRenderTexture;
        [SerializeField] private RawImage contentRawImage;
        [SerializeField] private ContentPlayer contentPlayer;
        public string CurrentContentUniqueName => currentContentUniqueName;
        public PolymorphicContentData CurrentContent { get; private set; }
        public RenderTexture ContentRenderTexture => contentRenderTexture;

        /// <summary>
        /// Together with the fields down to currentNdiName, this is the live copy of the saved
        /// content reference. At most one of the three live flags is true, and the cache path is
        /// set only for file-backed content.
        /// </summary>
        [SerializeField]
        private string currentContentDataCachePath;
        
        [SerializeField]
        private bool currentIsPlaySpout = false;
        [SerializeField]
        private string currentSpoutName;

        [SerializeField]
        private bool currentIsPlayNode = false;
        [SerializeField]
        private string currentNodeId;

        [SerializeField]
        private bool currentIsPlayNDI = false;
        [SerializeField]
        private string currentNdiName;
        
        /// <summary>
        /// A single speed that is mirrored two-way with the Hap, Unity video and VLC speed
        /// controllers (see SetupEvent).
        /// </summary>
        [SerializeField] private ReactiveProperty<float> currentCommonSpeed = new ReactiveProperty<float>(1.0f);

        /// <summary>
        /// Flipped by the previewToggle MIDI control. It is also read and written through
        /// IContentAssignTarget.IsPreviewSelected.
        /// </summary>
        public ReactiveProperty<bool> isPreviewSelect = new ReactiveProperty<bool>(false);

        /// <summary>Whole-quad sizing policy (see<see cref="FitMode"/>). User-controlled via the
        /// strechToggle button; persisted as <c>fitMode</c> in LayerData.</summary>
        public ReactiveProperty<FitMode> fitMode = new ReactiveProperty<FitMode>(FitMode.Original);

        

        /// <summary>
        /// Set at the start of RenderContent and cleared by TryStopRenderContent.
        /// </summary>
        [SerializeField]
        private string currentContentUniqueName;

        // ---- which content slot this layer currently holds (restored on boot) ----
        // Layer JSON only keeps a lightweight reference (cache path / source name / node id).

        [SerializeField] private LayerViewUIToolkit layerView;
        [SerializeField]
        private HapPlayerViewUIToolkit hapPlayerView;

        /// <summary>
        /// Precondition: the passed data must be a LayerData. Otherwise ld is null and the first
        /// field read throws.
        /// </summary>
        public override void Init(PolymorphicLayerData _polymorphiclayerData, int x, int y)
        {
            layerData = new LayerData();
            base.Init(_polymorphiclayerData, x, y);
            var ld = _polymorphiclayerData as LayerData;
            currentLayerType = ld.layerType;
            currentWindowPosition = ld.windowPosition;
            currentBlendMode.Value = ld.blendMode;
            currentOpacity.Value = ld.opacity;
            currentCanvasPos.Value = ld.canvasPos;
            currentCanvasRot.Value = ld.canvasRot;
            currentCanvasScale.Value = ld.canvasScale;

            currentRectMaskPadding.Value = ld.rectMaskPadding;
            currentRectMaskSoftness.Value = ld.rectMaskSoftness;

            // Goes through GetFitMode so that saves without a fitMode value still get a sensible
            // mode.
            fitMode.Value = ld.GetFitMode();
            currentContentDataCachePath = ld.currentContentDataCachePath;
            currentIsPlaySpout = ld.isPlaySpout;
            currentSpoutName = ld.spoutName;
            currentIsPlayNode = ld.isPlayNode;
            currentNodeId = ld.nodeId;
            currentIsPlayNDI = ld.isPlayNDI;
            currentNdiName = ld.ndiName;

            // The stored data object becomes the fresh, empty layerData. Its content fields are
            // only filled in when GetDerivedLayerData runs.
            polymorphiclayerData = layerData;


            // No depth buffer and an 8-bit ARGB format. The size comes from the canvas resolution
            // properties at the moment Init runs.
            contentRenderTexture = new RenderTexture(currentResolutionX.Value, currentResolutionY.Value, 0,
                RenderTextureFormat.ARGB32);

            contentRenderTexture.Create();

            contentRenderTexture.name = "LayerContentRenderTexture";
            contentRawImage.texture = contentRenderTexture;

            // Not awaited. The restore runs on a later frame, after Init has returned.
            TryRenderLastContent(ld);

            // Headless layers are not offered as assign targets.
            if (!headless)
                ContentTargetRegistry.Register(this);  // register as an Assign target
        }

        // ---- MIDI control-surface registrations ----

        protected override void RegisterCommonMidiControls()
        {
            base.RegisterCommonMidiControls();
            RegisterLayerMidiControls();
        }

        /// <summary>
        /// Each control pairs a name with a handler and its UI element. seek and speed receive the
        /// controller value v directly. Everything else is wrapped in RisingEdge, so it acts as a
        /// press. For speed, if the slider ran 0..4, v = 0.25 would set 1.0.
        /// </summary>
        private void RegisterLayerMidiControls()
        {
            // Flips the current value instead of setting a fixed state, so repeated presses
            // alternate.
            RegisterMidiControl("previewToggle",
                RisingEdge(() => isPreviewSelect.Value = !isPreviewSelect.Value), layerView.PreviewToggleElement);

            // 4-state cycle (Original→Stretch→Fit→Fill→…)
            RegisterMidiControl("strechToggle",
                RisingEdge(CycleFitMode), layerView.FitModeButtonElement);

            RegisterMidiControl("fadeLoopToggle",
                RisingEdge(() => layerView.fadeLoopToggle.Value = !layerView.fadeLoopToggle.Value),
                layerView.FadeLoopToggleElement);

            // The same path as a user reset: it stops playback and clears the saved reference.
            RegisterMidiControl("contentReset",
                RisingEdge(() => TryStopRenderContent()), layerView.ContentResetButtonElement);

            RegisterMidiControl("playToggle",
                RisingEdge(() => hapPlayerView.playToggle.Value = !hapPlayerView.playToggle.Value),
                hapPlayerView.PlayToggleElement);
            RegisterMidiControl("backward",
                RisingEdge(() => hapPlayerView.BackwardButtonElement.Click()), hapPlayerView.BackwardButtonElement);
            // Forwarded unchanged, unlike speed, which is mapped onto the slider's min–max range.
            RegisterMidiControl("seek",
                v => hapPlayerView.seekSlider.Value = v, hapPlayerView.SeekSliderElement);
            RegisterMidiControl("forward",
                RisingEdge(() => hapPlayerView.ForwardButtonElement.Click()), hapPlayerView.ForwardButtonElement);
            RegisterMidiControl("speedHalf",
                RisingEdge(() => hapPlayerView.SpeedHalfButtonElement.Click()), hapPlayerView.SpeedHalfButtonElement);
            RegisterMidiControl("speedReset",
                RisingEdge(() => hapPlayerView.SpeedResetButtonElement.Click()), hapPlayerView.SpeedResetButtonElement);
            RegisterMidiControl("speedDouble",
                RisingEdge(() => hapPlayerView.SpeedDoubleButtonElement.Click()), hapPlayerView.SpeedDoubleButtonElement);
            // Map the controller's normalized 0..1 onto the slider's actual range.
            RegisterMidiControl("speed",
                v => hapPlayerView.speedBar.Value = Mathf.Lerp(
                    hapPlayerView.SpeedSliderElement.MinValue,
                    hapPlayerView.SpeedSliderElement.MaxValue, v),
                hapPlayerView.SpeedSliderElement);
            RegisterMidiControl("crossfadeToggle",
                RisingEdge(() => hapPlayerView.crossfadeToggle.Value = !hapPlayerView.crossfadeToggle.Value),
                hapPlayerView.CrossfadeToggleElement);

            // MIDI-triggered press (RisingEdge).
            RegisterMidiControl("loopIn",
                RisingEdge(() => hapPlayerView.LoopInButtonElement.Click()), hapPlayerView.LoopInButtonElement);
            RegisterMidiControl("loopOut",
                RisingEdge(() => hapPlayerView.LoopOutButtonElement.Click()), hapPlayerView.LoopOutButtonElement);

            // Registers one control per non-null cue element, named hotCue0, hotCue1 and so on. A
            // null array registers none. A null entry leaves a gap: if entry 2 is null there is no
            // hotCue2, but hotCue3 still exists.
            var cues = hapPlayerView.HotCueButtonElements;
            if (cues != null)
                for (int i = 0; i < cues.Length; i++)
                {
                    int cueIndex = i;
                    // Copied into a per-iteration local, so each lambda clicks its own element
                    // rather than whatever the loop variable holds later.
                    var element = cues[i];
                    if (element != null)
                        RegisterMidiControl("hotCue" + cueIndex,
                            RisingEdge(() => element.Click()), element);
                }

            // Beat and sync controls click or flip the player view's own elements, so MIDI and
            // mouse input share one code path.
            RegisterMidiControl("beatMinus",
                RisingEdge(() => hapPlayerView.BeatMinusButtonElement.Click()), hapPlayerView.BeatMinusButtonElement);
            RegisterMidiControl("beatPlus",
                RisingEdge(() => hapPlayerView.BeatPlusButtonElement.Click()), hapPlayerView.BeatPlusButtonElement);
            RegisterMidiControl("beatHalf",
                RisingEdge(() => hapPlayerView.BeatHalfButtonElement.Click()), hapPlayerView.BeatHalfButtonElement);
            RegisterMidiControl("beatDouble",
                RisingEdge(() => hapPlayerView.BeatDoubleButtonElement.Click()), hapPlayerView.BeatDoubleButtonElement);
            RegisterMidiControl("syncToggle",
                RisingEdge(() => hapPlayerView.syncToggle.Value = !hapPlayerView.syncToggle.Value),
                hapPlayerView.SyncToggleElement);
        }

        /// <summary>
        /// Waits 8 frames, then restores with stopIfEmpty false. A missing or empty saved reference
        /// therefore leaves the layer untouched instead of stopping it.
        /// </summary>
        private async void TryRenderLastContent(LayerData inputLD)
        {
            await UniTask.DelayFrame(8);

            RestoreContentFromState(
                inputLD.isPlaySpout, inputLD.spoutName,
                inputLD.isPlayNode, inputLD.nodeId,
                inputLD.isPlayNDI, inputLD.ndiName,
                inputLD.currentContentDataCachePath,
                stopIfEmpty: false);
        }

        private bool _suppressUsageRecord = false;   // true while restoring saved state — don't count a restore as a new use
        private int _renderGeneration = 0;           // bumped by each render, node restore or stop; an older render that resumes later does not apply its results

        /// <summary>
        /// The finally block resets the flag even if the core throws, for example on a failed file
        /// read. RenderContent reads the flag before its first await, so restores that render
        /// synchronously are never recorded.
        /// </summary>
        private void RestoreContentFromState(
            bool isPlaySpout, string spoutName,
            bool isPlayNode, string nodeId,
            bool isPlayNDI, string ndiName,
            string cachePath,
            bool stopIfEmpty)
        {
            _suppressUsageRecord = true;            // restores must not count as new usage
            try { RestoreContentFromStateCore(isPlaySpout, spoutName, isPlayNode, nodeId,
                                              isPlayNDI, ndiName, cachePath, stopIfEmpty); }
            finally { _suppressUsageRecord = false; }
        }

        /// <summary>
        /// Priority when several flags are set: node, then Spout, then NDI, then the cache file.
        /// Each branch writes the current* fields before rendering, so the state is correct at once
        /// and not only after the render finishes.
        /// </summary>
        private void RestoreContentFromStateCore(
            bool isPlaySpout, string spoutName,
            bool isPlayNode, string nodeId,
            bool isPlayNDI, string ndiName,
            string cachePath,
            bool stopIfEmpty)
        {
            if (isPlayNode)
            {
                currentIsPlayNode = true;
                currentNodeId = nodeId;
                currentIsPlaySpout = false;
                currentSpoutName = "";
                currentIsPlayNDI = false;
                currentNdiName = "";
                currentContentDataCachePath = "";
                // Invalidates any render already in flight. ResolveAndRenderNode may only find the
                // node on a later frame.
                _renderGeneration++;
                ResolveAndRenderNode(nodeId, stopIfEmpty).Forget();
                return;
            }
            if (isPlaySpout)
            {
                currentIsPlaySpout = true;
                currentSpoutName = spoutName;
                currentIsPlayNode = false;
                currentNodeId = "";
                currentIsPlayNDI = false;
                currentNdiName = "";
                currentContentDataCachePath = "";
                // The same "Spout:" name form is used when a live Spout source is assigned, so
                // restored and assigned sources look alike.
                var ecd = new ExternalVideoContent
                {
                    uniqueName = "Spout:" + spoutName,
                    contentType = ContentType.Spout,
                    sourceName = spoutName
                };
                // Started without awaiting. The task finishes on its own.
                RenderContent(ecd);
                return;
            }
            if (isPlayNDI)
            {
                currentIsPlayNDI = true;
                currentNdiName = ndiName;
                currentIsPlaySpout = false;
                currentSpoutName = "";
                currentIsPlayNode = false;
                currentNodeId = "";
                currentContentDataCachePath = "";
                // Rebuilt from the saved name alone. Nothing about an NDI source is cached on
                // disk.
                var ndiContent = new NDIContent
                {
                    uniqueName = "NDI:" + ndiName,
                    ndiName = ndiName
                };
                RenderContent(ndiContent);
                return;
            }

            // File-backed content. This requires both a non-empty path and an existing file. A
            // path to a deleted file falls through to the stopIfEmpty check below.
            if (!string.IsNullOrEmpty(cachePath) && File.Exists(cachePath))
            {
                currentIsPlaySpout = false;
                currentSpoutName = "";
                currentIsPlayNode = false;
                currentNodeId = "";
                currentIsPlayNDI = false;
                currentNdiName = "";
                currentContentDataCachePath = cachePath;

                string json = File.ReadAllText(cachePath);
                // First parsed only as the base type to read contentType, then parsed again as the
                // matching concrete type.
                var header = JsonUtility.FromJson<PolymorphicContentData>(json);
                if (header.contentType == ContentType.Hap)
                {
                    RenderContent(JsonUtility.FromJson<HapContent>(json));
                    return;
                }
                if (header.contentType == ContentType.Video)
                {
                    RenderContent(JsonUtility.FromJson<VideoContent>(json));
                    return;
                }
                if (header.contentType == ContentType.Image)
                {
                    RenderContent(JsonUtility.FromJson<ImageContent>(json));
                    return;
                }
                if (header.contentType == ContentType.Shader)
                {
                    RenderContent(JsonUtility.FromJson<ShaderContent>(json));
                    return;
                }
                if (header.contentType == ContentType.VLC)
                {
                    RenderContent(JsonUtility.FromJson<VLCContent>(json));
                    return;
                }

                // For an unrecognized contentType, the cache path is kept but nothing renders, and
                // the layer is not stopped even when stopIfEmpty is true.
                return;
            }

            // Reached when no live flag is set and there is no usable cache file.
            if (stopIfEmpty)
            {
                TryStopRenderContent();
            }
        }

        /// <summary>Rebuilds a node layer's content by resolving the node back to its current
        /// live output. Returns null if the node is gone.</summary>
        private SymeVex.Content.NodeContent ResolveNodeContent(string nodeId)
        {
            // A null or empty id never matches, so the result is null.
            if (string.IsNullOrEmpty(nodeId)) return null;
            // Scans every loaded MediaOutModule on each call. ResolveAndRenderNode may call this
            // once per frame for up to 180 frames.
            var mediaOut = FindObjectsOfType<SymeVex.ModularSystemV2.MediaOutModule>()
                .FirstOrDefault(x => x != null && x.MediaGuid == nodeId);
            if (mediaOut == null) return null;
            return new SymeVex.Content.NodeContent
            {
                uniqueName = "Node:" + mediaOut.MediaGuid,
                nodeId = mediaOut.MediaGuid,
                displayName = mediaOut.MediaName,
                renderTexture = mediaOut.OutputTexture,
                previewTexture = mediaOut.PreviewTexture
            };
        }

        /// <summary>
        /// Polls once per frame until the node appears, the budget runs out, or the layer's state
        /// moves on. That is about three seconds at 60 fps.
        /// </summary>
        private async UniTaskVoid ResolveAndRenderNode(string nodeId, bool stopIfEmpty)
        {
            // The node may not exist yet during startup or resolution changes,
            // so keep checking for up to 180 frames before giving up.
            const int maxRestoreFrames = 180;

            for (int frame = 0; frame < maxRestoreFrames; frame++)
            {
                // A newer render or stop has replaced this node reference, so this attempt is
                // dropped silently.
                if (currentNodeId != nodeId || !currentIsPlayNode)
                    return;

                var resolved = ResolveNodeContent(nodeId);
                if (resolved != null)
                {
                    // The first successful resolve renders and ends the polling.
                    RenderContent(resolved).Forget();
                    return;
                }

                await UniTask.DelayFrame(1);
            }

            // Only clear after a deliberate push when the referenced node is truly gone.
            if (stopIfEmpty && currentNodeId == nodeId && currentIsPlayNode)
                TryStopRenderContent();
        }

        // Applies loaded layer data to the live layer and re-drives the content
        // restore when the saved content reference differs from the current one.
        protected override void ApplyDerivedLiveData(PolymorphicLayerData data, string rawJson)
        {
            // Falls back to parsing the raw JSON when the typed data is not a LayerData. If
            // parsing throws, nothing is applied.
            var ld = data as LayerData;
            if (ld == null)
            {
                try { ld = JsonUtility.FromJson<LayerData>(rawJson); }
                catch { return; }
            }
            if (ld == null) return;

            // Fit mode is applied even when the content reference has not changed.
            fitMode.Value = ld.GetFitMode();

            // Re-renders only when a reference field differs from the live state. This avoids
            // restarting content that is already playing.
            if (ld.isPlaySpout != currentIsPlaySpout
             || ld.currentContentDataCachePath != currentContentDataCachePath
             || ld.spoutName != currentSpoutName
             || ld.isPlayNode != currentIsPlayNode
             || ld.nodeId != currentNodeId
             || ld.isPlayNDI != currentIsPlayNDI
             || ld.ndiName != currentNdiName)
            {
                // stopIfEmpty is true here, so loading data with no content, a missing cache file,
                // or a node that never appears clears the layer.
                RestoreContentFromState(
                    ld.isPlaySpout, ld.spoutName,
                    ld.isPlayNode, ld.nodeId,
                    ld.isPlayNDI, ld.ndiName,
                    ld.currentContentDataCachePath,
                    stopIfEmpty: true);
            }
        }

        // Event wiring, speed sync, and transform-axis sizing

        protected override void SetupEvent()
        {
            // Recompute the quad size when fitMode changes.
            fitMode.Subscribe(_ => ApplyTransformAxisSize()).AddTo(this);

            // Recompute the quad size after the canvas resolution changes.
            currentResolutionX.AsObservable().Subscribe(_ => ApplyTransformAxisSizeAfterResize().Forget()).AddTo(this);
            // Both axes use the delayed resize. A change that sets X and Y in one frame therefore
            // schedules two recomputations.
            currentResolutionY.AsObservable().Subscribe(_ => ApplyTransformAxisSizeAfterResize().Forget()).AddTo(this);

            // UniRx ReactiveProperty only notifies on a changed value, which stops this two-way
            // link from looping. Example: the Hap controller goes to 2, common becomes 2, all
            // three are set to 2, and the Hap one, already 2, stays quiet.
            currentCommonSpeed.Subscribe(value =>
            {
                contentPlayer.hapPlaySpeedController.currentSpeed.Value = value;
                contentPlayer.unityVideoPlaySpeedController.currentSpeed.Value = value;
                contentPlayer.vlcPlaySpeedController.currentSpeed.Value = value;
            }).AddTo(this);
            // The reverse direction: a speed change made inside any player flows back into the
            // common value and from there to the other two.
            contentPlayer.hapPlaySpeedController.currentSpeed.Subscribe(value => currentCommonSpeed.Value = value).AddTo(this);
            contentPlayer.unityVideoPlaySpeedController.currentSpeed.Subscribe(value => currentCommonSpeed.Value = value).AddTo(this);
            contentPlayer.vlcPlaySpeedController.currentSpeed.Subscribe(value => currentCommonSpeed.Value = value).AddTo(this);
        }

        protected override PolymorphicLayerData GetDerivedLayerData(PolymorphicLayerData ld)
        {
            // Throws InvalidCastException if the base passes anything other than a LayerData. The
            // field then refers to the caller's object.
            layerData = (LayerData)ld;
            
            // SetFitMode also updates the legacy bool, so both serialized fields stay consistent.
            layerData.SetFitMode(fitMode.Value);
            layerData.currentContentDataCachePath = currentContentDataCachePath;
            layerData.isPlaySpout = currentIsPlaySpout;
            layerData.spoutName = currentSpoutName;
            layerData.isPlayNode = currentIsPlayNode;
            layerData.nodeId = currentNodeId;
            layerData.isPlayNDI = currentIsPlayNDI;
            layerData.ndiName = currentNdiName;
            ld = layerData;
            
            
            return ld;
        }

        /// <summary>
        /// Cycles the 4-way sizing policy <c>Original → Stretch → Fit → Fill → Original …</c>.
        /// Wired to the strechToggle button / MIDI.
        /// </summary>
        public void CycleFitMode()
        {
            // Original and any undefined value both advance to Stretch.
            fitMode.Value = fitMode.Value switch
            {
                FitMode.Stretch => FitMode.Fit,
                FitMode.Fit => FitMode.Fill,
                FitMode.Fill => FitMode.Original,
                _ => FitMode.Stretch
            };
        }

        // ---- sizing (4-way): the content is sized relative to the canvas.

        /// <summary>
        /// The whole layer quad size for each sizing policy. <c>Stretch</c> uses the
        /// canvas size, <c>Original</c> the content's own size, <c>Fit</c> scales the
        /// content to fit inside the canvas and <c>Fill</c> scales it to cover the canvas,
        /// both keeping the content's aspect.
        /// </summary>
        public Vector2 ContentQuadSize(int canvasWidth, int canvasHeight)
        {
            // Example: canvas 1920x1080 with content 1280x1024 gives sx = 1.5 and sy = 1.0546875.
            // Fit takes the minimum and gives 1350x1080, fully inside the canvas. Fill takes the
            // maximum and gives 1920x1536, which covers the canvas and overflows vertically.
            FitMode mode = fitMode.Value;

            // With no texture, or one of zero size, every mode falls back to the canvas size.
            if (mode == FitMode.Stretch ||
                contentRenderTexture == null ||
                contentRenderTexture.width <= 0 ||
                contentRenderTexture.height <= 0)
                return new Vector2(canvasWidth, canvasHeight);

            // Uses whatever size the render texture has right now. That is why resolution changes
            // wait a frame before sizing.
            var content = new Vector2(contentRenderTexture.width, contentRenderTexture.height);

            // Original keeps the content's native size.
            if (mode == FitMode.Original) return content;

            // content is a float vector, so these divisions are floating-point even though the
            // canvas sizes are ints.
            float sx = canvasWidth / content.x;
            float sy = canvasHeight / content.y;
            float k = mode == FitMode.Fit ? Mathf.Min(sx, sy) : Mathf.Max(sx, sy);
            return content * k;
        }

        /// <summary>
        /// Recomputes <c>transformAxis.sizeDelta</c> from the chosen policy and the current
        /// canvas size. Runs on mode change, resolution change and after content is rendered.
        /// </summary>
        private void ApplyTransformAxisSize()
        {
            // transformAxis is the quad's RectTransform. Its sizeDelta is set directly in pixels.
            transformAxis.sizeDelta = ContentQuadSize(currentResolutionX.Value, currentResolutionY.Value);
        }

        /// <summary>
        /// Stretch depends only on the canvas size, so it applies at once. The other modes read the
        /// texture size and so wait one frame.
        /// </summary>
        private async UniTaskVoid ApplyTransformAxisSizeAfterResize()
        {
            // Wait a frame so the resized content texture is in place before sizing.
            if (fitMode.Value != FitMode.Stretch)
            {
                await UniTask.DelayFrame(1);
                // Unity's overloaded equality makes this true once the object has been destroyed
                // during the wait.
                if (this == null) return;
            }

            ApplyTransformAxisSize();
        }

        public override void OnDestroy()
        {
            ContentTargetRegistry.Unregister(this);
            // Release frees the GPU memory and Destroy frees the object. Nulling the field makes
            // ContentQuadSize fall back to the canvas size if it is called later.
            if (contentRenderTexture != null)
            {
                contentRenderTexture.Release();
                Destroy(contentRenderTexture);
                contentRenderTexture = null;
            }
            base.OnDestroy();
        }

        public async UniTask RenderContent(PolymorphicContentData contentData)
        {
            // Captured before any await. If another render, a node restore or a stop bumps the
            // counter meanwhile, this call skips its post-render work.
            int generation = ++_renderGeneration;
            // Written before the render completes, so a superseded call briefly shows its own name
            // until the newer call overwrites it.
            currentContentUniqueName = contentData.uniqueName;
            CurrentContent = contentData;   // <- record what's loaded

            // Usage is recorded only for user-initiated loads of stored content. It is skipped for
            // restores, empty names, live sources, placeholder types and names ending in
            // "CustomContent".
            if (!_suppressUsageRecord
                && !string.IsNullOrEmpty(contentData.uniqueName)
                && contentData.contentType != ContentType.Custom
                && contentData.contentType != ContentType.Null
                && contentData.contentType != ContentType.Temp
                && contentData.contentType != ContentType.Node
                && contentData.contentType != ContentType.Spout
                && contentData.contentType != ContentType.NDI
                && !contentData.uniqueName.EndsWith("CustomContent", System.StringComparison.Ordinal))
            {
                // A tracker failure is logged and never blocks rendering. A missing tracker
                // instance is skipped.
                try
                {
                    SymeVex.SemanticSearch.ContentUsageTracker.Instance?.Record(contentData.uniqueName);
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"[Layer] usage record failed: {e.Message}");
                }
            }

            // The player fills the layer's texture. The resolution properties are passed by
            // reference, not as fixed values.
            await contentPlayer.RenderContent(
                contentData,
                contentRenderTexture,
                currentResolutionX,
                currentResolutionY
            );
            // Stale result: leave the quad size and reference fields to the newer call.
            if (generation != _renderGeneration) return;

            // The texture size is final only after the player returns, so the quad is resized
            // here.
            ApplyTransformAxisSize();
            contentRawImage.texture = contentRenderTexture;

            // Spout, Node and NDI content are live sources — never cached.
            // They always resolve to the current source on restore / project reload.
            if (contentData.contentType == ContentType.Spout)
            {
                currentIsPlaySpout = true;
                currentSpoutName = (contentData as ExternalVideoContent).sourceName;
                currentIsPlayNode = false;
                currentNodeId = "";
                currentIsPlayNDI = false;
                currentNdiName = "";
                currentContentDataCachePath = "";
            }
            else if (contentData.contentType == ContentType.Node)
            {
                currentIsPlayNode = true;
                currentNodeId = (contentData as NodeContent).nodeId;
                currentIsPlaySpout = false;
                currentSpoutName = "";
                currentIsPlayNDI = false;
                currentNdiName = "";
                currentContentDataCachePath = "";
            }
            else if (contentData.contentType == ContentType.NDI)
            {
                currentIsPlayNDI = true;
                currentNdiName = (contentData as NDIContent).ndiName;
                currentIsPlaySpout = false;
                currentSpoutName = "";
                currentIsPlayNode = false;
                currentNodeId = "";
                currentContentDataCachePath = "";
            }
            else
            {
                // Only the path is recorded here. Example: uniqueName "clip01" gives the cache
                // folder plus "clip01.json", which RestoreContentFromStateCore later reads back.
                var cachePath = ContentPathManager.contentCacheFolder + contentData.uniqueName + ".json";
                currentContentDataCachePath = cachePath;
                currentIsPlaySpout = false;
                currentSpoutName = "";
                currentIsPlayNode = false;
                currentNodeId = "";
                currentIsPlayNDI = false;
                currentNdiName = "";
            }
        }

        /// <summary>
        /// Leaf layer: there are no children, so every child operation below reports false.
        /// </summary>
        public override bool TryGetChildren(out List<LayerAbstract> layerAbstracts)
        {
            layerAbstracts = null;
            return false;
        }

        public override bool TryAddChild(LayerAbstract layerAbstract)
        {
            return false;
        }

        public override bool TryRemoveChild(LayerAbstract layerAbstract)
        {
            return false;
        }

        public override bool TryInsertChild(int index, LayerAbstract layerAbstract)
        {
            return false;
        }

        public override bool TryRenderContent(PolymorphicContentData contentData)
        {
            // Started without awaiting. Returns true at once, whatever the render's outcome.
            RenderContent(contentData);
            return true;
        }

        public override bool TryStopRenderContent()
        {
            // Bumping the generation makes any render still awaiting discard its results. Clearing
            // currentIsPlayNode below also ends node polling.
            _renderGeneration++;
            currentContentUniqueName = "";
            CurrentContent = null;
            // Stops the players and hands them the layer's texture.
            contentPlayer.StopAllContentPlayer(contentRenderTexture);

            currentContentDataCachePath = "";
            currentIsPlaySpout = false;
            currentSpoutName = "";
            currentIsPlayNode = false;
            currentNodeId = "";
            currentIsPlayNDI = false;
            currentNdiName = "";
            return true;
        }

        public ReactiveProperty<float> GetSpeed()
        {
            // Returns the shared property itself. Subscribers see every change, whether it comes
            // from a player or from SetSpeed.
            return currentCommonSpeed;
        }

        public void SetSpeed(float speed)
        {
            // Spreads to all three controllers through the subscription in SetupEvent.
            currentCommonSpeed.Value = speed;
        }

        public override GameObject GetGameObject()
        {
            return gameObject;
        }

        public ContentPlayer ContentPlayer => contentPlayer;

        // Explicit IContentAssignTarget impl.
        string IContentAssignTarget.ContentTargetId => CurrentGuid;
        /// <summary>
        /// The layer's GUID and name identify it as an assign target.
        /// </summary>
        string IContentAssignTarget.ContentTargetName => CurrentLayerName;
        bool IContentAssignTarget.IsPreviewSelected { get => isPreviewSelect.Value; set => isPreviewSelect.Value = value; }
        void IContentAssignTarget.AssignContent(PolymorphicContentData content)
        {
            // Fire-and-forget: exceptions from the render task are not returned to the assigner.
            RenderContent(content).Forget();
        }
    }
}
