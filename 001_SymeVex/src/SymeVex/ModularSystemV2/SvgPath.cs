/*
 * Turns an SVG file into polylines for a Path output, rasterizes an SVG document into RGBA bytes,
 * and gates plugin nodes behind a license check. The module sets dirty flags from its input
 * handlers and from changes to the global canvas size. Its per-frame Update reloads the file,
 * rebuilds the path and refreshes the labels, in that order. Rebuilding refills one PathData
 * instance that was pushed to the output once at setup, so downstream readers see the same object
 * change in place. The rasterizer must be sized with EnsureSize before Draw, and ReadPixels
 * returns the buffer filled by the last Draw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using Cysharp.Threading.Tasks;
using UniRx;
using SkiaSharp;
using SymeVex.Content;
using SymeVex.Localization;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// SVG ファイル → Path（<see cref="PathOutput"/>）。
    /// 要素ごとの図形を SVG 全体の正規化行列（Fit / Stretch）で 0..1 へ写し、Detail で平坦化してから
    /// Scale・Pos を加えて <see cref="PathData.Add"/> で積む。
    ///
    /// 動作:
    /// - Select が 0 以上ならその要素だけ、-1 なら全要素を使う。
    /// - 点数が <see cref="MaxPoints"/> を超える図形の手前で打ち切る。
    /// - 画像参照と text は無視する。
    /// </summary>
    [NodeCategory("Path", "SVG Path", "Load an SVG file → Path (lines / outlines)", 3, "SvgPath")]
    public class SvgPathModule : Module
    {
        /// <summary>
        /// Upper bound on flattened points across one rebuild; Rebuild checks the running total
        /// against it before emitting each shape.
        /// </summary>
        public const int MaxPoints = 200000;

        // 一覧の分量。大きな SVG で Inspector の文字列を膨らませない
        private const int MaxListedElements = 200;

        /// <summary>
        /// A file change only raises fileDirty, so the reload happens in the next Update, not
        /// inside the change handler.
        /// </summary>
        [InputPort("File", "File", 0)]
        public StringInput fileInput = new StringInput(hideLabel: true);

        /// <summary>
        /// Kept within 0..1 by Apply and by its change handler; SkPathFlattener.SegmentsFor turns
        /// it into the segment count used for flattening.
        /// </summary>
        [InputPort("Detail", "Detail", 1)]
        public FloatInput detailInput = new FloatInput(hideLabel: true);
        /// <summary>
        /// -1 selects every element and 0 or more selects one element by index; values below -1 are
        /// raised to -1.
        /// </summary>
        [InputPort("Select", "Select", 2)]
        public IntInput selectInput = new IntInput(hideLabel: true);

        /// <summary>
        /// Pos and Scale are applied in Emit after normalization, so changing them needs only a
        /// rebuild, not a reload.
        /// </summary>
        [InputPort("Pos X", "PosX", 3)]
        public FloatInput posXInput = new FloatInput(hideLabel: true);
        [InputPort("Pos Y", "PosY", 4)]
        public FloatInput posYInput = new FloatInput(hideLabel: true);
        [InputPort("Scale", "Scale", 5)]
        public FloatInput scaleInput = new FloatInput(hideLabel: true);

        [OutputPort("Path", "Path", 0)]
        public PathOutput output = new PathOutput();

        /// <summary>
        /// Carries the element count of the loaded document, or 0 when none is loaded, and is sent
        /// through PublishCount.
        /// </summary>
        [OutputPort("Count", "Count", 1)]
        public IntOutput countOutput = new IntOutput();

        /// <summary>
        /// Fit mode for the normalization matrix; the node's dropdown binds to it, and any change
        /// marks the path dirty.
        /// </summary>
        public readonly ReactiveProperty<SvgDocument.FitMode> currentFit = new ReactiveProperty<SvgDocument.FitMode>(SvgDocument.FitMode.Fit);

        /// <summary>
        /// Serialized state of the node; GetDerivedModuleData copies the live input values into it,
        /// and Apply copies them back.
        /// </summary>
        [Serializable]
        public class SvgPathModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Stored as an int; Apply falls back to Fit when the number is not a defined FitMode
            /// value.
            /// </summary>
            public int fitMode;
            public float posX;
            public float posY;

            [PackageDependency(PackageDependencyKind.File)]
            public string file = "";
            public float detail = 0.5f;
            /// <summary>
            /// The default -1 means every element is used.
            /// </summary>
            public int select = -1;
            public float scale = 1f;
        }

        [SerializeField] private SvgPathModuleData svgData;

        /// <summary>
        /// The single PathData given to the output; Rebuild clears and refills it instead of
        /// creating a new one.
        /// </summary>
        private readonly PathData path = new PathData();
        /// <summary>
        /// Reused for every shape; Emit reads its points right after each Flatten call, before the
        /// next shape is flattened.
        /// </summary>
        private readonly SkPathFlattener flattener = new SkPathFlattener();
        /// <summary>
        /// Obtained from SvgDocumentCache and handed back with Release before another file is
        /// loaded and when the module is destroyed.
        /// </summary>
        private SvgDocument document;

        // 読み込み・構築の状態表示
        private string loadStatus;
        /// <summary>
        /// Set by Rebuild for an out-of-range selection or a point overflow, and shown under the
        /// counts in the status label.
        /// </summary>
        private string buildStatus;

        // 要素一覧の文字列（読み込み時に作る）
        private string elementList = "";
        /// <summary>
        /// Created in InitCustomUI; UpdateStatus does nothing while statusLabel is still null.
        /// </summary>
        private UnityEngine.UIElements.Label statusLabel;
        private UnityEngine.UIElements.Label listLabel;
        /// <summary>
        /// Both flags start true, so the first Update loads the file and builds the path.
        /// </summary>
        private bool fileDirty = true;
        private bool dirty = true;

        // 最初の 0 も出せるよう、出力の重複チェックは -1 で始める
        private int publishedCount = -1;
        /// <summary>
        /// Canvas size the current path was built for; starting at 0 makes the first Update record
        /// the real size, which is at least 1.
        /// </summary>
        private int builtWidth;
        private int builtHeight;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // A new node gets the field defaults (detail 0.5, select -1, scale 1), and Apply
            // pushes them into the inputs.
            svgData = new SvgPathModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            Apply(svgData);
            return svgData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // A failed cast leaves svgData and the inputs untouched and reports false to the
            // caller.
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out SvgPathModuleData cast))
                return false;
            svgData = cast;
            Apply(svgData);
            // Also replaces the base moduleData, so both references point at the loaded object.
            moduleData = svgData;
            return true;
        }

        private void Apply(SvgPathModuleData value)
        {
            fileInput.Value = value.file ?? string.Empty;
            // Saved values are clamped on the way in, so detail 1.7 becomes 1 and select -5
            // becomes -1 before anything is built.
            detailInput.Value = Mathf.Clamp01(value.detail);
            selectInput.Value = Mathf.Max(-1, value.select);
            // Enum.IsDefined guards against saved integers that do not name a mode.
            currentFit.Value = Enum.IsDefined(typeof(SvgDocument.FitMode), value.fitMode)
                ? (SvgDocument.FitMode)value.fitMode
                : SvgDocument.FitMode.Fit;
            posXInput.Value = value.posX;
            posYInput.Value = value.posY;
            scaleInput.Value = value.scale;
        }

        protected override void SetupEvent()
        {
            // The handler only sets a flag, so several edits in one frame cause one reload.
            fileInput.OnStringChanged.Subscribe(_ => fileDirty = true).AddTo(this);
            detailInput.OnFloatChanged.Subscribe(v =>
            {
                // Out-of-range values are written back clamped, for example 1.3 becomes 1 and -0.2
                // becomes 0; the path is marked dirty either way.
                float clamped = Mathf.Clamp01(v);
                if (!Mathf.Approximately(clamped, v))
                    detailInput.Value = clamped;
                dirty = true;
            }).AddTo(this);
            selectInput.OnIntChanged.Subscribe(v =>
            {
                int clamped = Mathf.Max(-1, v);
                if (clamped != v)
                    selectInput.Value = clamped;
                dirty = true;
            }).AddTo(this);
            posXInput.OnFloatChanged.Subscribe(_ => dirty = true).AddTo(this);
            posYInput.OnFloatChanged.Subscribe(_ => dirty = true).AddTo(this);
            scaleInput.OnFloatChanged.Subscribe(_ => dirty = true).AddTo(this);
            // A UniRx ReactiveProperty emits its current value on subscribe, so this also sets
            // dirty once during setup.
            currentFit.Subscribe(_ => dirty = true).AddTo(this);
            // Applied after the handlers are attached, so any change events the restored values
            // raise reach them.
            Apply(svgData);
            // The path object is published only here; later rebuilds change it in place without
            // another OnNext.
            output.OnNext(path);
        }

        private void Update()
        {
            GlobalSettings settings = GlobalSettings.Instance;
            // The global size is raised to at least 1, so a zero setting never becomes a zero size
            // here.
            int width = Mathf.Max(1, settings.Global_x_width);
            int height = Mathf.Max(1, settings.Global_y_height);

            // The new size is stored even when no rebuild follows, so a later rebuild or a switch
            // back to Fit uses the current dimensions.
            if (width != builtWidth || height != builtHeight)
            {
                builtWidth = width;
                builtHeight = height;
                // 縦横比を保つ fit だけが非正方形で結果を変える
                if (currentFit.Value == SvgDocument.FitMode.Fit)
                    dirty = true;
            }

            // Loading comes before rebuilding, so the rebuild in the same frame sees the new
            // document; each flag is cleared before its work, so a handler that sets it again
            // schedules another pass.
            if (fileDirty)
            {
                fileDirty = false;
                LoadFile();
                dirty = true;
            }

            if (dirty)
            {
                dirty = false;
                Rebuild();
            }

            // Runs every frame, even without changes, so the labels follow loadStatus, buildStatus
            // and the current selection.
            UpdateStatus();
        }

        private void LoadFile()
        {
            // The previous document goes back to the cache first, so its reference is released
            // even when the new file fails to load.
            SvgDocumentCache.Release(document);
            document = null;
            loadStatus = null;
            elementList = "";

            // On failure TryResolveFile supplies the message through loadStatus, and document
            // stays null.
            if (!SvgDocumentCache.TryResolveFile(fileInput.Value, out string fullPath, out loadStatus))
                return;
            try
            {
                // A null document with a failure message is a handled load error; only the I/O,
                // access and XML exceptions below are caught, and any other exception leaves
                // LoadFile.
                document = SvgDocumentCache.Acquire(fullPath, out _, out string failure);
                if (document == null)
                    loadStatus = failure;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogError($"[SvgPath:{moduleData.guidStr}] SVG ファイルを読めない: {fullPath}\n{e}");
                loadStatus = "ファイルを読めない";
                return;
            }
            catch (XmlException e)
            {
                Debug.LogError($"[SvgPath:{moduleData.guidStr}] SVG を XML として解析できない: {fullPath}\n{e}");
                loadStatus = "SVG を解析できない（XML が壊れている）";
                return;
            }

            // The element list is built once per load, not in the per-frame status update.
            if (document != null)
                elementList = BuildElementList(document);
        }

        /// <summary>
        /// パスを作り直す。要素数を出し、図形ごとに平坦化して点の上限を検査しながら積む
        /// </summary>
        private void Rebuild()
        {
            // Clearing first means every early return leaves an empty path downstream.
            path.Clear();
            buildStatus = null;
            int elementCount = document?.Elements.Count ?? 0;
            // The count is published before the checks, so it is 0 without a document and still
            // correct when the selection is out of range.
            PublishCount(elementCount);
            if (document == null)
                return;

            int selected = selectInput.Value;
            // With 3 elements, Select 5 gives a status naming the range 0..2 and an empty path;
            // with no elements even Select 0 is out of range.
            if (selected >= elementCount)
            {
                buildStatus = $"Select {selected} は範囲外（0..{elementCount - 1}）";
                return;
            }
            int segments = SkPathFlattener.SegmentsFor(detailInput.Value);
            // Uses the built size that Update refreshed earlier in the same frame.
            SKMatrix normalize = document.NormalizeMatrix(currentFit.Value, builtWidth, builtHeight);

            float scale = scaleInput.Value;
            float posX = posXInput.Value;
            float posY = posYInput.Value;

            // Select -1 spans 0..elementCount-1, for example 0..9 for ten elements, and with no
            // elements last is -1 so the loop never runs; a valid index makes first and last
            // equal.
            int first = selected < 0 ? 0 : selected;
            int last = selected < 0 ? elementCount - 1 : selected;

            int total = 0;
            bool overflowed = false;
            for (int i = first; i <= last && !overflowed; i++)
            {
                foreach (SvgDocument.Shape shape in document.Elements[i].shapes)
                {
                    // 図形の座標変換と正規化を掛けた座標系で平坦化する
                    using (SKPath shapePath = new SKPath())
                    {
                        SKPath source = shape.path;
                        // SKMatrix.Concat(normalize, shape.transform) applies the shape's own
                        // transform first and then the normalization.
                        SKMatrix transform = SKMatrix.Concat(normalize, shape.transform);
                        source.Transform(transform, shapePath);
                        // The temporary SKPath is disposed when the using block ends; Emit reads
                        // the points from the flattener, not from this path.
                        flattener.Flatten(shapePath, segments, true);
                    }
                    // 図形の途中では打ち切らない。上限を超えるならこの図形の手前で止める
                    if (total + flattener.PointCount > MaxPoints)
                    {
                        overflowed = true;
                        break;
                    }
                    total += flattener.PointCount;
                    Emit(scale, posX, posY);
                }
            }
            if (overflowed)
            {
                buildStatus = $"点が上限 {MaxPoints:N0} を超えたので打ち切り";
                // path.Count here is the number of polylines kept before the cutoff.
                Debug.LogWarning($"[SvgPath:{moduleData.guidStr}] 点が上限 {MaxPoints} を超えたので打ち切り（{path.Count} 本まで）");
            }
        }

        /// <summary>
        /// 平坦化点の y を 1 ずらし、中心 0.5 を基準に Scale 倍して Pos を足して置く
        /// </summary>
        private void Emit(float scale, float posX, float posY)
        {
            IReadOnlyList<Vector2> points = flattener.Points;
            for (int contour = 0; contour < flattener.ContourCount; contour++)
            {
                // Each contour gets its own new array, so the path keeps arrays that later
                // flattening does not touch.
                int start = flattener.ContourStart(contour);
                int length = flattener.ContourLength(contour);
                Vector2[] line = new Vector2[length];
                for (int i = 0; i < length; i++)
                {
                    Vector2 p = points[start + i];
                    float plotX = p.x;
                    // With scale 2 and pos (0, 0), the flattened point (0.25, -0.5) gives plotY
                    // 0.5, then x = (0.25 - 0.5) * 2 + 0.5 = 0 and y = (0.5 - 0.5) * 2 + 0.5 =
                    // 0.5; a point at the centre stays put for any scale.
                    float plotY = 1f + p.y;
                    line[i] = new Vector2(
                        (plotX - 0.5f) * scale + 0.5f + posX,
                        (plotY - 0.5f) * scale + 0.5f + posY);
                }
                // Whether the polyline is closed comes from the flattener, contour by contour.
                path.Add(line, flattener.IsClosed(contour));
            }
        }

        private void PublishCount(int count)
        {
            // Repeated counts are not sent again, so rebuilding the same document does not re-emit
            // on the Count port.
            if (publishedCount == count)
                return;
            publishedCount = count;
            countOutput.OnNext(count);
        }

        /// <summary>
        /// 要素一覧の文字列を作る（先頭 <see cref="MaxListedElements"/> 件まで）
        /// </summary>
        private static string BuildElementList(SvgDocument source)
        {
            StringBuilder builder = new StringBuilder();
            // With 250 elements the text lists indices 0..199 and ends with a line for the 50 not
            // shown.
            int listed = Math.Min(source.Elements.Count, MaxListedElements);
            for (int i = 0; i < listed; i++)
            {
                SvgDocument.Element element = source.Elements[i];
                if (i > 0)
                    builder.Append('\n');
                builder.Append(i).Append(": ");
                // Elements without an id get a placeholder; hidden takes precedence over
                // image-only when both apply.
                builder.Append(element.id.Length > 0 ? element.id : "(id 無し)");
                builder.Append(" <").Append(element.tag).Append('>');
                if (element.hidden)
                    builder.Append(" 非表示");
                else if (element.shapes.Count == 0 && element.HasImage)
                    builder.Append(" 画像のみ");
            }
            if (source.Elements.Count > listed)
                builder.Append('\n').Append($"…ほか {source.Elements.Count - listed} 件");
            return builder.ToString();
        }

        private void UpdateStatus()
        {
            if (statusLabel == null)
                return;
            string text;
            // When loading failed or nothing is loaded, only the load message is shown, or empty
            // text if there is none.
            if (loadStatus != null || document == null)
            {
                text = loadStatus ?? "";
            }
            else
            {
                StringBuilder builder = new StringBuilder();
                // CountPoints walks every polyline, so this line costs time in proportion to the
                // path size on every frame.
                builder.Append($"要素 {document.Elements.Count} / 線 {path.Count} 本 / 点 {CountPoints():N0}");
                builder.Append('\n').Append($"画像参照 {document.ImageCount} / text {document.TextCount} を無視");
                if (document.InvalidPathCount > 0)
                    builder.Append($" / 壊れた path {document.InvalidPathCount}");
                int selected = selectInput.Value;
                // The selected-element line appears only for a valid index; -1 and out-of-range
                // values add nothing here.
                if (selected >= 0 && selected < document.Elements.Count)
                {
                    SvgDocument.Element element = document.Elements[selected];
                    builder.Append('\n').Append($"Select {selected}: {(element.id.Length > 0 ? element.id : "(id 無し)")} <{element.tag}>");
                }
                if (buildStatus != null)
                    builder.Append('\n').Append(buildStatus);
                text = builder.ToString();
            }
            // Text is assigned only when it differs, so unchanged labels are not touched each
            // frame.
            if (statusLabel.text != text)
                statusLabel.text = text;
            if (listLabel != null && listLabel.text != elementList)
                listLabel.text = elementList;
        }

        private int CountPoints()
        {
            int total = 0;
            foreach (Vector2[] line in path.polylines)
                total += line.Length;
            return total;
        }

        public override void InitCustomUI()
        {
            VisualElement root = new VisualElement();
            root.AddToClassList("non-draggable-node-ui");
            // The dropdown writes into currentFit, whose subscription marks the path dirty.
            root.Add(ModuleUIHelper.CreateEnumDropdown(currentFit, this));

            statusLabel = new Label("");
            statusLabel.style.fontSize = 9;
            root.Add(statusLabel);

            // Collapsed by default because the list can hold up to 200 lines.
            Foldout list = new Foldout { text = "Elements", value = false };
            list.style.fontSize = 9;
            list.AddToClassList("non-draggable-node-ui");
            listLabel = new Label("");
            listLabel.style.fontSize = 9;
            list.Add(listLabel);
            root.Add(list);

            GeneratedNode.AddContent(root);
        }

        public override void RefreshFromData()
        {
            // Reapplies the stored data and forces a reload, since the stored file may differ from
            // the loaded one.
            Apply(svgData);
            fileDirty = true;
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Takes over the passed data object and overwrites it with the live input values,
            // which have already been clamped.
            svgData = (SvgPathModuleData)md;
            svgData.file = fileInput.Value ?? string.Empty;
            svgData.detail = detailInput.Value;
            svgData.select = selectInput.Value;
            svgData.fitMode = (int)currentFit.Value;
            svgData.posX = posXInput.Value;
            svgData.posY = posYInput.Value;
            svgData.scale = scaleInput.Value;
            return svgData;
        }

        protected override void OnModuleDestroy()
        {
            // Hands the document back to the cache before the inputs are disposed.
            SvgDocumentCache.Release(document);
            document = null;
            fileInput.Dispose();
            detailInput.Dispose();
            selectInput.Dispose();
            posXInput.Dispose();
            posYInput.Dispose();
            scaleInput.Dispose();
            this.currentFit.Dispose();
        }
    }

    /// <summary>
    /// <see cref="SvgDocument"/> の図形と埋め込み画像を Skia のビットマップへ描き、RGBA のバイト列として取り出す
    /// プレビュー用のラスタライザ。
    ///
    /// 使い方: <see cref="EnsureSize"/> で寸法を確定 → <see cref="Draw"/> で要素範囲を描く →
    /// <see cref="ReadPixels"/> でバイト列を得る。
    /// </summary>
    internal sealed class SvgRasterizer : IDisposable
    {
        // SKBitmap・SKCanvas は寸法が同じなら Draw のたびに作り直さず、確保済みのバッファを再利用する。
        // 寸法が変わる時だけ作り直す
        private SKBitmap bitmap;
        private SKCanvas canvas;
        /// <summary>
        /// RGBA output buffer of Width * Height * 4 bytes, filled by ReadPixels.
        /// </summary>
        private byte[] pixels;

        public int Width { get; private set; }
        public int Height { get; private set; }

        /// <summary>直近の <see cref="Draw"/> で実際に描いた図形の個数。Diagnostics 用</summary>
        public int DrawnShapes { get; private set; }

        /// <summary>直近の <see cref="Draw"/> で実際に描いた埋め込み画像の個数。Diagnostics 用</summary>
        public int DrawnImages { get; private set; }

        /// <summary>描こうとしたが取得できなかった埋め込み画像の個数。Diagnostics 用</summary>
        public int MissingImages { get; private set; }

        /// <summary>塗り・線が <see cref="SvgDocument.PaintKind.Unsupported"/> だった箇所の延べ数。
        /// 描画はせず、欠落を隠さないためここへ積む。Diagnostics 用</summary>
        public int UnsupportedPaints { get; private set; }

        /// <summary>
        /// 寸法を確保する。寸法が変わらない限り同じビットマップを使い続ける
        /// （作り直しに失敗したら false を返す）
        /// </summary>
        public bool EnsureSize(int width, int height)
        {
            // With an existing bitmap of the same size nothing is reallocated, and the old canvas
            // keeps drawing into it.
            if (bitmap != null && Width == width && Height == height)
                return true;

            // The old bitmap is freed before the new one is tried, so after a failed call Width
            // and Height are 0 and no bitmap is held.
            ReleaseBitmap();
            // A null result from SkiaNative.Guarded is treated as an allocation failure.
            SKBitmap created = SkiaNative.Guarded(() => new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul)));
            if (created == null)
                return false;
            bitmap = created;
            canvas = new SKCanvas(bitmap);
            // For 100 x 50 pixels this is 20,000 bytes, four per pixel in the Rgba8888 layout.
            pixels = new byte[width * height * 4];
            Width = width;
            Height = height;
            return true;
        }

        /// <summary>
        /// One paint is shared by fills, strokes and images; each draw sets the fields it needs,
        /// and stroke settings stay on it between draws.
        /// </summary>
        private readonly SKPaint paint = new SKPaint { IsAntialias = true };

        // 埋め込み画像の拡大縮小は線形補間（ミップマップも線形）
        private static readonly SKSamplingOptions ImageSampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear);

        /// <summary>
        /// 正規化行列（<paramref name="normalize"/>）にピクセルへの変換を前置し、
        /// <paramref name="first"/>..<paramref name="last"/> の要素を描く。
        /// 正規化座標は y 上向きとして、ビットマップの下端を y=0 に置く。
        /// <paramref name="skip"/> に含まれる添字の要素と非表示の要素は描かない
        /// </summary>
        public void Draw(SvgDocument document, int first, int last, SKMatrix normalize, HashSet<int> skip)
        {
            // Counters are reset and the canvas cleared before the argument checks, so an invalid
            // range still yields a transparent image and zero counts; the canvas exists only after
            // EnsureSize has returned true.
            DrawnShapes = 0;
            DrawnImages = 0;
            MissingImages = 0;
            UnsupportedPaints = 0;
            canvas.ResetMatrix();
            canvas.Clear(SKColors.Transparent);
            if (document == null || first < 0 || last < first)
                return;

            // 正規化済み座標（0..1、y 上向き）→ ピクセル
            SKMatrix toPixels = SKMatrix.Concat(SKMatrix.CreateScaleTranslation(Width, -Height, 0f, Height), normalize);
            // last may exceed the element count; the loop stops at the final element instead.
            for (int i = first; i <= last && i < document.Elements.Count; i++)
            {
                if (skip != null && skip.Contains(i))
                    continue;
                DrawElement(document, document.Elements[i], toPixels);
            }

            // Leaves the canvas with an identity matrix for whatever draws next.
            canvas.ResetMatrix();
        }

        // 要素内の図形と埋め込み画像を order の順に描く
        private void DrawElement(SvgDocument document, SvgDocument.Element element, SKMatrix toPixels)
        {
            if (element.hidden)
                return;
            // A shape is chosen only when its order is strictly lower, so ties go to the image:
            // shapes at 0 and 2 with an image at 1 draw shape, image, shape, and a shape and an
            // image both at 3 draw the image first.
            int s = 0, im = 0;
            // 単調な両列のマージ（どちらかが尽きたら残りの列を消化する）
            while (s < element.shapes.Count || im < element.images.Count)
            {
                bool drawShape = im >= element.images.Count || (s < element.shapes.Count
                    && element.shapes[s].order < element.images[im].order);
                if (drawShape)
                    DrawShape(element.shapes[s++], toPixels);
                else
                    DrawImage(document, element.images[im++], toPixels);
            }
        }

        /// <summary>
        /// 図形を描く。塗りは fill が色の時、線は stroke が色かつ線幅 > 0 の時だけ描く
        /// </summary>
        private void DrawShape(SvgDocument.Shape shape, SKMatrix toPixels)
        {
            // The shape transform is applied before toPixels, so strokeWidth below is in the
            // shape's own units and is scaled by this matrix along with the path.
            canvas.SetMatrix(SKMatrix.Concat(toPixels, shape.transform));

            bool drew = false;
            // Unsupported fill and stroke are counted separately, so one shape can add 2 to
            // UnsupportedPaints while drawing nothing.
            if (shape.fillPaint.kind == SvgDocument.PaintKind.Unsupported)
                UnsupportedPaints++;
            if (shape.fillPaint.IsColor)
            {
                // For colour alpha 200, fillOpacity 0.5 and opacity 0.5 the alpha is 200 * 0.25 =
                // 50; a result of 0 skips the draw.
                byte a = Alpha(shape.fillPaint.color, shape.fillOpacity * shape.opacity);
                if (a > 0)
                {
                    paint.Style = SKPaintStyle.Fill;
                    paint.Color = shape.fillPaint.color.WithAlpha(a);
                    canvas.DrawPath(shape.path, paint);
                    drew = true;
                }
            }
            if (shape.strokePaint.kind == SvgDocument.PaintKind.Unsupported)
                UnsupportedPaints++;
            if (shape.strokePaint.IsColor && shape.strokeWidth > 0f)
            {
                byte a = Alpha(shape.strokePaint.color, shape.strokeOpacity * shape.opacity);
                if (a > 0)
                {
                    paint.Style = SKPaintStyle.Stroke;
                    paint.Color = shape.strokePaint.color.WithAlpha(a);
                    paint.StrokeWidth = shape.strokeWidth;
                    paint.StrokeCap = shape.lineCap;
                    paint.StrokeJoin = shape.lineJoin;
                    paint.StrokeMiter = shape.miterLimit;
                    canvas.DrawPath(shape.path, paint);
                    drew = true;
                }
            }
            // A shape counts once, whether its fill, its stroke or both were drawn.
            if (drew)
                DrawnShapes++;
        }

        /// <summary>
        /// 埋め込み画像を描く。寸法が 0 以下の画像は捨てる。画像を取得できなければ描かずに
        /// <see cref="MissingImages"/> に積む。<paramref name="image"/> の不透明度をアルファにして描く
        /// </summary>
        private void DrawImage(SvgDocument document, SvgDocument.ImageRef image, SKMatrix toPixels)
        {
            // Empty images are dropped silently and are not counted as missing.
            if (image.width <= 0f || image.height <= 0f)
                return;

            // 画像の参照元を文書から解決する
            SKImage loaded = document.GetImage(image.source);
            if (loaded == null)
            {
                MissingImages++;
                return;
            }
            // Opacity is clamped to 0..1 before scaling; 0.5 gives 127.5, which Math.Round's
            // default to-even rounding turns into 128.
            byte alpha = (byte)Math.Round(Math.Min(Math.Max(image.opacity, 0f), 1f) * 255f);
            if (alpha == 0)
                return;

            canvas.SetMatrix(SKMatrix.Concat(toPixels, image.transform));
            paint.Style = SKPaintStyle.Fill;
            // White at the computed alpha lets the paint fade the image without tinting it.
            paint.Color = SKColors.White.WithAlpha(alpha);
            canvas.DrawImage(loaded, image.Destination(loaded.Width, loaded.Height), ImageSampling, paint);
            DrawnImages++;
        }

        /// <summary>色のアルファに不透明度 0..1 を掛けて丸めた 8 ビットのアルファ</summary>
        private static byte Alpha(SKColor color, float opacity)
        {
            // Opacity outside 0..1 is clamped, so the result never exceeds the colour's own alpha.
            return (byte)Math.Round(color.Alpha * Math.Min(Math.Max(opacity, 0f), 1f));
        }

        /// <summary>
        /// 直近の <see cref="Draw"/> の結果を RGBA（非乗算アルファ）のバイト列へ取り出す。
        /// 返す配列は呼び出しのたびに再利用される
        /// </summary>
        public byte[] ReadPixels()
        {
            // 行の幅は Width * 4 バイトで、pixels の長さと一致する
            SKImageInfo target = new SKImageInfo(Width, Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            // The managed array is pinned so the garbage collector cannot move it while native
            // code writes through its address; finally removes the pin even if the read throws.
            GCHandle handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                // Needs a bitmap from a successful EnsureSize; the same array is returned each
                // time, so a caller keeping an image across draws needs its own copy.
                using (SKPixmap peek = bitmap.PeekPixels())
                    peek.ReadPixels(target, handle.AddrOfPinnedObject(), Width * 4);
            }
            finally
            {
                handle.Free();
            }
            return pixels;
        }

        /// <summary>ビットマップ・キャンバスと寸法だけを解放する（<see cref="IDisposable.Dispose"/> は <see cref="paint"/> も解放する）</summary>
        private void ReleaseBitmap()
        {
            // The canvas is disposed before the bitmap it draws into.
            canvas?.Dispose();
            canvas = null;
            bitmap?.Dispose();
            bitmap = null;
            pixels = null;
            Width = 0;
            Height = 0;
        }

        public void Dispose()
        {
            ReleaseBitmap();
            // The paint is readonly and is freed only here, so the rasterizer cannot draw again
            // after Dispose.
            paint.Dispose();
        }
    }

    /// <summary>
    /// 公式有料プラグインを必要とするノードの Module 基底クラス
    /// ライセンスが有効化されていない場合は購入ダイアログを表示し、ノードを削除する
    ///
    /// 新しいプラグインノードの追加手順:
    /// 1. 派生クラスを作成し PluginID と PluginName を実装する
    /// 2. SetupEvent() のオーバーライドは不要（自動でゲートされる）
    /// 3. 通常の Module と同じように InitUI() / RefreshFromData() を実装する
    /// </summary>
    public abstract class OfficialPluginModule : Module
    {
        /// <summary>
        /// Captured once in SetupEvent; later license changes do not update it.
        /// </summary>
        private bool isLicensed;

        /// <summary>ライセンスキーのプレフィックス（例: "WebModules"）</summary>
        protected abstract string PluginID { get; }

        /// <summary>ダイアログに表示するプラグイン名</summary>
        protected abstract string PluginName { get; }

        /// <summary>購入ページの URL。派生クラスで上書き可能。</summary>
        protected virtual string PurchaseURL => "https://plugin-shop.example/posts/11342741";

        /// <summary>
        /// Derived classes put their handlers in OnSetupEvent; an override of SetupEvent that does
        /// not call this base skips the check.
        /// </summary>
        protected override void SetupEvent()
        {
            isLicensed = PluginLicense.IsEnabled(PluginID);

            if (!isLicensed)
            {
                // The dialog is not awaited: SetupEvent returns at once and OnSetupEvent is never
                // called, so the node has no handlers while the dialog is open.
                ShowPurchaseDialogAsync().Forget();
                return;
            }

            OnSetupEvent();
        }

        /// <summary>ライセンスが有効な場合のセットアップ処理。ハンドラ登録をここに記述する。</summary>
        protected virtual void OnSetupEvent() { }

        /// <summary>購入ダイアログを表示し、Yes なら URL を開く。いずれの場合もノードを削除する。</summary>
        private async UniTaskVoid ShowPurchaseDialogAsync()
        {
            bool openPurchasePage = await DialogManager.Instance.ShowYesNoAsync(
                Loc.T("This node requires the {0} plugin.\nOpen the purchase page?", PluginName),
                new Vector2(400f, 150f));

            if (openPurchasePage)
                Application.OpenURL(PurchaseURL);

            // Deletion goes through CommandManager after either answer, including No.
            CommandManager.instance.Execute(new DeleteNodeCommand(this));
        }

        /// <summary>ライセンスが有効かどうか。派生クラスから参照できる。</summary>
        protected bool IsLicensed => isLicensed;
    }
}
