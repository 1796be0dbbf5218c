/*
 * Rasterizes an SVG file into a render texture sized by the global width and height, drawing every
 * element, the elements matched by an Id reference, or one element by index, and reloads when the
 * file's write time changes. Unity's Update drives all the work: it resizes the output, polls the
 * file once per interval (or at once after the file input changes), and redraws only when a dirty
 * flag is set. Input subscriptions and load results never draw directly; they only set fileDirty
 * or drawDirty, so several changes in one frame collapse into one reload and one redraw. Parsed
 * documents come from SvgDocumentCache and are released whenever they are replaced and when the
 * module is destroyed. Count and offsets are emitted only when their values change, and Changed
 * fires after the redraw that follows a new document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using SkiaSharp;
using SymeVex.Content;
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Generator", "SVG Layer",
        "Draw one SVG element (or all) to a texture; reloads when the file changes", 12, "SvgLayer", false, null)]
    public class SvgLayerModule : Module
    {
        /// <summary>
        /// Seconds of unscaled time between write-time checks of the watched file; Poll schedules
        /// the next check from this value.
        /// </summary>
        private const float PollInterval = 1.0f;
        /// <summary>
        /// After this many consecutive failed reads of the same write time, Poll stops retrying
        /// until the file's write time changes, and OnReadFailure logs one error.
        /// </summary>
        private const int FailuresBeforeError = 5;

        /// <summary>
        /// Persisted settings. fitMode is stored as an int and is mapped back through
        /// Enum.IsDefined in Apply, and select values below -1 are raised to -1 there.
        /// </summary>
        [Serializable]
        public class SvgLayerModuleData : PolymorphicModuleData
        {
            public int fitMode;
            public bool centered;

            [PackageDependency(PackageDependencyKind.File)]
            public string file = "";
            public string id = "";
            /// <summary>
            /// -1 means draw every element when no Id is given; 0 and up picks one element by
            /// index.
            /// </summary>
            public int select = -1;
            public string hide = "";
        }

        [InputPort("File", "File", 0)]
        public StringInput fileInput = new StringInput(true);
        [InputPort("Id", "Id", 1)]
        public StringInput idInput = new StringInput(true);
        [InputPort("Select", "Select", 2)]
        public IntInput selectInput = new IntInput(true);
        [InputPort("Hide", "Hide", 3)]
        public StringInput hideInput = new StringInput(true);
        [InputPort("Centered", "Centered", 4)]
        public BoolInput centeredInput = new BoolInput(true);

        [OutputPort("Out", "Out", 0)] public RenderTextureOutput output = new RenderTextureOutput();
        [OutputPort("Count", "Count", 1)] public IntOutput countOutput = new IntOutput();
        [OutputPort("Changed", "Changed", 2)] public TriggerOutput changedOutput = new TriggerOutput();
        [OutputPort("Offset X", "OffsetX", 3)] public FloatOutput offsetXOutput = new FloatOutput();
        [OutputPort("Offset Y", "OffsetY", 4)] public FloatOutput offsetYOutput = new FloatOutput();

        /// <summary>
        /// Fit mode used to build the normalize matrix; any change marks the layer for redraw.
        /// </summary>
        public readonly ReactiveProperty<SvgDocument.FitMode> currentFit = new ReactiveProperty<SvgDocument.FitMode>(SvgDocument.FitMode.Fit);

        [SerializeField] private SvgLayerModuleData layerData;

        /// <summary>
        /// Document acquired from SvgDocumentCache; each replacement releases the previous one
        /// first so that cache acquires and releases stay paired.
        /// </summary>
        private SvgDocument document;
        /// <summary>
        /// Resolved path of the file input; null makes Poll resolve it again, which is what
        /// ResetFile relies on.
        /// </summary>
        private string watchedPath;
        /// <summary>
        /// Write time of the last file contents Load accepted; when a polled write time equals it,
        /// nothing is reloaded.
        /// </summary>
        private DateTime handledWriteTime = DateTime.MinValue;
        /// <summary>
        /// Write time whose failed reads readFailures is counting; a different write time restarts
        /// the count.
        /// </summary>
        private DateTime failedWriteTime = DateTime.MinValue;
        private int readFailures;
        private float nextPollTime;
        /// <summary>
        /// Both flags start true, so the first Update resolves the file and draws once.
        /// </summary>
        private bool fileDirty = true;
        private bool drawDirty = true;

        private SvgRasterizer rasterizer;
        private Texture2D uploadTexture;
        private RenderTexture outputTexture;
        private RenderTexture previewTexture;
        /// <summary>
        /// Bounds of the visible selection in Unity UV space (origin bottom-left), used by
        /// RefreshPreview to zoom; null shows the whole output.
        /// </summary>
        private Rect? focusRect;
        private readonly HashSet<int> selectedIndices = new HashSet<int>();
        private readonly HashSet<int> hiddenIndices = new HashSet<int>();
        /// <summary>
        /// Indices between the lowest and highest selected index that the rasterizer must not draw.
        /// </summary>
        private readonly HashSet<int> skipIndices = new HashSet<int>();
        /// <summary>
        /// -1 can never equal a real element count, and NaN compares unequal to any offset, so the
        /// first values are always published.
        /// </summary>
        private int publishedCount = -1;
        private float publishedOffsetX = float.NaN;
        private float publishedOffsetY = float.NaN;
        /// <summary>
        /// Set when a new document loads; the Changed trigger fires in Update after the redraw, not
        /// inside Load.
        /// </summary>
        private bool changedPending;
        /// <summary>
        /// Set when the preview texture is created or the UI is built, so that Update hands the
        /// texture to the preview container.
        /// </summary>
        private bool previewDirty;

        private string fileStatus;
        private string loadError;
        private string drawStatus;
        private string drawnLabel = "";
        private string hideLabel = "";
        private string positionLabel = "";
        private bool selectedIsInvisible;
        private string loadedAt = "";
        private double lastDrawMilliseconds;
        private Label statusLabel;
        private VisualElement previewContainer;

        public string StatusText => BuildStatus();
        public int ReadFailures => readFailures;
        public double LastDrawMilliseconds => lastDrawMilliseconds;
        /// <summary>
        /// Zero when no document is loaded.
        /// </summary>
        public long DecodedImageBytes => document?.DecodedImageBytes ?? 0;
        public RenderTexture PreviewTexture => previewTexture;

        /// <summary>
        /// Creates fresh data for a new module and pushes its defaults into the inputs.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            layerData = new SvgLayerModuleData { moduleType = ModuleType.Normal, moduleID = id };
            Apply(layerData);
            return layerData;
        }

        /// <summary>
        /// Returns false without touching state when the stored data is not this module's type;
        /// otherwise adopts it as both layerData and moduleData.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast<SvgLayerModuleData>(baseData, rawJson, out var data)) return false;
            layerData = data;
            Apply(layerData);
            moduleData = layerData;
            return true;
        }

        /// <summary>
        /// Copies persisted data into the inputs. Null strings become empty, select is raised to at
        /// least -1, and a fitMode int that names no enum member falls back to the enum default.
        /// </summary>
        private void Apply(SvgLayerModuleData value)
        {
            fileInput.Value = value.file ?? string.Empty;
            idInput.Value = value.id ?? string.Empty;
            selectInput.Value = Mathf.Max(-1, value.select);
            hideInput.Value = value.hide ?? string.Empty;
            centeredInput.Value = value.centered;
            currentFit.Value = Enum.IsDefined(typeof(SvgDocument.FitMode), value.fitMode) ? (SvgDocument.FitMode)value.fitMode : default(SvgDocument.FitMode);
        }

        /// <summary>
        /// Routes input changes to the dirty flags: a file change needs a reload, and every other
        /// input needs only a redraw.
        /// </summary>
        protected override void SetupEvent()
        {
            fileInput.OnStringChanged.Subscribe(_ => fileDirty = true).AddTo(this);
            idInput.OnStringChanged.Subscribe(_ => drawDirty = true).AddTo(this);
            selectInput.OnIntChanged.Subscribe(v =>
            {
                // Values below -1 are written back as -1; for example, -5 becomes -1, which means
                // draw all.
                var clamped = Mathf.Max(-1, v);
                if (clamped != v) selectInput.Value = clamped;
                drawDirty = true;
            }).AddTo(this);
            hideInput.OnStringChanged.Subscribe(_ => drawDirty = true).AddTo(this);
            centeredInput.OnBoolChanged.Subscribe(_ => drawDirty = true).AddTo(this);
            currentFit.Subscribe(_ => drawDirty = true).AddTo(this);
            Apply(layerData);
        }

        private void Update()
        {
            // The output follows the global resolution every frame and is never smaller than 1x1;
            // a size change recreates the texture and forces a redraw.
            var width = Mathf.Max(1, GlobalSettings.Instance.Global_x_width);
            var height = Mathf.Max(1, GlobalSettings.Instance.Global_y_height);
            EnsureOutput(width, height);

            // A file input change drops the old document and polls at once instead of waiting for
            // the next interval.
            if (fileDirty)
            {
                fileDirty = false;
                ResetFile();
                Poll();
            }
            else if (Time.unscaledTime >= nextPollTime)
            {
                Poll();
            }

            // Redraw, preview refresh and the Changed trigger run in this order, so listeners of
            // Changed find the new pixels already in the output.
            if (drawDirty)
            {
                drawDirty = false;
                Redraw();
                RefreshPreview();
                if (changedPending)
                {
                    changedPending = false;
                    changedOutput.OnNext();
                }
            }

            // The preview container exists only after InitCustomUI, so the texture is handed over
            // once both the container and the texture exist.
            if (previewDirty && previewContainer != null)
            {
                previewDirty = false;
                NodePreviewUI.SetTexture(previewContainer, previewTexture);
            }

            UpdateStatus();
        }

        /// <summary>
        /// Forgets everything tied to the previous file, so the next Poll resolves the path again
        /// and loads whatever write time the file has.
        /// </summary>
        private void ResetFile()
        {
            SvgDocumentCache.Release(document);
            document = null;
            watchedPath = null;
            handledWriteTime = DateTime.MinValue;
            failedWriteTime = DateTime.MinValue;
            readFailures = 0;
            fileStatus = null;
            loadError = null;
            loadedAt = "";
            drawDirty = true;
        }

        /// <summary>
        /// The next check is scheduled first, so every early return still waits a full interval.
        /// </summary>
        private void Poll()
        {
            nextPollTime = Time.unscaledTime + PollInterval;

            if (watchedPath == null)
            {
                // A failed resolve returns here with the status text provided by the cache.
                if (!SvgDocumentCache.TryResolveFile(fileInput.Value, out watchedPath, out fileStatus)) return;
            }

            // A missing file keeps the current document, if there is one, and only changes the
            // status text.
            if (!File.Exists(watchedPath))
            {
                fileStatus = document != null ? "ファイルが無い（前回の絵を保持）" : "ファイルが無い";
                return;
            }

            // A reload happens only when the write time differs from the last accepted one; an
            // unchanged file just clears the status.
            var writeTime = File.GetLastWriteTimeUtc(watchedPath);
            if (writeTime == handledWriteTime)
            {
                fileStatus = null;
                return;
            }

            // Once reads of the same write time have failed FailuresBeforeError times, attempts
            // wait for a new write; a new write time passes through, and OnReadFailure restarts
            // the count.
            if (readFailures >= FailuresBeforeError && writeTime == failedWriteTime) return;

            Load(watchedPath, writeTime);
        }

        /// <summary>
        /// Loads through the shared cache. I/O, access and XML errors count as read failures and
        /// leave the current document in place.
        /// </summary>
        private void Load(string path, DateTime polledWriteTime)
        {
            SvgDocument parsed;
            DateTime acquiredWriteTime;
            string acquireError;
            try
            {
                parsed = SvgDocumentCache.Acquire(path, out acquiredWriteTime, out acquireError);
            }
            catch (IOException e) { OnReadFailure(path, polledWriteTime, e); return; }
            catch (UnauthorizedAccessException e) { OnReadFailure(path, polledWriteTime, e); return; }
            catch (XmlException e) { OnReadFailure(path, polledWriteTime, e); return; }

            readFailures = 0;
            // The write time reported by the cache is recorded, not the polled one, so Poll
            // compares against the contents that were actually read.
            handledWriteTime = acquiredWriteTime;
            fileStatus = null;

            // A result with no document still counts as handled, so the same write time is not
            // retried; the old picture is dropped and the cache's error is shown.
            if (parsed == null)
            {
                SvgDocumentCache.Release(document);
                document = null;
                loadError = acquireError;
                drawDirty = true;
                return;
            }

            // The previous document is released before the new one is kept. changedPending makes
            // Update fire Changed after the redraw.
            SvgDocumentCache.Release(document);
            document = parsed;
            loadError = null;
            loadedAt = DateTime.Now.ToString("HH:mm:ss");
            drawDirty = true;
            changedPending = true;
        }

        /// <summary>
        /// Counts consecutive failures per write time. Example: five failed reads at write time T
        /// raise readFailures from 1 to 5, the fifth logs one error and switches to the waiting
        /// status, and a later write time T2 restarts the count at 1.
        /// </summary>
        private void OnReadFailure(string path, DateTime writeTime, Exception e)
        {
            if (writeTime != failedWriteTime)
            {
                readFailures = 0;
                failedWriteTime = writeTime;
            }
            readFailures++;
            if (readFailures == FailuresBeforeError)
                Debug.LogError($"[SvgLayer:{moduleData.guidStr}] SVG ファイルを {FailuresBeforeError} 回続けて読めない: {path}\n{e}");
            fileStatus = readFailures >= FailuresBeforeError
                ? "ファイルを読めない（書き換わるまで待機）"
                : $"読み込み待ち（{readFailures} 回目）";
        }

        /// <summary>
        /// Renders the current selection into the output and rebuilds every status label. A
        /// non-empty Id takes precedence over Select; otherwise Select -1 draws all, and Select 0
        /// or higher draws one element after a range check against the element count. Each early
        /// failure clears the output and, except when Skia is unavailable, resets the offsets to
        /// zero.
        /// </summary>
        private void Redraw()
        {
            drawStatus = null;
            drawnLabel = "";
            hideLabel = "";
            positionLabel = "";
            focusRect = null;
            selectedIsInvisible = false;
            // Count is published before any early return, so it reads 0 when no document is
            // loaded.
            var total = document?.Elements.Count ?? 0;
            PublishCount(total);

            if (document == null)
            {
                PublishOffset(0, 0);
                ClearOutput();
                return;
            }

            selectedIndices.Clear();
            var selectAll = false;
            var refId = (idInput.Value ?? string.Empty).Trim();
            var missing = 0;
            if (refId.Length > 0)
            {
                missing = document.ResolveReferences(refId, false, selectedIndices);
                if (selectedIndices.Count == 0)
                {
                    drawStatus = $"Id '{refId}' が見つからない（id / serif:id、末尾 * で前方一致）";
                    PublishOffset(0, 0);
                    ClearOutput();
                    return;
                }
            }
            else if (selectInput.Value < 0)
            {
                selectAll = true;
            }
            else
            {
                if (selectInput.Value >= total)
                {
                    drawStatus = $"Select {selectInput.Value} は範囲外（0..{total - 1}）";
                    PublishOffset(0, 0);
                    ClearOutput();
                    return;
                }
                selectedIndices.Add(selectInput.Value);
            }

            hiddenIndices.Clear();
            // Hide entries that match nothing are counted separately and shown next to the hidden
            // count.
            var hideMissing = document.ResolveReferences(hideInput.Value, true, hiddenIndices);
            if (hiddenIndices.Count > 0 || hideMissing > 0)
                hideLabel = hideMissing > 0 ? $"Hide {hiddenIndices.Count}（未発見 {hideMissing}）" : $"Hide {hiddenIndices.Count}";

            // The rasterizer is created lazily through SkiaNative.Guarded. A null result, or a
            // failed resize to the output size, reports that Skia is unavailable, clears the
            // output and skips drawing.
            if (rasterizer == null)
                rasterizer = SkiaNative.Guarded(() => new SvgRasterizer());
            if (rasterizer == null || !rasterizer.EnsureSize(outputTexture.width, outputTexture.height))
            {
                drawStatus = "Skia 無し（SVG ノードは使えない）";
                ClearOutput();
                return;
            }

            // The timing covers the normalize matrix, the bounds work, rasterizing and the upload.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // normalize maps document coordinates into 0..1 output space for the chosen fit mode;
            // later positions are read in that space and scaled by the pixel size.
            var normalize = document.NormalizeMatrix(currentFit.Value, outputTexture.width, outputTexture.height);
            SKRect selectionBounds;
            // Offsets are the distance of the selection's center from the output center, using the
            // bounds of every selected element including hidden ones, with Y flipped so that up is
            // positive. Example: a center at (0.7, 0.2) publishes X 0.2 and Y 0.3, and Centered
            // prepends a translation by (-0.2, 0.3) that moves it to (0.5, 0.5).
            if (!selectAll && TryGetSelectionBounds(false, out selectionBounds))
            {
                var visualCenter = normalize.MapPoint(selectionBounds.MidX, selectionBounds.MidY);
                PublishOffset(visualCenter.X - 0.5f, 0.5f - visualCenter.Y);

                if (centeredInput.Value)
                    normalize = SKMatrix.Concat(SKMatrix.CreateTranslation(0.5f - visualCenter.X, 0.5f - visualCenter.Y), normalize);
            }
            else
            {
                PublishOffset(0, 0);
            }

            if (selectAll)
            {
                rasterizer.Draw(document, 0, total - 1, normalize, hiddenIndices);
            }
            else
            {
                // Draws the contiguous index range that spans the selection and skips everything
                // in it that is unselected or hidden. Example: selection {2, 5} with 5 hidden
                // gives the range 2..5 and the skip set {3, 4, 5}.
                var spanMin = int.MaxValue;
                var spanMax = -1;
                skipIndices.Clear();
                foreach (var index in selectedIndices)
                {
                    if (index < spanMin) spanMin = index;
                    if (index > spanMax) spanMax = index;
                }

                for (var i = spanMin; i <= spanMax; i++)
                    if (!selectedIndices.Contains(i) || hiddenIndices.Contains(i))
                        // 選択 Id が離れて並んでいても、間にある要素は前景へ進めない。
                        skipIndices.Add(i);

                rasterizer.Draw(document, spanMin, spanMax, normalize, skipIndices);
            }
            Upload(rasterizer.ReadPixels(), rasterizer.Width, rasterizer.Height);
            lastDrawMilliseconds = stopwatch.Elapsed.TotalMilliseconds;

            if (!selectAll)
            {
                var anyVisible = false;
                foreach (var index in selectedIndices)
                    if (!hiddenIndices.Contains(index)) anyVisible = true;
                // A selection with a visible member that produced no drawn shapes or images is
                // flagged as invisible in the status.
                selectedIsInvisible = anyVisible && rasterizer.DrawnShapes + rasterizer.DrawnImages == 0;

                // Focus and pixel labels use only the visible selected elements.
                if (TryGetSelectionBounds(true, out var geometric))
                {
                    // Skia と Unity は上下だけは定義が違うので変換して渡す。
                    var visualBounds = normalize.MapRect(geometric);
                    // Example: Skia top 0.1 and bottom 0.3 become Unity yMin 0.7 and yMax 0.9.
                    focusRect = Rect.MinMaxRect(
                        visualBounds.Left, 1f - visualBounds.Bottom,
                        visualBounds.Right, 1f - visualBounds.Top);

                    var width = outputTexture.width;
                    var height = outputTexture.height;
                    // Pixel positions are the 0..1 bounds times the output size; for example, left
                    // 0.25 on a 1920-wide output gives x 480.
                    positionLabel = $"位置 x {Mathf.RoundToInt(visualBounds.Left * width)}–{Mathf.RoundToInt(visualBounds.Right * width)} / " +
                        $"y {Mathf.RoundToInt(visualBounds.Top * height)}–{Mathf.RoundToInt(visualBounds.Bottom * height)} px（左上原点）";
                }
            }

            if (selectAll)
            {
                drawnLabel = $"全体 {total} 要素";
            }
            else if (selectedIndices.Count == 1)
            {
                var selected = -1;
                // Takes the only member of the one-element set.
                foreach (var index in selectedIndices) selected = index;
                drawnLabel = $"index {selected}: {ElementName(document.Elements[selected])}";
            }
            else
            {
                drawnLabel = $"Id 一致 {selectedIndices.Count} 要素";
            }
            // Partially resolved Ids still draw; the unfound count replaces the status text.
            if (missing > 0) drawStatus = $"Id の未発見 {missing} 項目";
        }

        /// <summary>
        /// Unions the bounds of the selected elements in document coordinates, optionally skipping
        /// hidden ones. Returns false when no element reports bounds, which callers treat as no
        /// offset or no focus.
        /// </summary>
        private bool TryGetSelectionBounds(bool visibleOnly, out SKRect bounds)
        {
            bounds = SKRect.Empty;
            var hasBounds = false;
            foreach (var index in selectedIndices)
            {
                if (visibleOnly && hiddenIndices.Contains(index)) continue;
                if (!document.TryGetElementBounds(index, out var rect)) continue;
                // 複数 Id がまとまる要素上下端で配置するための外接矩形。
                bounds = hasBounds ? SKRect.Union(bounds, rect) : rect;
                hasBounds = true;
            }
            return hasBounds;
        }

        // NaN センチネルにより、同じ値の再公開を防ぐ。
        private void PublishOffset(float x, float y)
        {
            // Each axis is published independently, so a move along X alone emits only OffsetX.
            if (!Mathf.Approximately(publishedOffsetX, x))
            {
                publishedOffsetX = x;
                offsetXOutput.OnNext(x);
            }
            if (!Mathf.Approximately(publishedOffsetY, y))
            {
                publishedOffsetY = y;
                offsetYOutput.OnNext(y);
            }
        }

        /// <summary>
        /// Uses the id with the serif:id in parentheses when the two differ, otherwise the id,
        /// otherwise the tag name.
        /// </summary>
        private static string ElementName(SvgDocument.Element element)
        {
            if (element.serifId.Length > 0 && element.serifId != element.id)
                return $"{element.id} ({element.serifId})";
            return element.id.Length > 0 ? element.id : $"(id 無し) <{element.tag}>";
        }

        /// <summary>
        /// The upload texture is reused until the rasterizer's size changes. pixels must hold
        /// width*height RGBA32 bytes for LoadRawTextureData, and the result is blitted into the
        /// output render texture.
        /// </summary>
        private void Upload(byte[] pixels, int width, int height)
        {
            if (uploadTexture == null || uploadTexture.width != width || uploadTexture.height != height)
            {
                if (uploadTexture != null) Destroy(uploadTexture);
                uploadTexture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = "SVG Layer Upload" };
                uploadTexture.filterMode = FilterMode.Bilinear;
                uploadTexture.wrapMode = TextureWrapMode.Clamp;
            }
            uploadTexture.LoadRawTextureData(pixels);
            uploadTexture.Apply(false);
            Graphics.Blit(uploadTexture, outputTexture);
        }

        private void RefreshPreview()
        {
            // There is nothing to show before the first output exists.
            if (outputTexture == null) return;

            if (previewTexture == null)
            {
                previewTexture = new RenderTexture(192, 108, 0, RenderTextureFormat.ARGB32) { name = "SVG Layer Preview" };
                previewTexture.filterMode = FilterMode.Bilinear;
                previewTexture.wrapMode = TextureWrapMode.Clamp;
                previewTexture.Create();
                previewDirty = true;
            }

            // プレビューは描画位置から概ね離れないよう左右端を切る。
            var uvScale = Vector2.one;
            var uvOffset = Vector2.zero;
            if (focusRect is { } focus)
            {
                // The crop is the focus rect scaled by 1.4 (each side at least 0.01 in UV), then
                // widened on one axis to match the preview's aspect. Example: a 0.2x0.2 focus on a
                // 1920x1080 output gives previewAspect 1 and a 0.28x0.28 crop centered on the
                // focus and clamped inside 0..1.
                var scaleX = Mathf.Max(focus.width, 0.01f) * 1.4f;
                var scaleY = Mathf.Max(focus.height, 0.01f) * 1.4f;

                // プレビュー比を保って拡大幅を合わせる。
                var previewAspect = (float)previewTexture.width / previewTexture.height * outputTexture.height / outputTexture.width;
                var widthChoice = scaleX / scaleY;
                if (widthChoice < previewAspect) scaleX = scaleY * previewAspect;
                else scaleY = scaleX / previewAspect;

                // The preview zooms only when the crop is smaller than the output on both axes;
                // otherwise it shows the full output.
                if (scaleX < 1f && scaleY < 1f)
                {
                    uvScale = new Vector2(scaleX, scaleY);
                    uvOffset = new Vector2(
                        Mathf.Clamp(focus.center.x - scaleX * 0.5f, 0f, 1f - scaleX),
                        Mathf.Clamp(focus.center.y - scaleY * 0.5f, 0f, 1f - scaleY));
                }
            }
            Graphics.Blit(outputTexture, previewTexture, uvScale, uvOffset);
        }

        /// <summary>
        /// Emits Count only when it differs from the last published count.
        /// </summary>
        private void PublishCount(int count)
        {
            if (publishedCount == count) return;
            publishedCount = count;
            countOutput.OnNext(count);
        }

        /// <summary>
        /// Recreating the output publishes the new texture on Out and forces a redraw, because the
        /// old pixels belonged to the destroyed texture.
        /// </summary>
        private void EnsureOutput(int width, int height)
        {
            if (outputTexture != null && outputTexture.width == width && outputTexture.height == height) return;
            ReleaseOutput();
            outputTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32) { name = "SVG Layer Output" };
            outputTexture.filterMode = FilterMode.Bilinear;
            outputTexture.wrapMode = TextureWrapMode.Clamp;
            outputTexture.Create();
            ClearOutput();
            output.OnNext(outputTexture);
            drawDirty = true;
        }

        private void ClearOutput()
        {
            if (outputTexture == null) return;
            // Clears to transparent through RenderTexture.active, then restores the previous
            // active target.
            var previous = RenderTexture.active;
            RenderTexture.active = outputTexture;
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = previous;
        }

        private void ReleasePreview()
        {
            if (previewTexture == null) return;
            previewTexture.Release();
            Destroy(previewTexture);
            previewTexture = null;
        }

        private void ReleaseOutput()
        {
            if (outputTexture == null) return;
            outputTexture.Release();
            Destroy(outputTexture);
            outputTexture = null;
        }

        private void UpdateStatus()
        {
            // Skipped until InitCustomUI builds the label; the text is assigned only when it
            // changed.
            if (statusLabel == null) return;
            var text = BuildStatus();
            if (statusLabel.text != text) statusLabel.text = text;
        }

        /// <summary>
        /// Without a document, only the file, load and draw messages appear. With one, the element
        /// count, drawn count, timing, hide and position details and the counts of ignored features
        /// come first, followed by the load time and messages.
        /// </summary>
        private string BuildStatus()
        {
            var sb = new System.Text.StringBuilder();
            if (document == null)
            {
                sb.Append(fileStatus ?? loadError ?? "");
                if (drawStatus != null) sb.Append('\n').Append(drawStatus);
                return sb.ToString();
            }

            sb.Append($"要素 {document.Elements.Count}");
            if (rasterizer != null && drawnLabel.Length > 0)
            {
                sb.Append($" / 描画 {rasterizer.DrawnShapes + rasterizer.DrawnImages} ({drawnLabel}) / {lastDrawMilliseconds:F1} ms");
                if (hideLabel.Length > 0) sb.Append(" / ").Append(hideLabel);
                if (positionLabel.Length > 0) sb.Append('\n').Append(positionLabel).Append("（プレビューは要素に寄せて表示）");
                if (selectedIsInvisible) sb.Append('\n').Append("この要素は透明（fill-opacity 0 / 塗りも線も無し）で見える形が無い");
                sb.Append('\n')
                    .Append($"無視: 画像参照なし {rasterizer.MissingImages}, グラデ/パターン {rasterizer.UnsupportedPaints}, ")
                    .Append($"filter {document.FilterCount}, mask {document.MaskCount}, clip {document.ClipPathCount}, text {document.TextCount}");
            }
            if (loadedAt.Length > 0) sb.Append('\n').Append("最終読込 " + loadedAt);
            if (drawStatus != null) sb.Append('\n').Append(drawStatus);
            if (fileStatus != null) sb.Append('\n').Append(fileStatus);
            return sb.ToString();
        }

        /// <summary>
        /// Builds the node UI: a fit dropdown bound to currentFit, a status label and a preview
        /// container. previewDirty makes the next Update attach the preview texture.
        /// </summary>
        public override void InitCustomUI()
        {
            var root = new VisualElement();
            root.AddToClassList("non-draggable-node-ui");
            root.Add(ModuleUIHelper.CreateEnumDropdown(currentFit, this));

            statusLabel = new Label("");
            statusLabel.style.fontSize = 9;
            root.Add(statusLabel);

            previewContainer = NodePreviewUI.CreateContainer(this);
            root.Add(previewContainer);
            previewDirty = true;

            GeneratedNode.AddContent(root);
        }

        /// <summary>
        /// Reapplies the stored data and forces a full reload of the file on the next Update.
        /// </summary>
        public override void RefreshFromData()
        {
            Apply(layerData);
            fileDirty = true;
        }

        /// <summary>
        /// Writes the current input values back into the given data object, which also becomes
        /// layerData.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            layerData = (SvgLayerModuleData)md;
            layerData.file = fileInput.Value ?? string.Empty;
            layerData.id = idInput.Value ?? string.Empty;
            layerData.select = selectInput.Value;
            layerData.fitMode = (int)currentFit.Value;
            layerData.hide = hideInput.Value ?? string.Empty;
            layerData.centered = centeredInput.Value;
            return layerData;
        }

        /// <summary>
        /// Releases the cached document, the rasterizer and the textures, then disposes the inputs
        /// and the fit property.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            SvgDocumentCache.Release(document);
            document = null;
            rasterizer?.Dispose();
            rasterizer = null;
            if (uploadTexture != null) Destroy(uploadTexture);
            ReleaseOutput();
            ReleasePreview();
            fileInput.Dispose();
            idInput.Dispose();
            selectInput.Dispose();
            hideInput.Dispose();
            centeredInput.Dispose();
            currentFit.Dispose();
        }
    }
}
