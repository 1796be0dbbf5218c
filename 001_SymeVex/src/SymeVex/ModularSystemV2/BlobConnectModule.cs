/*
 * Turns the blob list from the Blobs input into a set of open polylines on one PathData. Update
 * rebuilds it only when the blob data's Version changes or a setting changes. The settings live in
 * four ReactiveProperties that are clamped on every write, mirrored into the float inputs and
 * persisted through BlobConnectModuleData, and each change raises rebuildRequested. Rebuild picks
 * candidate pairs: every pair, or the k nearest per blob with mutual pairs kept once. TryAddLink
 * measures each pair in aspect-corrected space, drops it if too long, and emits either a straight
 * segment or a sampled quadratic curve. The same PathData instance is sent to the Path port once
 * and then refilled in place from reusable point-array pools.
 */
using System;
using System.Collections.Generic;
using SymeVex.SynapseApps;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Chains detected blobs into a polyline PathData.
    /// All     = every pair within maxDistance.
    /// Nearest = each blob links to its nearest not-yet-used kNN neighbors (mutual edges deduplicated).
    /// curve (-1..1) bends each segment into a quadratic arc to one side or the other.
    /// </summary>
    [NodeCategory("Blob", "Blob Connect",
        "Connection lines between blobs → Path",
        order: 2,
        menuID: "BlobConnect")]
    public class BlobConnectModule : Module
    {
        [InputPort("Blobs", "Blobs", order: 0)]
        public BlobInput blobsInput = new BlobInput();

        [InputPort("MaxDist", "MaxDistance", order: 1)]
        public FloatInput maxDistanceInput = new FloatInput(autoFeedback: true);

        [InputPort("Curve", "Curve", order: 2)]
        public FloatInput curveInput = new FloatInput(autoFeedback: true);

        [OutputPort("Path", "Path", order: 0)]
        public PathOutput output = new PathOutput();

        /// <summary>
        /// Defaults of Nearest with two neighbors match the BlobConnectModuleData defaults.
        /// </summary>
        public readonly ReactiveProperty<ConnectMode> currentMode = new ReactiveProperty<ConnectMode>(ConnectMode.Nearest);
        public readonly ReactiveProperty<int> currentNeighbors = new ReactiveProperty<int>(2);
        public readonly ReactiveProperty<float> currentMaxDistance = new ReactiveProperty<float>(0.5f);
        public readonly ReactiveProperty<float> currentCurve = new ReactiveProperty<float>(0f);

        /// <summary>
        /// One instance for the module's lifetime. It is sent downstream once in SetupEvent and
        /// afterwards only cleared and refilled.
        /// </summary>
        private readonly PathData path = new PathData();
        /// <summary>
        /// Version of the BlobData last built. Starting at -1, together with rebuildRequested being
        /// true, forces the first rebuild.
        /// </summary>
        private int builtVersion = -1;
        private bool rebuildRequested = true;

        // Neighbor-pair dedup set (reused, Clear per rebuild)
        private readonly HashSet<long> pairSeen = new HashSet<long>();
        /// <summary>
        /// Marks, per source blob, the neighbors already picked. It starts with 64 slots, grows to
        /// the blob count when needed and is never shrunk.
        /// </summary>
        private bool[] neighborUsed = new bool[64];

        // Segment buffer pools (per link, stable array references)
        private readonly List<Vector2[]> linePool = new List<Vector2[]>();
        /// <summary>
        /// Kept apart from linePool because curves need curveSegments + 1 points, not 2.
        /// </summary>
        private readonly List<Vector2[]> curvePool = new List<Vector2[]>();

        /// <summary>
        /// Upper bound on samples per curve; Rebuild lowers it when many links are possible.
        /// </summary>
        private const int CurveSegments = 12;
        /// <summary>
        /// Pool slots handed out in the current rebuild. Resetting it to 0 at the start lets the
        /// same arrays be reused.
        /// </summary>
        private int linesUsed;
        private int curvesUsed;

        #region Module Data Management
        [SerializeField]
        private BlobConnectModuleData connectData;

        [Serializable]
        public class BlobConnectModuleData : PolymorphicModuleData
        {
            public int mode = (int)ConnectMode.Nearest;
            public int neighbors = 2;
            public float maxDistance = 0.5f;
            public float curve = 0f;
        }

        public enum ConnectMode
        {
            All,
            Nearest,
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            connectData = new BlobConnectModuleData { moduleType = ModuleType.Normal, moduleID = id };
            Apply(connectData);
            return connectData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out BlobConnectModuleData data))
            {
                return false;
            }
            connectData = data;
            Apply(connectData);
            moduleData = connectData;
            return true;
        }

        private void Apply(BlobConnectModuleData value)
        {
            // A stored mode that is not a defined ConnectMode falls back to Nearest. The other
            // fields are clamped to the same ranges as the UI.
            currentMode.Value = Enum.IsDefined(typeof(ConnectMode), value.mode) ? (ConnectMode)value.mode : ConnectMode.Nearest;
            currentNeighbors.Value = Mathf.Clamp(value.neighbors, 1, 8);
            currentMaxDistance.Value = Mathf.Clamp(value.maxDistance, 0f, 1.5f);
            currentCurve.Value = Mathf.Clamp(value.curve, -1f, 1f);
            // The float inputs receive the clamped values too, so the port sliders match the
            // loaded state.
            maxDistanceInput.Value = currentMaxDistance.Value;
            curveInput.Value = currentCurve.Value;
        }
        #endregion

        protected override void SetupEvent()
        {
            // Dropping the blob connection empties the path and forgets the built version. The
            // next data is then rebuilt even if its Version equals the last one.
            blobsInput.OnDisconnect
                .Subscribe(_ =>
                {
                    path.Clear();
                    builtVersion = -1;
                })
                .AddTo(this);

            // Numeric inputs: clamp stored truth, mirror back into the slider when it had to clamp
            maxDistanceInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp(v, 0f, 1.5f);
                currentMaxDistance.Value = clamped;
                // The input is written back only when clamping changed the value, so in-range
                // edits cause no second write.
                if (!Mathf.Approximately(clamped, v))
                {
                    maxDistanceInput.Value = clamped;
                }
            }).AddTo(this);
            curveInput.OnFloatChanged.Subscribe(v =>
            {
                float clamped = Mathf.Clamp(v, -1f, 1f);
                currentCurve.Value = clamped;
                if (!Mathf.Approximately(clamped, v))
                {
                    curveInput.Value = clamped;
                }
            }).AddTo(this);

            // Values written directly to the properties are clamped here as well
            currentMaxDistance
                .Subscribe(v =>
                {
                    float clamped = Mathf.Clamp(v, 0f, 1.5f);
                    // Writing the clamped value re-enters this subscriber with an in-range value,
                    // and that inner call does the mirroring and marks the rebuild, so the outer
                    // call just returns. Setting 2.0, for example, re-enters with 1.5.
                    if (!Mathf.Approximately(clamped, v))
                    {
                        currentMaxDistance.Value = clamped;
                        return;
                    }
                    maxDistanceInput.Value = v;
                    rebuildRequested = true;
                })
                .AddTo(this);
            currentCurve
                .Subscribe(v =>
                {
                    float clamped = Mathf.Clamp(v, -1f, 1f);
                    if (!Mathf.Approximately(clamped, v))
                    {
                        currentCurve.Value = clamped;
                        return;
                    }
                    curveInput.Value = v;
                    rebuildRequested = true;
                })
                .AddTo(this);
            currentMode
                .Subscribe(v =>
                {
                    // A mode cast from an out-of-range integer is replaced with Nearest through
                    // the same re-entrant write.
                    if (!Enum.IsDefined(typeof(ConnectMode), v))
                    {
                        currentMode.Value = ConnectMode.Nearest;
                        return;
                    }
                    rebuildRequested = true;
                })
                .AddTo(this);
            currentNeighbors
                .Subscribe(v =>
                {
                    // Neighbors is held to 1..8; 12, for example, becomes 8 on re-entry.
                    int clamped = Mathf.Clamp(v, 1, 8);
                    if (clamped != v)
                    {
                        currentNeighbors.Value = clamped;
                        return;
                    }
                    rebuildRequested = true;
                })
                .AddTo(this);

            // Applies the stored settings after the subscriptions exist, so clamping and the
            // rebuild flag run for them. It then publishes the shared path object once.
            Apply(connectData);
            output.OnNext(path);
        }

        private void Update()
        {
            BlobData blobs = blobsInput.Value;

            // With no blob data the path is emptied, but builtVersion is kept.
            if (blobs == null)
            {
                if (path.Count > 0)
                {
                    path.Clear();
                }
                return;
            }

            // Skips the work when neither the data nor a setting has changed since the last build.
            if (!rebuildRequested && blobs.Version == builtVersion)
            {
                return;
            }
            rebuildRequested = false;
            builtVersion = blobs.Version;
            Rebuild(blobs);
        }

        private void Rebuild(BlobData blobs)
        {
            path.Clear();
            linesUsed = 0;
            curvesUsed = 0;

            // With fewer than two blobs there is no pair, so the path stays empty.
            if (blobs.Count < 2)
            {
                return;
            }

            float maxDist = Mathf.Clamp(currentMaxDistance.Value, 0f, 1.5f);
            float curve = Mathf.Clamp(currentCurve.Value, -1f, 1f);
            int neighbors = Mathf.Clamp(currentNeighbors.Value, 1, 8);
            // Width over height of the global output, at least 0.01; 1920×1080 gives about 1.78.
            // Multiplying x by it makes distances match the screen.
            float aspect = Mathf.Max(
                0.01f,
                GlobalSettings.Instance.Global_x_width / (float)Mathf.Max(1, GlobalSettings.Instance.Global_y_height));

            // Curve resolution scales down as the possible link count grows,
            // keeping the total point count bounded
            int connectCap = currentMode.Value == ConnectMode.All
                ? blobs.Count * (blobs.Count - 1) / 2
                : blobs.Count * neighbors;
            // 16384 divided by the possible link count, kept within 2..12. All mode with 10 blobs
            // has 45 links, and 16384/45 = 364 is clamped to 12. Nearest with 200 blobs and 8
            // neighbors has 1600 links, giving 10. All mode with 200 blobs has 19900 links, giving
            // 0, which is raised to 2.
            int curveSegments = Mathf.Clamp(
                16384 / Mathf.Max(1, connectCap),
                2,
                CurveSegments);

            if (currentMode.Value == ConnectMode.All)
            {
                // Each unordered pair is tried once, because j starts after i.
                for (int i = 0; i < blobs.Count; i++)
                {
                    for (int j = i + 1; j < blobs.Count; j++)
                    {
                        TryAddLink(blobs.Blobs[i].center, blobs.Blobs[j].center, maxDist, curve, curveSegments, aspect);
                    }
                }
                return;
            }

            // Nearest: k nearest per blob, dedup mutual pairs
            pairSeen.Clear();
            if (neighborUsed.Length < blobs.Count)
            {
                neighborUsed = new bool[blobs.Count];
            }

            for (int i = 0; i < blobs.Count; i++)
            {
                // Marks are reset for each source blob; only the first Count entries are used.
                Array.Clear(neighborUsed, 0, blobs.Count);
                // Selection by repeated scan: each pick takes the closest unmarked blob, so k
                // picks cost k full passes. Ties go to the lowest index because the comparison is
                // strict.
                for (int pick = 0; pick < neighbors; pick++)
                {
                    int best = -1;
                    float bestDist = float.MaxValue;
                    for (int j = 0; j < blobs.Count; j++)
                    {
                        if (j == i || neighborUsed[j])
                        {
                            continue;
                        }
                        float d = ScreenDistance(blobs.Blobs[i].center, blobs.Blobs[j].center, aspect);
                        if (d < bestDist)
                        {
                            bestDist = d;
                            best = j;
                        }
                    }
                    // When there are fewer other blobs than requested neighbors, the picks end
                    // early.
                    if (best < 0)
                    {
                        break;
                    }
                    neighborUsed[best] = true;
                    // If blob best already linked to i, the pair key is present and the link is
                    // not added twice. The distance limit applies only inside TryAddLink, so a
                    // nearest neighbor beyond maxDist still uses up a pick.
                    if (pairSeen.Add(PairKey(i, best)))
                    {
                        TryAddLink(blobs.Blobs[i].center, blobs.Blobs[best].center, maxDist, curve, curveSegments, aspect);
                    }
                }
            }
        }

        private static long PairKey(int a, int b)
        {
            int lo = Mathf.Min(a, b);
            int hi = Mathf.Max(a, b);
            // Ordering the pair makes (3,7) and (7,3) both yield 3 in the high 32 bits and 7 in
            // the low. The uint cast stops hi from sign-extending over the high half.
            return ((long)lo << 32) | (uint)hi;
        }

        /// <summary>Distance measured in aspect-corrected screen space (what the eye sees).</summary>
        private static float ScreenDistance(Vector2 a, Vector2 b, float aspect)
        {
            float dx = (a.x - b.x) * aspect;
            float dy = a.y - b.y;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        private void TryAddLink(Vector2 a, Vector2 b, float maxDist, float curve, int curveSegments, float aspect)
        {
            // Both ends move into aspect-corrected space, so the length and the sideways offset
            // are measured as they appear on screen.
            Vector2 sa = new Vector2(a.x * aspect, a.y);
            Vector2 sb = new Vector2(b.x * aspect, b.y);
            float length = Vector2.Distance(sa, sb);
            // Coincident centers give no direction to bend along and would divide by zero below.
            if (length < 1e-5f)
            {
                return;
            }
            // maxDist == 0 means "no upper bound"
            if (maxDist > 0f && length > maxDist)
            {
                return;
            }

            if (Mathf.Abs(curve) < 0.001f)
            {
                // Straight link: a pooled 2-point segment
                Vector2[] line = RentFromPool(linePool, ref linesUsed, 2);
                // Straight segments keep the original, uncorrected coordinates.
                line[0] = a;
                line[1] = b;
                path.Add(line, false);
                return;
            }

            Vector2 mid = (sa + sb) * 0.5f;
            Vector2 dir = (sb - sa) / length;
            Vector2 perp = new Vector2(-dir.y, dir.x);
            // The control point sits off the midpoint, along the direction rotated 90°
            // counter-clockwise, by curve × half the length; the sign of curve picks the side. At
            // curve 1 and length 0.4 the offset is 0.2, and the curve's middle lies 0.1 from the
            // chord.
            Vector2 control = mid + perp * (curve * length * 0.5f);

            // Holds curveSegments + 1 samples, both endpoints included.
            Vector2[] points = RentFromPool(curvePool, ref curvesUsed, curveSegments + 1);
            float invAspect = 1f / aspect;
            for (int k = 0; k <= curveSegments; k++)
            {
                float t = k / (float)curveSegments;
                float u = 1f - t;
                // Quadratic Bezier at t, after which x is divided by aspect to return to the
                // path's coordinate space.
                Vector2 p = u * u * sa + 2f * u * t * control + t * t * sb;
                points[k] = new Vector2(p.x * invAspect, p.y);
            }
            path.Add(points, false);
        }

        /// <summary>
        /// Returns the next pool slot. It adds an array when the pool is exhausted and replaces one
        /// whose length no longer fits, for example after curveSegments changes. Arrays are
        /// overwritten in place across rebuilds, and Rebuild clears the path before handing them
        /// out again.
        /// </summary>
        private static Vector2[] RentFromPool(List<Vector2[]> pool, ref int used, int length)
        {
            if (used == pool.Count)
            {
                pool.Add(new Vector2[length]);
            }
            else if (pool[used].Length != length)
            {
                pool[used] = new Vector2[length];
            }
            return pool[used++];
        }

        public override void InitCustomUI()
        {
            VisualElement container = new VisualElement();
            container.Add(ModuleUIHelper.CreateEnumDropdown(currentMode, this));
            var neighborsField = ModuleUIHelper.CreateIntField(currentNeighbors, this);
            neighborsField.label = "Neighbors";
            container.Add(neighborsField);
            var maxDistSlider = ModuleUIHelper.CreateSlider(currentMaxDistance, this, 0f, 1.5f);
            maxDistSlider.label = "Max Dist";
            container.Add(maxDistSlider);
            RegisterMidiControl("maxDistance", (val) =>
            {
                // MIDI values are clamped to 0..1 and mapped linearly, so 0.5 gives a max distance
                // of 0.75.
                currentMaxDistance.Value = Mathf.Lerp(0f, 1.5f, Mathf.Clamp01(val));
            }, maxDistSlider);
            var curveSlider = ModuleUIHelper.CreateSlider(currentCurve, this, -1f, 1f);
            curveSlider.label = "Curve";
            container.Add(curveSlider);
            RegisterMidiControl("curve", (val) =>
            {
                // 0.5 maps to curve 0, which draws straight links.
                currentCurve.Value = Mathf.Lerp(-1f, 1f, Mathf.Clamp01(val));
            }, curveSlider);
            GeneratedNode.AddContent(container);
        }

        public override void RefreshFromData()
        {
            Apply(connectData);
        }

        /// <summary>
        /// Copies the live settings into the persisted data. md must be a BlobConnectModuleData, or
        /// the cast throws.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            connectData = (BlobConnectModuleData)md;
            connectData.mode = (int)currentMode.Value;
            connectData.neighbors = currentNeighbors.Value;
            connectData.maxDistance = currentMaxDistance.Value;
            connectData.curve = currentCurve.Value;
            return connectData;
        }

        protected override void OnModuleDestroy()
        {
            blobsInput.Dispose();
            maxDistanceInput.Dispose();
            curveInput.Dispose();
        }
    }
}
