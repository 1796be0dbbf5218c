/*
 * Keeps one ring-buffered trail per blob id. Each trail gains the blob's center when a new
 * BlobData Version arrives, and trails of unseen blobs shrink until they are dropped. Update
 * advances the trails only on a new Version, but it also rebuilds the emitted PathData when Length
 * changes. Rebuild copies the newest Length points of each trail, oldest first, into pooled arrays
 * and adds them to the single PathData published in SetupEvent. Length is kept in step across the
 * saved data, the Length port and currentLength, clamped to 2..120.
 */
using System;
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// Accumulates each tracked blob's recent motion into a fading trail, emitted as a
    /// PathData — index 0 is the OLDEST point, N-1 the newest.
    ///
    /// Keyed on BlobData.id, which BlobTracker keeps stable across frames.
    [NodeCategory("Blob", "Blob Trail", "Blob motion trails → Path", 6, "BlobTrail")]
    public class BlobTrailModule : Module
    {
        /// Ring buffer capacity of each trail; also the upper bound of the Length parameter.
        private const int MaxTrailPoints = 120;

        /// Points retired per tick a blob goes unseen.
        private const int ShrinkPerTick = 2;

        /// <summary>
        /// Fixed 120-slot ring: head is the next slot to write, and count is the number of valid
        /// points ending just before head.
        /// </summary>
        private class Trail
        {
            public readonly Vector2[] points = new Vector2[MaxTrailPoints];
            public int head;
            public int count;
            public bool seen;

            /// <summary>
            /// Newest point, in the slot before head; adding MaxTrailPoints first keeps the index
            /// non-negative when head is 0.
            /// </summary>
            public Vector2 Last => points[(head - 1 + MaxTrailPoints) % MaxTrailPoints];

            /// <summary>
            /// Once the ring is full, each push overwrites the oldest point: after 125 pushes head
            /// is 5 and count stays 120.
            /// </summary>
            public void Push(Vector2 point)
            {
                points[head] = point;
                head = (head + 1) % MaxTrailPoints;
                if (count < MaxTrailPoints) count++;
            }

            /// Retiring points from the front — oldest go first, like a real trail vanishing
            public void Shrink(int n) => count = Mathf.Max(0, count - n);

            /// <summary>
            /// Prepares a recycled trail; its old points remain in the array, but count 0 hides
            /// them.
            /// </summary>
            public void Reset()
            {
                head = 0;
                count = 0;
                seen = false;
            }
        }

        [Serializable]
        public class BlobTrailModuleData : PolymorphicModuleData
        {
            public int length = 30;
        }

        [SerializeField] private BlobTrailModuleData trailData;

        #region port

        [InputPort("Blobs", "Blobs", 0)]
        public BlobInput blobsInput = new BlobInput();

        [InputPort("Length", "Length", 1)]
        public IntInput lengthInput = new IntInput(true);

        [OutputPort("Path", "Path", 0)]
        public PathOutput output = new PathOutput();

        #endregion

        #region Parameter

        public readonly ReactiveProperty<int> currentLength = new ReactiveProperty<int>(30);

        #endregion

        private readonly PathData path = new PathData();
        /// <summary>
        /// Live trails keyed by blob id; an entry leaves only when its trail shrinks below two
        /// points or the input disconnects.
        /// </summary>
        private readonly Dictionary<int, Trail> trails = new Dictionary<int, Trail>();
        /// <summary>
        /// Keys are collected first and removed afterwards, because the dictionary cannot be
        /// changed while it is being enumerated.
        /// </summary>
        private readonly List<int> removeScratch = new List<int>();
        private readonly Stack<Trail> trailFree = new Stack<Trail>();
        /// <summary>
        /// Arrays handed to the path, reused slot by slot across rebuilds; trailsUsed counts how
        /// many the current rebuild has taken.
        /// </summary>
        private readonly List<Vector2[]> trailPool = new List<Vector2[]>();
        private int trailsUsed;
        /// <summary>
        /// Allocates only when the pool is exhausted or the slot's array has a different length
        /// than the trail taking it needs.
        /// </summary>
        private Vector2[] RentTrail(int length)
        {
            if (trailsUsed == trailPool.Count) trailPool.Add(new Vector2[length]);
            else if (trailPool[trailsUsed].Length != length) trailPool[trailsUsed] = new Vector2[length];
            return trailPool[trailsUsed++];
        }
        private int builtVersion = -1;
        private bool rebuildRequested = true;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            trailData = new BlobTrailModuleData { moduleType = ModuleType.Normal, moduleID = id };
            Apply(trailData);
            return trailData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast<BlobTrailModuleData>(baseData, rawJson, out var resolved))
                return false;

            trailData = resolved;
            Apply(trailData);
            moduleData = trailData;
            return true;
        }

        private void Apply(BlobTrailModuleData value)
        {
            // Clamps the saved length into 2..120, so 0 becomes 2, and mirrors it to the port.
            currentLength.Value = Mathf.Clamp(value.length, 2, MaxTrailPoints);
            lengthInput.Value = currentLength.Value;
        }

        protected override void SetupEvent()
        {
            // A disconnect drops every trail and the path and forgets the version, so reconnecting
            // starts fresh trails.
            blobsInput.OnDisconnect.Subscribe(_ =>
            {
                trails.Clear();
                path.Clear();
                builtVersion = -1;
            }).AddTo(this);

            lengthInput.OnIntChanged.Subscribe(value =>
            {
                int clamped = Mathf.Clamp(value, 2, MaxTrailPoints);
                currentLength.Value = clamped;
                if (clamped != value) lengthInput.Value = clamped;
            }).AddTo(this);

            // Out-of-range writes are replaced by their clamped value and left to the follow-up
            // notification; valid values sync the port and flag a rebuild.
            currentLength.Subscribe(value =>
            {
                int clamped = Mathf.Clamp(value, 2, MaxTrailPoints);
                if (clamped != value) { currentLength.Value = clamped; return; }
                lengthInput.Value = value;
                rebuildRequested = true;
            }).AddTo(this);

            Apply(trailData);
            output.OnNext(path);
        }

        private void Update()
        {
            BlobData blobs = blobsInput.Value;
            // Without blob data, only the emitted path is emptied; the trails and builtVersion are
            // left as they are.
            if (blobs == null)
            {
                if (path.Count > 0) path.Clear();
                return;
            }

            // A new Version both advances the trails and rebuilds, while a length change alone
            // only rebuilds from the existing trails.
            bool newMeasurement = blobs.Version != builtVersion;
            if (!newMeasurement && !rebuildRequested) return;
            rebuildRequested = false;

            if (newMeasurement)
            {
                builtVersion = blobs.Version;
                Advance(blobs);
            }
            Rebuild();
        }

        /// Grow each blob's trail by its new center; miss a tick and it starts to fade
        private void Advance(BlobData blobs)
        {
            // Every trail starts the tick unseen, and the blobs present in this data mark their
            // own trails as seen.
            foreach (Trail t in trails.Values) t.seen = false;

            for (int i = 0; i < blobs.Count; i++)
            {
                BlobData.Blob b = blobs.Blobs[i];
                if (!trails.TryGetValue(b.id, out Trail t))
                {
                    // A new id takes a recycled trail when one is free, otherwise a newly
                    // allocated one.
                    if (trailFree.Count > 0) { t = trailFree.Pop(); t.Reset(); }
                    else t = new Trail();
                    trails[b.id] = t;
                }

                // A static blob shouldn't stack the same point until the trail is all one dot
                if (t.count == 0 || (b.center - t.Last).sqrMagnitude > 1e-10f)
                    t.Push(b.center);
                t.seen = true;
            }

            // Unseen trails lose two points per tick, so a 30-point trail is removed on the 15th
            // missed tick, when its count drops from 2 to 0.
            removeScratch.Clear();
            foreach (KeyValuePair<int, Trail> kv in trails)
            {
                if (kv.Value.seen) continue;
                kv.Value.Shrink(ShrinkPerTick);
                if (kv.Value.count < 2) removeScratch.Add(kv.Key);
            }
            for (int i = 0; i < removeScratch.Count; i++)
                if (trails.TryGetValue(removeScratch[i], out Trail t)) { trails.Remove(removeScratch[i]); trailFree.Push(t); }
        }

        /// The point arrays handed to the path are pooled and reused across rebuilds
        private void Rebuild()
        {
            // Resetting trailsUsed lets this rebuild reuse pooled arrays from the first slot.
            path.Clear();
            trailsUsed = 0;

            // Trails hold up to 120 points, but only the newest Length points are emitted.
            int length = Mathf.Clamp(currentLength.Value, 2, MaxTrailPoints);
            foreach (Trail t in trails.Values)
            {
                int count = Mathf.Min(t.count, length);
                if (count < 2) continue;
                Vector2[] points = RentTrail(count);
                // Start of the newest count points, wrapped around: head 5 with count 8 gives
                // start 117, reading slots 117..119 then 0..4.
                int start = (t.head - count + MaxTrailPoints) % MaxTrailPoints;
                for (int i = 0; i < count; i++) points[i] = t.points[(start + i) % MaxTrailPoints];
                path.Add(points, false);
            }
        }

        public override void InitCustomUI()
        {
            VisualElement root = new VisualElement();

            // The slider spans the full 2..120 range, and its float value is rounded to a whole
            // length.
            Slider lengthSlider = new Slider("Length", 2f, MaxTrailPoints, SliderDirection.Horizontal, 0f)
            {
                value = currentLength.Value
            };

            lengthSlider.RegisterValueChangedCallback(evt =>
            {
                currentLength.Value = Mathf.Clamp(Mathf.RoundToInt(evt.newValue), 2, MaxTrailPoints);
            });

            // Keeps the slider in step with changes from the port or MIDI without firing its own
            // change callback.
            currentLength.Subscribe(v => lengthSlider.SetValueWithoutNotify(v)).AddTo(this);

            root.Add(lengthSlider);
            // MIDI 0..1 maps linearly onto 2..120 and is rounded, so 0.5 gives 61.
            RegisterMidiControl("length", v => currentLength.Value = Mathf.RoundToInt(Mathf.Lerp(2f, MaxTrailPoints, Mathf.Clamp01(v))), lengthSlider);
            GeneratedNode.AddContent(root);
        }

        public override void RefreshFromData() => Apply(trailData);

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            trailData = (BlobTrailModuleData)md;
            trailData.length = currentLength.Value;
            return trailData;
        }

        protected override void OnModuleDestroy()
        {
            blobsInput.Dispose();
            lengthInput.Dispose();
        }
    }
}
