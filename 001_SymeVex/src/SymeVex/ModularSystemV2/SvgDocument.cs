/*
 * Turns SVG text into a flat list of top-level Elements. Each Element holds the paths, fully
 * resolved paint and image placements found under one direct child of the root. Parse loads the
 * XML, and Build indexes ids before walking each renderable root child through Collect. Collect
 * threads a cumulative matrix and a Cascade of inherited presentation values into shape, <use>,
 * image and container handling. Pixel data is decoded lazily by GetImage into ImageSource objects
 * shared per <image> node, and ReleaseDecodedImages returns it. Afterwards, Viewport with
 * NormalizeMatrix maps content to a unit square, ResolveReferences and FindElement pick elements
 * by id or index, and Dispose frees paths and images.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using SkiaSharp;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Owns the SKPath of every collected Shape and the decoded SKImage of every ImageSource, and
    /// Dispose releases both.
    /// </summary>
    public sealed class SvgDocument : IDisposable
    {
        /// <summary>
        /// Used by NormalizeMatrix: Fit keeps the viewport's aspect ratio in output pixels and
        /// centres it, while Stretch scales each axis on its own.
        /// </summary>
        public enum FitMode
        {
            Fit,
            Stretch
        }

        /// <summary>
        /// A default Paint has kind None, because None is the first enum member. color carries
        /// meaning only when IsColor is true.
        /// </summary>
        public struct Paint
        {
            public PaintKind kind;
            public SKColor color;

            public bool IsColor => kind == PaintKind.Color;
        }

        /// <summary>
        /// Unsupported covers a url() paint with no usable fallback and any colour text
        /// TryParseColor rejects. It stays separate from an explicit none.
        /// </summary>
        public enum PaintKind
        {
            None,
            Color,
            Unsupported
        }

        /// <summary>
        /// One drawable path with its style already resolved through the Cascade; every field is
        /// filled in AddShape.
        /// </summary>
        public sealed class Shape
        {
            public string tag;
            public SKPath path;
            public SKMatrix transform;       // 親から累積した座標変換
            public string fill;              // 解決済みの生の値（読み取り時の判定に使う）
            public string stroke;
            public string style;
            public Paint fillPaint;
            public Paint strokePaint;
            public float fillOpacity = 1f;   // style も <use> も解決済み
            public float strokeOpacity = 1f;
            /// <summary>
            /// AddShape clamps the parsed stroke width to at least 0.
            /// </summary>
            public float strokeWidth = 1f;
            /// <summary>
            /// AddShape clamps the parsed miter limit to at least 1.
            /// </summary>
            public float miterLimit = 4f;
            public SKStrokeCap lineCap = SKStrokeCap.Butt;
            public SKStrokeJoin lineJoin = SKStrokeJoin.Miter;
            public float opacity = 1f;      // style も <use> も解決済み
            public int order;                // 構造木の中の出現順（<use> の前後関係も含め元の並べ方に戻す）
        }

        // 画像の実体。同じファイルを使う <use> が何個あっても、ここだけがデコードされる
        public sealed class ImageSource
        {
            public string id;                // SVGの属性 id
            public string href;              // SVGに書かれた参照先そのまま
            /// <summary>
            /// Stays null until GetImage succeeds, and is set back to null by ReleaseDecodedImages.
            /// </summary>
            internal SKImage image;
            /// <summary>
            /// Set as soon as GetImage tries to load, so a failed load is not retried until
            /// ReleaseDecodedImages clears it.
            /// </summary>
            internal bool resolved;

            /// <summary>
            /// Is true only after a load attempt has failed; before the first GetImage call it is
            /// false even when the file does not exist.
            /// </summary>
            public bool Missing => resolved && image == null;
        }

        // SVG の <image> 要素 1 個
        public sealed class ImageRef
        {
            /// <summary>
            /// x, y, width and height come from Length, so percentage values arrive here as 0.
            /// </summary>
            public string id;
            public string href;
            public float x, y, width, height;
            public SKMatrix transform;       // 親から累積した座標変換
            public ImageSource source;
            public bool stretch;             // preserveAspectRatio が none
            public float opacity = 1f;       // style も <use> も解決済み
            public int order;

            /// <summary>
            /// With stretch off, the image is scaled uniformly to fit inside the box and centred.
            /// For a box at (0,0) sized 100×50 and a 200×200 image: scale = min(0.5, 0.25) = 0.25,
            /// the drawn size is 50×50, left = 25 and top = 0, giving (25,0,75,50).
            /// </summary>
            public SKRect Destination(int imageWidth, int imageHeight)
            {
                SKRect rect = new SKRect(x, y, x + width, y + height);
                // When the image size is unknown (zero or negative), the whole box is returned,
                // just as for stretch.
                if (stretch || imageWidth <= 0 || imageHeight <= 0)
                    return rect;
                // none 以外は全て meet 相当に配置する（slice は未対応）
                float scale = Math.Min(width / imageWidth, height / (float)imageHeight);
                float drawWidth = imageWidth * scale;
                float drawHeight = imageHeight * scale;
                float left = x + (width - drawWidth) * 0.5f;
                float top = y + (height - drawHeight) * 0.5f;
                return new SKRect(left, top, left + drawWidth, top + drawHeight);
            }
        }

        /// <summary>
        /// One entry per direct renderable child of the root. index equals its position in
        /// Elements, and hidden children still get an entry (with no shapes or images) so indices
        /// follow document order.
        /// </summary>
        public sealed class Element
        {
            public int index;
            public string id;
            public string serifId;
            public string tag;
            public readonly List<Shape> shapes = new List<Shape>();
            public readonly List<ImageRef> images = new List<ImageRef>();
            public SKMatrix transform;
            public bool hidden;
            /// <summary>
            /// Shared counter that stamps order on both shapes and images, so the two lists can be
            /// merged back into source order.
            /// </summary>
            internal int drawCount;

            public bool HasImage => images.Count > 0;
        }

        private readonly List<Element> elements = new List<Element>();
        /// <summary>
        /// Filled by IndexIds, keeping the first element for a duplicate id. It is cleared at the
        /// end of Build, so &lt;use&gt; resolution is possible only during construction.
        /// </summary>
        private readonly Dictionary<string, XmlElement> byId = new Dictionary<string, XmlElement>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the &lt;use&gt; targets currently being expanded. A target met again inside its
        /// own expansion is skipped, which stops reference cycles.
        /// </summary>
        private readonly HashSet<XmlElement> useStack = new HashSet<XmlElement>();
        private readonly List<ImageSource> imageSources = new List<ImageSource>();
        /// <summary>
        /// Keyed by the &lt;image&gt; XML node, so one node reached several times through
        /// &lt;use&gt; shares a single ImageSource and is decoded once.
        /// </summary>
        private readonly Dictionary<XmlElement, ImageSource> sourceByElement = new Dictionary<XmlElement, ImageSource>();
        public IReadOnlyList<Element> Elements => elements;

        private const string SvgNamespace = "http://www.w3.org/2000/svg";
        private const string XlinkNamespace = "http://www.w3.org/1999/xlink";
        private const string SerifNamespace = "http://www.serif.com/";
        /// <summary>
        /// Maximum nesting of &lt;use&gt; expansions; deeper references are dropped silently.
        /// </summary>
        private const int MaxUseDepth = 32;
        /// <summary>
        /// Matches signed decimals with an optional exponent and ignores anything around them. For
        /// example, "10px" yields 10, "1e-3" yields 0.001, and "1.5.5" yields 1.5 and then .5.
        /// </summary>
        private static readonly Regex NumberPattern = new Regex(@"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?", RegexOptions.Compiled);
        /// <summary>
        /// Captures a function name and its raw argument text. Separators between functions, such
        /// as commas, fall outside the matches and are ignored.
        /// </summary>
        private static readonly Regex TransformPattern = new Regex(@"([A-Za-z]+)\s*\(([^)]*)\)", RegexOptions.Compiled);

        /// <summary>
        /// Inherited presentation values kept as raw strings, where null means no ancestor set
        /// them. opacity is a running float product, because it multiplies down the tree instead of
        /// replacing.
        /// </summary>
        private struct Cascade
        {
            public string fill;
            public string stroke;
            public string color;
            public string fillOpacity;
            public string strokeOpacity;
            public string strokeWidth;
            public string lineCap;
            public string lineJoin;
            public string miterLimit;
            public string fillRule;
            public float opacity;
        }

        /// <summary>
        /// Looked up case-insensitively by TryParseColor. A name outside this table makes the paint
        /// Unsupported, and "transparent" gives alpha 0.
        /// </summary>
        private static readonly Dictionary<string, SKColor> NamedColors = new Dictionary<string, SKColor>(StringComparer.OrdinalIgnoreCase)
        {
            { "black", new SKColor(0, 0, 0) },
            { "white", new SKColor(255, 255, 255) },
            { "red", new SKColor(255, 0, 0) },
            { "green", new SKColor(0, 128, 0) },
            { "lime", new SKColor(0, 255, 0) },
            { "blue", new SKColor(0, 0, 255) },
            { "yellow", new SKColor(255, 255, 0) },
            { "cyan", new SKColor(0, 255, 255) },
            { "aqua", new SKColor(0, 255, 255) },
            { "magenta", new SKColor(255, 0, 255) },
            { "fuchsia", new SKColor(255, 0, 255) },
            { "gray", new SKColor(128, 128, 128) },
            { "grey", new SKColor(128, 128, 128) },
            { "silver", new SKColor(192, 192, 192) },
            { "darkgray", new SKColor(169, 169, 169) },
            { "darkgrey", new SKColor(169, 169, 169) },
            { "lightgray", new SKColor(211, 211, 211) },
            { "lightgrey", new SKColor(211, 211, 211) },
            { "maroon", new SKColor(128, 0, 0) },
            { "olive", new SKColor(128, 128, 0) },
            { "teal", new SKColor(0, 128, 128) },
            { "navy", new SKColor(0, 0, 128) },
            { "purple", new SKColor(128, 0, 128) },
            { "orange", new SKColor(255, 165, 0) },
            { "pink", new SKColor(255, 192, 203) },
            { "brown", new SKColor(165, 42, 42) },
            { "gold", new SKColor(255, 215, 0) },
            { "transparent", new SKColor(0, 0, 0, 0) }
        };

        /// <summary>
        /// Assigned at the end of Build by ResolveViewport; it is never empty, because the last
        /// fallback is the unit rectangle.
        /// </summary>
        public SKRect Viewport { get; private set; }

        /// <summary>表示順列へ残った画像要素。読めるかは別で、描画部が区別する</summary>
        public int ImageCount { get; private set; }
        /// <summary>表示順列へ残った <text>。位置・改行・レイアウトは未対応のため、黙って消さず数える</summary>
        public int TextCount { get; private set; }
        /// <summary>
        /// Like TextCount and ImageCount, this grows once per visit. An element reached through
        /// several &lt;use&gt; references is counted several times.
        /// </summary>
        public int FilterCount { get; private set; }
        public int MaskCount { get; private set; }
        public int ClipPathCount { get; private set; }

        /// <summary>SVG から相対参照された画像を探すフォルダ。依存ファイルがある場所（設計書 9 章）</summary>
        public string BaseDirectory { get; internal set; }

        /// <summary>デコード済み画像の推定バイト数（幅×高さ×4 の合計）</summary>
        public long DecodedImageBytes { get; private set; }

        /// <summary>デコードした実体。描画を終えたら <see cref="ReleaseDecodedImages"/> で返す</summary>
        public IReadOnlyList<ImageSource> ImageSources => imageSources;

        /// <summary>d を SKPath.ParseSvgPathData が受け付けず捨てた数（設計書 9 章の「読み込み失敗」）</summary>
        public int InvalidPathCount { get; private set; }

        /// <summary>
        /// error is set, and null returned, only when the root is not &lt;svg&gt;. Malformed XML,
        /// including a null or empty string (read as empty text), surfaces as the XmlException
        /// thrown by Load. DTDs are ignored and no resolver is given, so no external entities or
        /// documents are fetched.
        /// </summary>
        public static SvgDocument Parse(string xml, out string error)
        {
            error = null;
            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null
            };
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(new StringReader(xml ?? string.Empty), settings))
            {
                doc.Load(reader);
            }
            XmlElement root = doc.DocumentElement;
            if (root == null || root.LocalName != "svg")
            {
                error = "SVG ではない（ルートが <svg> でない）";
                return null;
            }
            SvgDocument result = new SvgDocument();
            result.Build(root);
            return result;
        }

        /// <summary>
        /// The order matters. Ids must be indexed before Collect, because &lt;use&gt; looks targets
        /// up in byId. The viewport is resolved last, because its final fallback unions the shapes
        /// collected here.
        /// </summary>
        private void Build(XmlElement root)
        {
            IndexIds(root);
            // The root's own presentation attributes, such as fill or opacity, are resolved once
            // and become what every top-level child inherits. The root's transform is not applied.
            Cascade rootStyle = Resolve(root, new Cascade { opacity = 1f });
            foreach (XmlNode node in root.ChildNodes)
            {
                XmlElement child = node as XmlElement;
                // Root children in a foreign namespace, or of a non-rendering kind such as defs or
                // symbol, get no Element, so indices count only renderable children.
                if (child == null || !IsSvgElement(child) || IsNonRendering(child.LocalName))
                    continue;
                Element part = new Element
                {
                    index = elements.Count,
                    id = ElementId(child),
                    serifId = child.GetAttribute("id", SerifNamespace),
                    tag = child.LocalName,
                    transform = ParseTransform(child.GetAttribute("transform")),
                    hidden = IsHidden(child)
                };
                elements.Add(part);
                if (part.hidden)
                    continue;
                // Collect reapplies the child's own transform attribute, so each shape matrix
                // already includes what part.transform records.
                Collect(child, SKMatrix.CreateIdentity(), part, rootStyle, 0);
            }
            Viewport = ResolveViewport(root);
            // 構築が済んだので、ここで手放す（以降は ImageSources だけが残る）
            byId.Clear();
            useStack.Clear();
            sourceByElement.Clear();
        }

        /// <summary>
        /// Iterative pre-order walk that pushes children in reverse, so nodes pop in document order
        /// and the first occurrence of an id wins. It visits every element, including those in defs
        /// and in foreign namespaces.
        /// </summary>
        private void IndexIds(XmlElement root)
        {
            Stack<XmlElement> stack = new Stack<XmlElement>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                XmlElement node = stack.Pop();
                string id = node.GetAttribute("id");
                if (id.Length > 0 && !byId.ContainsKey(id))
                    byId[id] = node;
                for (int i = node.ChildNodes.Count - 1; i >= 0; i--)
                {
                    XmlElement child = node.ChildNodes[i] as XmlElement;
                    if (child != null)
                        stack.Push(child);
                }
            }
        }

        /// <summary>
        /// Recursive walk under one top-level Element. A hidden element prunes its whole subtree.
        /// Its transform is concatenated after the parent's (parent · local), so points pass
        /// through the local transform first. Tags not listed below, including defs, symbol or
        /// gradients met below the root, end the walk for their subtree.
        /// </summary>
        private void Collect(XmlElement element, SKMatrix parent, Element owner, Cascade inherited, int useDepth)
        {
            if (!IsSvgElement(element) || IsHidden(element))
                return;
            SKMatrix matrix = SKMatrix.Concat(parent, ParseTransform(element.GetAttribute("transform")));
            Cascade style = Resolve(element, inherited);
            // Counted before dispatch, so containers such as <g> with a filter, mask or clip-path
            // are included.
            CountUnsupported(element);

            switch (element.LocalName)
            {
                case "g":
                case "a":
                case "switch":
                // A nested <svg> is treated as a plain group: only its transform and presentation
                // attributes are taken.
                case "svg":
                    CollectChildren(element, matrix, owner, style, useDepth);
                    return;
                case "path":
                case "rect":
                case "circle":
                case "ellipse":
                case "line":
                case "polyline":
                case "polygon":
                {
                    SKPath path = BuildShapePath(element);
                    if (path != null)
                        AddShape(element, path, matrix, owner, style);
                    return;
                }
                case "use":
                    CollectUse(element, matrix, owner, style, useDepth);
                    return;
                case "image":
                    AddImage(element, matrix, owner, style);
                    return;
                case "text":
                    TextCount++;
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Every child gets the same matrix and Cascade, and children are visited in document
        /// order, so drawCount follows the source order.
        /// </summary>
        private void CollectChildren(XmlElement element, SKMatrix matrix, Element owner, Cascade style, int useDepth)
        {
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement child = node as XmlElement;
                if (child != null)
                    Collect(child, matrix, owner, style, useDepth);
            }
        }

        /// <summary>
        /// Only same-document fragment references ("#id") are followed, with xlink:href taking
        /// priority over plain href; "#" alone fails the length check. An unknown id, depth
        /// MaxUseDepth or a target already being expanded makes the &lt;use&gt; produce nothing.
        /// </summary>
        private void CollectUse(XmlElement use, SKMatrix matrix, Element owner, Cascade style, int useDepth)
        {
            string href = use.GetAttribute("href", XlinkNamespace);
            if (href.Length == 0)
                href = use.GetAttribute("href");
            if (href.Length < 2 || href[0] != '#')
                return;
            XmlElement target;
            if (!byId.TryGetValue(href.Substring(1), out target))
                return;
            if (useDepth >= MaxUseDepth || useStack.Contains(target))
                return;
            // The <use> x/y offset goes after the use's own transform, which matrix already
            // includes. With transform="scale(2)" and x="5", a target point p lands at 2·(p+5).
            SKMatrix translated = SKMatrix.Concat(matrix, SKMatrix.CreateTranslation(Length(use, "x"), Length(use, "y")));
            useStack.Add(target);
            try
            {
                if (target.LocalName == "symbol")
                {
                    // symbol は <use> から参照されたときだけ描かれる。属性は <use> 側から受け継ぐ
                    if (!IsHidden(target))
                        CollectChildren(target, translated, owner, Resolve(target, style), useDepth + 1);
                    return;
                }
                // Any other target, including one inside defs, goes through Collect. It inherits
                // style from the <use> rather than from its original parent, and its own transform
                // still applies.
                Collect(target, translated, owner, style, useDepth + 1);
            }
            finally
            {
                // Removing the target in finally means a sibling <use> pointing at the same target
                // later is not mistaken for a cycle.
                useStack.Remove(target);
            }
        }

        private void AddShape(XmlElement element, SKPath path, SKMatrix matrix, Element owner, Cascade style)
        {
            // Only the exact trimmed value "evenodd" selects even-odd filling; any other value, or
            // none, leaves nonzero winding.
            path.FillType = style.fillRule != null && style.fillRule.Trim() == "evenodd"
                ? SKPathFillType.EvenOdd
                : SKPathFillType.Winding;
            // Without any fill value the shape fills black, and without a stroke value it is not
            // stroked, through ParsePaint's fallback argument. The style field keeps only this
            // element's own style attribute, not inherited ones.
            owner.shapes.Add(new Shape
            {
                tag = element.LocalName,
                path = path,
                transform = matrix,
                fill = style.fill,
                stroke = style.stroke,
                style = element.GetAttribute("style"),
                fillPaint = ParsePaint(style.fill, style.color, PaintKind.Color),
                strokePaint = ParsePaint(style.stroke, style.color, PaintKind.None),
                fillOpacity = ParseUnit(style.fillOpacity, 1f),
                strokeOpacity = ParseUnit(style.strokeOpacity, 1f),
                strokeWidth = style.strokeWidth == null ? 1f : Math.Max(0f, FirstNumber(style.strokeWidth)),
                miterLimit = style.miterLimit == null ? 4f : Math.Max(1f, FirstNumber(style.miterLimit)),
                lineCap = ParseLineCap(style.lineCap),
                lineJoin = ParseLineJoin(style.lineJoin),
                opacity = style.opacity,
                order = owner.drawCount++
            });
        }

        /// <summary>
        /// Counts and records one placement per visit while reusing the ImageSource of the same
        /// &lt;image&gt; node. Only opacity is taken from the Cascade.
        /// </summary>
        private void AddImage(XmlElement image, SKMatrix matrix, Element owner, Cascade style)
        {
            ImageCount++;
            ImageSource source;
            if (!sourceByElement.TryGetValue(image, out source))
            {
                string href = image.GetAttribute("href", XlinkNamespace);
                if (href.Length == 0)
                    href = image.GetAttribute("href");
                source = new ImageSource
                {
                    id = image.GetAttribute("id"),
                    href = href
                };
                sourceByElement[image] = source;
                imageSources.Add(source);
            }
            string ratio = image.GetAttribute("preserveAspectRatio").Trim();
            owner.images.Add(new ImageRef
            {
                id = source.id,
                href = source.href,
                x = Length(image, "x"),
                y = Length(image, "y"),
                width = Length(image, "width"),
                height = Length(image, "height"),
                transform = matrix,
                source = source,
                stretch = ratio.StartsWith("none", StringComparison.Ordinal),
                opacity = style.opacity,
                order = owner.drawCount++
            });
        }

        /// <summary>同じファイルを使う要素が何個あっても、実体は一度だけ取り込む</summary>
        public SKImage GetImage(ImageSource source)
        {
            // resolved is set before loading, so a missing file or undecodable data returns null
            // now and on every later call until ReleaseDecodedImages resets it.
            if (source == null)
                return null;
            if (source.resolved)
                return source.image;
            source.resolved = true;
            byte[] bytes = LoadImageData(source.href);
            if (bytes == null)
                return null;
            using (SKBitmap bitmap = SKBitmap.Decode(bytes))
            {
                if (bitmap == null)
                    return null;
                source.image = SKImage.FromBitmap(bitmap);
            }
            // The estimate assumes 4 bytes per pixel: a 1000×500 image adds 2,000,000.
            if (source.image != null)
                DecodedImageBytes += (long)source.image.Width * source.image.Height * 4L;
            return source.image;
        }

        /// <summary>描画して PNG にした後の呼び出しで使う。表示部品が保持する SVG の実体は残る</summary>
        public void ReleaseDecodedImages()
        {
            // resolved is reset as well, so a later GetImage decodes the image again. The
            // ImageSource objects stay, so ImageRef.source remains valid.
            foreach (ImageSource source in imageSources)
            {
                source.image?.Dispose();
                source.image = null;
                source.resolved = false;
            }
            DecodedImageBytes = 0L;
        }

        /// <summary>
        /// Returns null instead of throwing for an empty href, an unsupported data URI, a bad path,
        /// a relative path with no BaseDirectory, or a missing file. Read failures from IO or
        /// permissions are logged through Unity before returning null.
        /// </summary>
        private byte[] LoadImageData(string href)
        {
            if (string.IsNullOrEmpty(href))
                return null;
            if (href.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                int comma = href.IndexOf(',');
                if (comma < 0)
                    return null;
                if (!href.Substring(5, comma - 5).EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
                    return null; // URL エンコードされた data URI は Convert.FromBase64 が通らない
                ReadOnlySpan<char> data = href.AsSpan(comma + 1);
                // An upper bound on the decoded size: 8 base64 characters give a buffer of 8·3/4+3
                // = 9 bytes, while at most 6 are written. Resize then trims the buffer to the byte
                // count actually written.
                byte[] bytes = new byte[data.Length * 3 / 4 + 3];
                return Convert.TryFromBase64Chars(data, bytes, out int written)
                    ? Resize(bytes, written)
                    : null;
            }
            string path = href;
            if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                path = path.Substring(7);
            path = Uri.UnescapeDataString(path);
            // パスに使えない文字を含むなら読み込まない
            if (path.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
                return null;
            if (!System.IO.Path.IsPathRooted(path))
            {
                if (string.IsNullOrEmpty(BaseDirectory))
                    return null;
                path = System.IO.Path.Combine(BaseDirectory, path);
            }
            if (!File.Exists(path))
                return null;
            try
            {
                return File.ReadAllBytes(path);
            }
            catch (IOException ex)
            {
                UnityEngine.Debug.LogError($"[SvgDocument] SVG が参照する画像を読めない: {path}\n{ex}");
                return null;
            }
            catch (UnauthorizedAccessException ex)
            {
                UnityEngine.Debug.LogError($"[SvgDocument] SVG が参照する画像を読めない: {path}\n{ex}");
                return null;
            }
        }

        /// <summary>
        /// Array.Resize allocates an array of the new length and copies the prefix. The returned
        /// array is that new one.
        /// </summary>
        private static byte[] Resize(byte[] bytes, int length)
        {
            Array.Resize(ref bytes, length);
            return bytes;
        }

        /// <summary>
        /// Each property starts from the parent's value and is replaced only when this element
        /// declares it and the value is not "inherit". opacity multiplies instead: a group at 0.5
        /// around a child at 0.5 gives the shape 0.25.
        /// </summary>
        private static Cascade Resolve(XmlElement element, Cascade parent)
        {
            Cascade style = parent;
            style.fill = Inherit(element, "fill", parent.fill);
            style.stroke = Inherit(element, "stroke", parent.stroke);
            style.color = Inherit(element, "color", parent.color);
            style.fillOpacity = Inherit(element, "fill-opacity", parent.fillOpacity);
            style.strokeOpacity = Inherit(element, "stroke-opacity", parent.strokeOpacity);
            style.strokeWidth = Inherit(element, "stroke-width", parent.strokeWidth);
            style.lineCap = Inherit(element, "stroke-linecap", parent.lineCap);
            style.lineJoin = Inherit(element, "stroke-linejoin", parent.lineJoin);
            style.miterLimit = Inherit(element, "stroke-miterlimit", parent.miterLimit);
            style.fillRule = Inherit(element, "fill-rule", parent.fillRule);
            string opacity = Presentation(element, "opacity");
            if (opacity != null)
                style.opacity *= ParseUnit(opacity, 1f);
            return style;
        }

        /// <summary>
        /// An attribute that is present but empty returns "" here and replaces the parent's value.
        /// A paint then becomes Unsupported, because TryParseColor rejects an empty string.
        /// </summary>
        private static string Inherit(XmlElement element, string name, string parentValue)
        {
            string value = Presentation(element, name);
            return value != null && value.Trim() != "inherit" ? value : parentValue;
        }

        /// <summary>
        /// Values that are blank or exactly "none" do not count.
        /// </summary>
        private void CountUnsupported(XmlElement element)
        {
            if (IsSet(Presentation(element, "filter")))
                FilterCount++;
            if (IsSet(Presentation(element, "mask")))
                MaskCount++;
            if (IsSet(Presentation(element, "clip-path")))
                ClipPathCount++;
        }

        private static bool IsSet(string value)
        {
            return value != null && value.Trim().Length > 0 && value.Trim() != "none";
        }

        /// <summary>
        /// Keywords are compared exactly, so "None" goes on to the name lookup and comes back
        /// Unsupported. For example, "url(#g) red" yields red, "url(#g) none" yields None, and
        /// "url(#g)" alone yields Unsupported.
        /// </summary>
        private static Paint ParsePaint(string raw, string currentColor, PaintKind fallback)
        {
            if (raw == null)
                return fallback == PaintKind.Color
                    ? new Paint { kind = PaintKind.Color, color = SKColors.Black }
                    : new Paint { kind = PaintKind.None };
            string value = raw.Trim();
            if (value == "none")
                return new Paint { kind = PaintKind.None };
            if (value.StartsWith("url(", StringComparison.Ordinal))
            {
                // url() 自体は未対応。後ろに代替色があればそれを使い、無ければ黙って黒く塗らない
                int end = value.IndexOf(')');
                string remainder = end < 0 ? string.Empty : value.Substring(end + 1).Trim();
                if (remainder.Length == 0 || remainder.StartsWith("url(", StringComparison.Ordinal))
                    return new Paint { kind = PaintKind.Unsupported };
                value = remainder;
                if (value == "none")
                    return new Paint { kind = PaintKind.None };
            }
            if (value == "currentColor")
                value = currentColor == null ? "black" : currentColor.Trim();
            SKColor color;
            return TryParseColor(value, out color)
                ? new Paint { kind = PaintKind.Color, color = color }
                : new Paint { kind = PaintKind.Unsupported };
        }

        /// <summary>
        /// Supports #rgb, #rgba, #rrggbb, #rrggbbaa, rgb()/rgba() and the NamedColors names. color
        /// is black whenever false is returned.
        /// </summary>
        private static bool TryParseColor(string value, out SKColor color)
        {
            color = SKColors.Black;
            if (value.Length == 0)
                return false;
            if (value[0] == '#')
            {
                string digits = value.Substring(1);
                // Short forms double each digit: "#f80" becomes "ff8800" and "#f80c" becomes
                // "ff8800cc".
                if (digits.Length == 3 || digits.Length == 4)
                {
                    char[] expanded = new char[digits.Length * 2];
                    for (int i = 0; i < digits.Length; i++)
                    {
                        expanded[i * 2] = digits[i];
                        expanded[i * 2 + 1] = digits[i];
                    }
                    digits = new string(expanded);
                }
                if (digits.Length != 6 && digits.Length != 8)
                    return false;
                uint rgba;
                if (!uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgba))
                    return false;
                if (digits.Length == 6)
                    rgba = (rgba << 8) | 0xffu;
                color = new SKColor((byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba);
                return true;
            }
            if (value.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
            {
                int open = value.IndexOf('(');
                int close = value.LastIndexOf(')');
                if (open < 0 || close < open)
                    return false;
                // Splitting on commas, spaces and slashes accepts both "rgb(1,2,3)" and "rgb(1 2 3
                // / 0.5)". Alpha "0.5" becomes Math.Round(127.5), which is 128.
                string[] parts = value.Substring(open + 1, close - open - 1).Split(new[] { ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3)
                    return false;
                color = new SKColor(
                    ColorChannel(parts[0]),
                    ColorChannel(parts[1]),
                    ColorChannel(parts[2]),
                    parts.Length >= 4 ? (byte)Math.Round(ParseUnit(parts[3], 1f) * 255f) : (byte)255);
                return true;
            }
            return NamedColors.TryGetValue(value, out color);
        }

        /// <summary>
        /// A percentage is scaled by 2.55, then the value is clamped to 0..255 and rounded. "300"
        /// gives 255 and "-5" gives 0.
        /// </summary>
        private static byte ColorChannel(string value)
        {
            float number = FirstNumber(value);
            if (value.IndexOf('%') >= 0)
                number *= 2.55f;
            return (byte)Math.Round(Math.Min(Math.Max(number, 0f), 255f));
        }

        /// <summary>
        /// Only a blank value gets the fallback. Text with no number yields 0, so "abc" gives fully
        /// transparent. Results are clamped to 0..1: "2" gives 1, and a percentage is divided by
        /// 100 first.
        /// </summary>
        private static float ParseUnit(string value, float fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
                return fallback;
            float number = FirstNumber(value);
            if (value.IndexOf('%') >= 0)
                number *= 0.01f;
            return Math.Min(Math.Max(number, 0f), 1f);
        }

        /// <summary>
        /// Matched case-sensitively after trimming; anything unknown gives Butt.
        /// </summary>
        private static SKStrokeCap ParseLineCap(string value)
        {
            switch (value == null ? null : value.Trim())
            {
                case "round": return SKStrokeCap.Round;
                case "square": return SKStrokeCap.Square;
                default: return SKStrokeCap.Butt;
            }
        }

        /// <summary>
        /// Matched case-sensitively after trimming; anything unknown gives Miter.
        /// </summary>
        private static SKStrokeJoin ParseLineJoin(string value)
        {
            switch (value == null ? null : value.Trim())
            {
                case "round": return SKStrokeJoin.Round;
                case "bevel": return SKStrokeJoin.Bevel;
                default: return SKStrokeJoin.Miter;
            }
        }

        /// <summary>
        /// Returns null whenever the element yields no geometry. Only unparsable path data counts
        /// as invalid; zero sizes and missing attributes do not.
        /// </summary>
        private SKPath BuildShapePath(XmlElement element)
        {
            switch (element.LocalName)
            {
                case "path":
                    string data = element.GetAttribute("d");
                    if (string.IsNullOrWhiteSpace(data))
                        return null; // d が無い path はパスではない
                    SKPath parsed = SKPath.ParseSvgPathData(data);
                    if (parsed == null)
                        InvalidPathCount++;
                    return parsed;
                case "rect":
                {
                    float width = Length(element, "width");
                    float height = Length(element, "height");
                    if (width <= 0f || height <= 0f)
                        return null;
                    float x = Length(element, "x");
                    float y = Length(element, "y");
                    bool hasRx = element.HasAttribute("rx");
                    bool hasRy = element.HasAttribute("ry");
                    // A missing radius copies the other one, and both are clamped to half the
                    // side. For width 100, height 40 and rx="30" only, ry becomes 30 and is
                    // clamped to 20, giving 30×20 corners.
                    float rx = hasRx ? Length(element, "rx") : (hasRy ? Length(element, "ry") : 0f);
                    float ry = hasRy ? Length(element, "ry") : rx;
                    rx = Math.Min(Math.Max(rx, 0f), width * 0.5f);
                    ry = Math.Min(Math.Max(ry, 0f), height * 0.5f);
                    SKPath rect = new SKPath();
                    SKRect bounds = new SKRect(x, y, x + width, y + height);
                    // Rounded corners are used only when both radii stay positive after clamping.
                    if (rx > 0f && ry > 0f)
                        rect.AddRoundRect(bounds, rx, ry);
                    else
                        rect.AddRect(bounds);
                    return rect;
                }
                case "circle":
                    float r = Length(element, "r");
                    if (r <= 0f)
                        return null;
                    SKPath circle = new SKPath();
                    circle.AddCircle(Length(element, "cx"), Length(element, "cy"), r);
                    return circle;
                case "ellipse":
                    float rx2 = Length(element, "rx");
                    float ry2 = Length(element, "ry");
                    if (rx2 <= 0f || ry2 <= 0f)
                        return null;
                    float cx = Length(element, "cx");
                    float cy = Length(element, "cy");
                    SKPath ellipse = new SKPath();
                    ellipse.AddOval(new SKRect(cx - rx2, cy - ry2, cx + rx2, cy + ry2));
                    return ellipse;
                case "line":
                    // A line is always built, even with zero length; with every attribute missing
                    // it runs from (0,0) to (0,0).
                    SKPath line = new SKPath();
                    line.MoveTo(Length(element, "x1"), Length(element, "y1"));
                    line.LineTo(Length(element, "x2"), Length(element, "y2"));
                    return line;
                case "polyline":
                case "polygon":
                    // A trailing unpaired number is dropped, and polygon closes the path while
                    // polyline does not.
                    SKPoint[] points = ParsePoints(element.GetAttribute("points"));
                    if (points.Length < 2)
                        return null; // 点がひとつだけの polygon は面積ゼロで、何も塗らない
                    SKPath poly = new SKPath();
                    poly.AddPoly(points, element.LocalName == "polygon");
                    return poly;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Tries, in order: a viewBox of four numbers with positive size ("10 20 100 50" gives
        /// (10,20,110,70)), then absolute width and height, then the union of all shape bounds,
        /// then the unit rectangle. Images never contribute to this fallback.
        /// </summary>
        private SKRect ResolveViewport(XmlElement root)
        {
            List<float> box = ParseNumbers(root.GetAttribute("viewBox"));
            if (box.Count == 4 && box[2] > 0f && box[3] > 0f)
                return new SKRect(box[0], box[1], box[0] + box[2], box[1] + box[3]);
            float width = AbsoluteLength(root.GetAttribute("width"));
            float height = AbsoluteLength(root.GetAttribute("height"));
            if (width > 0f && height > 0f)
                return new SKRect(0f, 0f, width, height);
            SKRect bounds = SKRect.Empty;
            bool any = false;
            foreach (Element part in elements)
            {
                foreach (Shape shape in part.shapes)
                {
                    SKRect mapped = MappedBounds(shape);
                    // Only shapes collapsed to a point are skipped. A horizontal line still
                    // counts, and Nondegenerate later gives it height.
                    if (mapped.Width <= 0f && mapped.Height <= 0f)
                        continue;
                    bounds = any ? SKRect.Union(bounds, mapped) : mapped;
                    any = true;
                }
            }
            return any ? Nondegenerate(bounds) : new SKRect(0f, 0f, 1f, 1f);
        }

        /// <summary>
        /// A zero extent is widened to 1 unit: (0,5,10,5) becomes (0,5,10,6).
        /// </summary>
        private static SKRect Nondegenerate(SKRect bounds)
        {
            if (bounds.Width <= 0f)
                bounds.Right = bounds.Left + 1f;
            if (bounds.Height <= 0f)
                bounds.Bottom = bounds.Top + 1f;
            return bounds;
        }

        /// <summary>
        /// Maps the viewport into the unit square that stands for the whole output. For Fit with a
        /// 200×100 viewport and 100×100 output, both scales are 1/200 and translateY is 0.25, so
        /// the content spans y 0.25..0.75. A zero outputHeight is treated as 1.
        /// </summary>
        public SKMatrix NormalizeMatrix(FitMode mode, int outputWidth, int outputHeight)
        {
            SKRect viewport = Viewport;
            float width = Math.Max(viewport.Width, 1e-6f);
            float height = Math.Max(viewport.Height, 1e-6f);
            float scaleX = 1f / width;
            float scaleY = 1f / height;
            float translateX = 0f;
            float translateY = 0f;
            if (mode == FitMode.Fit)
            {
                // Output aspect is measured in pixels, so the unit square's two axes can stand for
                // different pixel lengths.
                float outputAspect = outputWidth / (float)Math.Max(1, outputHeight);
                float viewportAspect = width / height;
                if (viewportAspect > outputAspect)
                {
                    scaleY = outputAspect / width;
                    translateY = (1f - height * scaleY) * 0.5f;
                }
                else
                {
                    // For a 100×100 viewport on 200×100 output, scaleX = 1/(100·2) = 0.005 and
                    // translateX = 0.25. The content covers x 0.25..0.75 of the unit width, which
                    // is 100 of the 200 pixels.
                    scaleX = 1f / (height * outputAspect);
                    translateX = (1f - width * scaleX) * 0.5f;
                }
            }
            return SKMatrix.CreateScaleTranslation(scaleX, scaleY,
                translateX - viewport.Left * scaleX,
                translateY - viewport.Top * scaleY);
        }

        /// <summary>
        /// Bounds are in root user space, before NormalizeMatrix. The result is false for an
        /// out-of-range index and for a hidden or empty element. Image boxes use the full
        /// x/y/width/height rectangle rather than the fitted Destination.
        /// </summary>
        public bool TryGetElementBounds(int index, out SKRect bounds)
        {
            bounds = SKRect.Empty;
            if (index < 0 || index >= elements.Count)
                return false;
            Element element = elements[index];
            bool any = false;
            foreach (Shape shape in element.shapes)
            {
                SKRect mapped = MappedBounds(shape);
                bounds = any ? SKRect.Union(bounds, mapped) : mapped;
                any = true;
            }
            foreach (ImageRef image in element.images)
            {
                if (image.width <= 0f || image.height <= 0f)
                    continue;
                SKRect mapped = image.transform.MapRect(new SKRect(image.x, image.y, image.x + image.width, image.y + image.height));
                bounds = any ? SKRect.Union(bounds, mapped) : mapped;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Transforms a temporary copy, so shape.path itself is unchanged. TightBounds follows the
        /// curve's extent rather than its control points.
        /// </summary>
        private static SKRect MappedBounds(Shape shape)
        {
            using (SKPath transformed = new SKPath())
            {
                shape.path.Transform(shape.transform, transformed);
                return transformed.TightBounds;
            }
        }

        /// <summary>
        /// Functions are composed left to right as result · next, so the rightmost acts on points
        /// first. For "translate(10) scale(2)", point (1,0) becomes (2,0) and then (12,0). Unknown
        /// names and functions with too few arguments are skipped; names are case-sensitive.
        /// </summary>
        private static SKMatrix ParseTransform(string value)
        {
            SKMatrix result = SKMatrix.CreateIdentity();
            if (string.IsNullOrEmpty(value))
                return result;
            foreach (Match match in TransformPattern.Matches(value))
            {
                string function = match.Groups[1].Value;
                List<float> numbers = ParseNumbers(match.Groups[2].Value);
                SKMatrix next;
                switch (function)
                {
                    case "matrix":
                        if (numbers.Count < 6) continue;
                        // SVG lists matrix(a b c d e f) column by column, while SKMatrix takes
                        // rows, so a, c, e fill the first row and b, d, f the second.
                        next = new SKMatrix(numbers[0], numbers[2], numbers[4], numbers[1], numbers[3], numbers[5], 0f, 0f, 1f);
                        break;
                    case "translate":
                        if (numbers.Count < 1) continue;
                        next = SKMatrix.CreateTranslation(numbers[0], numbers.Count >= 2 ? numbers[1] : 0f);
                        break;
                    case "scale":
                        if (numbers.Count < 1) continue;
                        next = SKMatrix.CreateScale(numbers[0], numbers.Count >= 2 ? numbers[1] : numbers[0]);
                        break;
                    case "rotate":
                        // CreateRotationDegrees(angle) は原点中心。中心指定付きは同じ回転に平行移動を合成する
                        if (numbers.Count >= 3)
                            next = SKMatrix.CreateRotationDegrees(numbers[0], numbers[1], numbers[2]);
                        else if (numbers.Count >= 1)
                            next = SKMatrix.CreateRotationDegrees(numbers[0]);
                        else
                            continue;
                        break;
                    case "skewX":
                        if (numbers.Count < 1) continue;
                        next = SKMatrix.CreateSkew((float)Math.Tan(numbers[0] * Math.PI / 180.0), 0f);
                        break;
                    case "skewY":
                        if (numbers.Count < 1) continue;
                        next = SKMatrix.CreateSkew(0f, (float)Math.Tan(numbers[0] * Math.PI / 180.0));
                        break;
                    default:
                        continue;
                }
                result = SKMatrix.Concat(result, next);
            }
            return result;
        }

        /// <summary>
        /// Pairs numbers in order: "0,0 10,0 10,10" gives three points, while "0 0 5" gives one.
        /// </summary>
        private static SKPoint[] ParsePoints(string value)
        {
            List<float> numbers = ParseNumbers(value);
            SKPoint[] result = new SKPoint[numbers.Count / 2];
            for (int i = 0; i < result.Length; i++)
                result[i] = new SKPoint(numbers[i * 2], numbers[i * 2 + 1]);
            return result;
        }

        /// <summary>
        /// Any separator works, because only numeric tokens are collected: "10,20 30" gives 10, 20,
        /// 30, and "1-2" gives 1 and -2.
        /// </summary>
        private static List<float> ParseNumbers(string value)
        {
            List<float> result = new List<float>();
            if (string.IsNullOrEmpty(value))
                return result;
            foreach (Match match in NumberPattern.Matches(value))
            {
                float number;
                if (float.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    result.Add(number);
            }
            return result;
        }

        private static float Length(XmlElement element, string name)
        {
            // % は親要素に対する相対値で専用の解決が要るため扱わない（不正ではない）
            string value = element.GetAttribute(name);
            // Unit suffixes are ignored ("10px" gives 10), and a missing attribute reads as "" and
            // gives 0.
            return value.IndexOf('%') < 0 ? FirstNumber(value) : 0f;
        }

        private static float AbsoluteLength(string value)
        {
            // Same rule as Length, but for a raw string such as the root's width or height.
            return !string.IsNullOrEmpty(value) && value.IndexOf('%') < 0 ? FirstNumber(value) : 0f;
        }

        /// <summary>
        /// Returns 0 when the text is empty or has no number, so a missing value and a literal 0
        /// look alike.
        /// </summary>
        private static float FirstNumber(string value)
        {
            if (string.IsNullOrEmpty(value))
                return 0f;
            Match match = NumberPattern.Match(value);
            float number;
            return match.Success && float.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : 0f;
        }

        private static bool IsSvgElement(XmlElement element)
        {
            // Elements in a foreign namespace, along with their whole subtree, are left out of
            // both Build and Collect.
            return element.NamespaceURI == SvgNamespace || element.NamespaceURI.Length == 0;
        }

        /// <summary>
        /// Checked only for direct children of the root; deeper down, these tags fall into
        /// Collect's default case.
        /// </summary>
        private static bool IsNonRendering(string localName)
        {
            switch (localName)
            {
                case "defs":
                case "title":
                case "desc":
                case "metadata":
                case "style":
                case "script":
                case "symbol":
                case "clipPath":
                case "mask":
                case "filter":
                case "marker":
                case "pattern":
                case "linearGradient":
                case "radialGradient":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks only this element's own display and visibility, with exact trimmed values.
        /// Collect then skips the whole subtree of a hidden element.
        /// </summary>
        private static bool IsHidden(XmlElement element)
        {
            string display = Presentation(element, "display");
            if (display != null && display.Trim() == "none")
                return true;
            string visibility = Presentation(element, "visibility");
            if (visibility == null)
                return false;
            string value = visibility.Trim();
            return value == "hidden" || value == "collapse";
        }

        private static string ElementId(XmlElement element)
        {
            // Falls back to the id attribute in SerifNamespace, and gives "" when neither is
            // present.
            string id = element.GetAttribute("id");
            return id.Length > 0 ? id : element.GetAttribute("id", SerifNamespace);
        }

        /// <summary>
        /// A style declaration wins over the attribute of the same name, and the first matching
        /// declaration is used: "fill:red;fill:blue" gives red. Property names match
        /// case-sensitively. The result is null only when both the declaration and the attribute
        /// are absent.
        /// </summary>
        private static string Presentation(XmlElement element, string name)
        {
            string style = element.GetAttribute("style");
            if (style.Length > 0)
            {
                foreach (string declaration in style.Split(';'))
                {
                    int colon = declaration.IndexOf(':');
                    // Only the first colon splits, so a value such as "url(data:...)" keeps its
                    // inner colons.
                    if (colon > 0 && declaration.Substring(0, colon).Trim() == name)
                        return declaration.Substring(colon + 1).Trim();
                }
            }
            return element.HasAttribute(name) ? element.GetAttribute(name) : null;
        }

        /// <summary>添字・属性 id・Serif の id:8 から添字の一覧を作る（sr:vector:groups:names=。設計書 9 章 7 の①）</summary>
        public int ResolveReferences(string list, bool allowIndex, HashSet<int> results)
        {
            int unresolved = 0;
            if (string.IsNullOrEmpty(list))
                return unresolved;
            foreach (string raw in list.Split(','))
            {
                string token = raw.Trim();
                if (token.Length == 0)
                    continue;
                if (token[token.Length - 1] == '*')
                {
                    string prefix = token.Substring(0, token.Length - 1);
                    bool hit = false;
                    foreach (Element element in elements)
                    {
                        if (!element.id.StartsWith(prefix, StringComparison.Ordinal)
                            && !element.serifId.StartsWith(prefix, StringComparison.Ordinal))
                            continue;
                        results.Add(element.index);
                        hit = true;
                    }
                    if (!hit)
                        unresolved++;
                    continue;
                }
                int found = FindElement(token);
                // SVG の属性 id が整数文字列と衝突しないときだけ添字として読む
                int numeric;
                // A number is read as an index only when no id equals the token and the index is
                // in range. With 5 elements and no id "3", token "3" selects index 3, while "7"
                // counts as unresolved.
                if (found < 0 && allowIndex && int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out numeric) && numeric >= 0 && numeric < elements.Count)
                    found = numeric;
                if (found < 0)
                {
                    unresolved++;
                    continue;
                }
                results.Add(found);
            }
            return unresolved;
        }

        /// <summary>
        /// Searches only top-level Elements. All plain ids are checked before any SerifNamespace
        /// id, so a plain id wins even when a serif id matches an earlier element.
        /// </summary>
        public int FindElement(string id)
        {
            if (string.IsNullOrEmpty(id))
                return -1;
            foreach (Element element in elements)
            {
                if (element.id == id)
                    return element.index;
            }
            foreach (Element element in elements)
            {
                if (element.serifId == id)
                    return element.index;
            }
            return -1;
        }

        /// <summary>
        /// Releases decoded images and every shape path, then empties the lists, so Elements and
        /// ImageSources are empty afterwards. A second call finds nothing left to free.
        /// </summary>
        public void Dispose()
        {
            ReleaseDecodedImages();
            imageSources.Clear();
            foreach (Element element in elements)
            {
                foreach (Shape shape in element.shapes)
                    shape.path?.Dispose();
                element.shapes.Clear();
            }
            elements.Clear();
        }
    }
}
