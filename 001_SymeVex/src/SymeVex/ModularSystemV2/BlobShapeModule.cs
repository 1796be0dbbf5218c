/*
 * Turns each incoming blob (a center and a size) into outline polylines in one shared PathData, in
 * the selected style, after scaling the blob's half-extents by a factor clamped to 0.25–3. Style
 * and scale live in reactive properties that are kept in step with the Scale port and the
 * serialized data. Any change to them raises a flag that Update checks each frame along with the
 * blob set's Version, so the path is rebuilt only when something changed. Rebuild empties the path
 * and rewinds an array pool, and every shape then rents its points from that pool. The PathData
 * instance is emitted once in SetupEvent and afterwards is only cleared and refilled.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Blobs → Path. Builds the outline of each blob around its center and size.
    ///
    /// Shape:
    ///   - Rect → the blob's own rectangle
    ///   - Corners → each corner of the rectangle reduced to an L-mark
    ///   - Crop → four segments drawn *outside* each corner (registration/crop marks)
    ///   - Circle → an ellipse inscribed in the blob's box
    ///   - Cross → a crosshair centred on the blob
    /// </summary>
    [NodeCategory("Blob", "Blob Shape", "Blob outlines (rect/corner/circle) → Path", 1, "BlobShape", false, null)]
    public class BlobShapeModule : Module
    {
        /// <summary>
        /// Persisted as an int in BlobShapeModuleData.style; Apply and the currentStyle subscriber
        /// map any int that is not defined here to Rect.
        /// </summary>
        public enum ShapeStyle
        {
            Rect = 0,
            Corners = 1,
            Crop = 2,
            Circle = 3,
            Cross = 4,
        }

        [System.Serializable]
        public class BlobShapeModuleData : PolymorphicModuleData
        {
            public int style;
            /// <summary>
            /// Stored unclamped; Apply clamps it to 0.25–3 when it is loaded or refreshed.
            /// </summary>
            public float scale = 1f;
        }

        /// <summary>Segments used to round a blob out as a circle (closed, one vertex per segment).</summary>
        private const int CircleSegments = 32;

        /// <summary>
        /// GetDerivedModuleData writes the live style and scale back into this object before it is
        /// saved.
        /// </summary>
        [SerializeField] private BlobShapeModuleData shapeData;

        [InputPort("Blobs", "Blobs", 0)]
        public BlobInput blobsInput = new BlobInput();

        [InputPort("Scale", "Scale", 1)]
        public FloatInput scaleInput = new FloatInput(true);

        [OutputPort("Path", "Path", 0)]
        public PathOutput output = new PathOutput();

        // Pooled point arrays across rebuilds: once the pool covers the highest shape count we've
        // had, a rebuild allocates nothing.
        private readonly List<Vector2[]> shapePool = new List<Vector2[]>();
        /// <summary>
        /// Count of pool slots handed out since the last Rebuild; Rent advances it and Rebuild
        /// resets it to 0.
        /// </summary>
        private int shapeUsed = 0;

        public readonly ReactiveProperty<ShapeStyle> currentStyle = new ReactiveProperty<ShapeStyle>(ShapeStyle.Rect);
        public readonly ReactiveProperty<float> currentScale = new ReactiveProperty<float>(1.0f);

        /// <summary>
        /// The one instance sent on the output; rebuilds clear and refill it instead of replacing
        /// it.
        /// </summary>
        private readonly PathData path = new PathData();
        /// <summary>
        /// Blob Version the path was last built from; a blob disconnect sets it to -1 so that the
        /// next build is not skipped.
        /// </summary>
        private int builtVersion = -1;
        /// <summary>
        /// Starts true, so the first Update that has blobs builds even if their Version happens to
        /// equal builtVersion.
        /// </summary>
        private bool rebuildRequested = true;

        /// <summary>
        /// Slots are reused by position: if slot 0 held a 4-point rect in one rebuild and a 3-point
        /// L in the next, slot 0 gets a new array. When the lengths match, the old array is
        /// overwritten in place.
        /// </summary>
        private Vector2[] Rent(int length)
        {
            if (shapeUsed == shapePool.Count)
            {
                shapePool.Add(new Vector2[length]);
            }
            else if (shapePool[shapeUsed].Length != length)
            {
                shapePool[shapeUsed] = new Vector2[length];
            }
            return shapePool[shapeUsed++];
        }

        /// <summary>
        /// A new module starts with style 0 (Rect) and scale 1, and both are pushed into the
        /// reactive properties.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            shapeData = new BlobShapeModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };
            Apply(shapeData);
            return shapeData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // If the data cannot be cast, false is returned and the current data and properties
            // are left untouched.
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out BlobShapeModuleData loaded)) return false;

            shapeData = loaded;
            Apply(shapeData);
            // The base class's moduleData is pointed at the loaded subclass instance so that later
            // saves start from it.
            moduleData = shapeData;
            return true;
        }

        /// <summary>
        /// Sanitises persisted values; for example, a stored scale of 5 becomes 3 and style 9
        /// becomes Rect. The clamped scale is also mirrored onto the Scale port.
        /// </summary>
        private void Apply(BlobShapeModuleData value)
        {
            currentStyle.Value = System.Enum.IsDefined(typeof(ShapeStyle), value.style)
                ? (ShapeStyle)value.style
                : ShapeStyle.Rect;
            currentScale.Value = Mathf.Clamp(value.scale, 0.25f, 3.0f);
            scaleInput.Value = currentScale.Value;
        }

        protected override void SetupEvent()
        {
            // On a blob disconnect the path is emptied at once, and builtVersion is reset so that
            // a reconnect always rebuilds.
            blobsInput.OnDisconnect
                .Subscribe(_ =>
                {
                    path.Clear();
                    builtVersion = -1;
                })
                .AddTo(this);

            // Inspector ⇄ automation sync.
            scaleInput.OnFloatChanged
                .Subscribe(v =>
                {
                    float c = Mathf.Clamp(v, 0.25f, 3.0f);
                    currentScale.Value = c;
                    // An out-of-range port value is written back clamped (4 becomes 3); the
                    // repeated event then arrives in range and does not loop.
                    if (!Mathf.Approximately(c, v)) scaleInput.Value = c;
                })
                .AddTo(this);

            // An out-of-range value is reassigned clamped, which re-enters this handler with a
            // valid value. Only an in-range value is mirrored to the port and schedules a rebuild.
            currentScale
                .Subscribe(v =>
                {
                    float c = Mathf.Clamp(v, 0.25f, 3.0f);
                    if (!Mathf.Approximately(c, v))
                    {
                        currentScale.Value = c;
                        return;
                    }
                    scaleInput.Value = v;
                    rebuildRequested = true;
                })
                .AddTo(this);

            currentStyle
                .Subscribe(v =>
                {
                    // Resetting to Rect re-enters this handler, and that second pass requests the
                    // rebuild.
                    if (!System.Enum.IsDefined(typeof(ShapeStyle), v)) { currentStyle.Value = ShapeStyle.Rect; return; }
                    rebuildRequested = true;
                })
                .AddTo(this);

            // Apply runs again now that the subscriptions exist, so the loaded values pass through
            // their handlers.
            Apply(shapeData);
            output.OnNext(path);
        }

        private void Update()
        {
            BlobData blobs = blobsInput.Value;
            // With no blob data the path is emptied, and Clear is skipped when it is already
            // empty.
            if (blobs == null)
            {
                if (path.Count > 0) path.Clear();
                return;
            }

            // Skip the rebuild unless a setting changed or the blob set reports a new Version.
            if (!rebuildRequested && blobs.Version == builtVersion) return;
            rebuildRequested = false;
            builtVersion = blobs.Version;
            Rebuild(blobs);
        }

        private void Rebuild(BlobData blobs)
        {
            path.Clear();
            shapeUsed = 0;

            ShapeStyle style = currentStyle.Value;
            float scale = Mathf.Clamp(currentScale.Value, 0.25f, 3.0f);

            for (int i = 0; i < blobs.Count; i++)
            {
                BlobData.Blob b = blobs.Blobs[i];
                // Half-extents after scaling: size (4, 2) with scale 1.5 gives hw 3 and hh 1.5. A
                // blob with a non-positive size gets no shape.
                float hw = b.size.x * 0.5f * scale;
                float hh = b.size.y * 0.5f * scale;
                if (hw <= 0f || hh <= 0f) continue;

                // With center (10, 5), hw 3 and hh 1.5, the bounds are left 7, right 13, bottom
                // 3.5 and top 6.5.
                float left = b.center.x - hw;
                float right = b.center.x + hw;
                float bottom = b.center.y - hh;
                float top = b.center.y + hh;

                switch (style)
                {
                    case ShapeStyle.Rect:
                    {
                        // Corners run bottom-left, bottom-right, top-right, top-left, which is
                        // counter-clockwise when y points up.
                        var v = Rent(4);
                        v[0] = new Vector2(left, bottom);
                        v[1] = new Vector2(right, bottom);
                        v[2] = new Vector2(right, top);
                        v[3] = new Vector2(left, top);
                        path.Add(v, isClosed: true);
                        break;
                    }
                    case ShapeStyle.Corners:
                    {
                        // Each corner reduced to an L whose arms are a quarter of the edge length.
                        float ax = hw * 0.5f, ay = hh * 0.5f;
                        // The arm signs point each L inward along its two edges, so the right and
                        // top corners use negative arms.
                        AddCornerL(left, bottom, ax, ay);
                        AddCornerL(right, bottom, -ax, ay);
                        AddCornerL(right, top, -ax, -ay);
                        AddCornerL(left, top, ax, -ay);
                        break;
                    }
                    case ShapeStyle.Crop:
                    {
                        // Segments starting just outside a corner, extending away from the blob —
                        // two per corner, one along each edge.
                        float gap = Mathf.Min(hw, hh) * 0.25f;
                        // Both values come from the shorter half-extent: with hw 3 and hh 1.5, the
                        // gap is 0.375 and the length is 0.9, so the bottom-left horizontal mark
                        // runs from x 6.625 to 5.725.
                        float len = Mathf.Min(hw, hh) * 0.6f;
                        // The first four marks extend the bottom and top edges sideways; the last
                        // four extend the left and right edges vertically.
                        AddSegment(new Vector2(left - gap, bottom), new Vector2(left - gap - len, bottom));
                        AddSegment(new Vector2(right + gap, bottom), new Vector2(right + gap + len, bottom));
                        AddSegment(new Vector2(left - gap, top), new Vector2(left - gap - len, top));
                        AddSegment(new Vector2(right + gap, top), new Vector2(right + gap + len, top));
                        AddSegment(new Vector2(left, bottom - gap), new Vector2(left, bottom - gap - len));
                        AddSegment(new Vector2(left, top + gap), new Vector2(left, top + gap + len));
                        AddSegment(new Vector2(right, bottom - gap), new Vector2(right, bottom - gap - len));
                        AddSegment(new Vector2(right, top + gap), new Vector2(right, top + gap + len));
                        break;
                    }
                    case ShapeStyle.Circle:
                    {
                        // 32 points at equal angle steps of 2π/32, starting at the rightmost point
                        // (angle 0). The closed flag joins the last point to the first, so no
                        // vertex is repeated.
                        var v = Rent(CircleSegments);
                        for (int s = 0; s < CircleSegments; s++)
                        {
                            float t = (float)s / CircleSegments * Mathf.PI * 2f;
                            v[s] = new Vector2(b.center.x + Mathf.Cos(t) * hw, b.center.y + Mathf.Sin(t) * hh);
                        }
                        path.Add(v, isClosed: true);
                        break;
                    }
                    case ShapeStyle.Cross:
                    {
                        // The two arms span the full scaled box width and height through the
                        // center.
                        AddSegment(new Vector2(left, b.center.y), new Vector2(right, b.center.y));
                        AddSegment(new Vector2(b.center.x, bottom), new Vector2(b.center.x, top));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// An open three-point polyline: the tip of the x arm, the corner, then the tip of the y
        /// arm.
        /// </summary>
        private void AddCornerL(float cx, float cy, float armX, float armY)
        {
            var v = Rent(3);
            v[0] = new Vector2(cx + armX, cy);
            v[1] = new Vector2(cx, cy);
            v[2] = new Vector2(cx, cy + armY);
            path.Add(v, false);
        }

        /// <summary>
        /// An open two-point polyline made from a pooled array.
        /// </summary>
        private void AddSegment(Vector2 a, Vector2 b)
        {
            var v = Rent(2);
            v[0] = a;
            v[1] = b;
            path.Add(v, false);
        }

        /// <summary>
        /// The dropdown and slider are bound straight to the reactive properties. The MIDI value
        /// 0–1 maps linearly onto 0.25–3, so 0.5 gives 1.625.
        /// </summary>
        public override void InitCustomUI()
        {
            var container = new VisualElement();

            container.Add(ModuleUIHelper.CreateEnumDropdown(currentStyle, this));

            var scaleSlider = ModuleUIHelper.CreateSlider(currentScale, this, 0.25f, 3.0f);
            scaleSlider.label = "Scale";
            container.Add(scaleSlider);
            RegisterMidiControl("scale", v => currentScale.Value = Mathf.Lerp(0.25f, 3.0f, Mathf.Clamp01(v)), scaleSlider);

            GeneratedNode.AddContent(container);
        }

        public override void RefreshFromData()
        {
            Apply(shapeData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast assumes md is this module's data type; live style and scale are copied into
            // it for saving.
            shapeData = (BlobShapeModuleData)md;
            shapeData.style = (int)currentStyle.Value;
            shapeData.scale = currentScale.Value;
            return shapeData;
        }

        protected override void OnModuleDestroy()
        {
            // Subscriptions are tied to the component through AddTo(this); only the ports are
            // disposed here.
            blobsInput.Dispose();
            scaleInput.Dispose();
        }
    }
}
