/*
 * Filters an incoming blob list into one reusable output list, rebuilt only when the input's
 * Version changes or a parameter changes. SetupEvent links the ports and the ReactiveProperty
 * fields through clamping subscriptions, and each parameter change raises rebuildRequested. Update
 * polls the input every frame and calls Rebuild. Rebuild applies the area range, the seeded keep
 * test and the top-N cut in that order, copies the survivors into filtered and bumps its Version.
 * Apply moves saved data into the properties, and GetDerivedModuleData writes them back.
 */
using System;
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using UniRx.Triggers;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Runtime blob filter: drops blobs outside an area range (minArea..maxArea, normalized),
    /// keeps a fraction of the rest (keep, decided by a stable per-id random), then keeps only the
    /// top-N largest.
    /// </summary>
    [NodeCategory("Blob", "Blob Filter", "Filter blobs by area / random / top-N → Blobs", 7, "BlobFilter")]
    public class BlobFilterModule : Module
    {
        /// <summary>
        /// Serialized settings. Apply clamps each value to the range in its trailing comment, so a
        /// stored out-of-range value is corrected on load rather than rejected.
        /// </summary>
        [Serializable]
        public class BlobFilterModuleData : PolymorphicModuleData
        {
            public float minArea; // 0..1
            public float maxArea = 1f; // 0..1
            public float keep = 1f; // 0..1
            public int topN = 64; // 1..64
            public int seed = 1;
        }

        [SerializeField]
        private BlobFilterModuleData filterData;

        [InputPort("Blobs", "Blobs", 0)] public BlobInput blobsInput = new BlobInput();
        [InputPort("MinArea", "MinArea", 1)] public FloatInput minAreaInput = new FloatInput(true);
        [InputPort("MaxArea", "MaxArea", 2)] public FloatInput maxAreaInput = new FloatInput(true);
        [InputPort("Keep", "Keep", 3)] public FloatInput keepInput = new FloatInput(true);

        [OutputPort("Blobs", "Blobs", 0)] public BlobOutput output = new BlobOutput();

        /// <summary>
        /// Live parameter values shared by the ports, the UI widgets and Rebuild. Rebuild reads
        /// only these, never filterData directly.
        /// </summary>
        public readonly ReactiveProperty<float> currentMinArea = new ReactiveProperty<float>(0f);
        public readonly ReactiveProperty<float> currentMaxArea = new ReactiveProperty<float>(1f);
        public readonly ReactiveProperty<float> currentKeep = new ReactiveProperty<float>(1f);
        public readonly ReactiveProperty<int> currentTopN = new ReactiveProperty<int>(64);
        public readonly ReactiveProperty<int> currentSeed = new ReactiveProperty<int>(1);

        /// <summary>
        /// Output list, handed to the output port once in SetupEvent and then refilled in place.
        /// Every change bumps its Version on the same instance.
        /// </summary>
        private readonly BlobData filtered = new BlobData();
        /// <summary>
        /// Indices into the source list of the blobs that survive filtering. Reused across rebuilds
        /// and cleared at the start of each one.
        /// </summary>
        private readonly List<int> orderScratch = new List<int>();

        /// <summary>
        /// Version of the input that filtered was last built from. Update compares against it to
        /// skip an unchanged input.
        /// </summary>
        private int builtVersion = -1;
        private bool rebuildRequested = true;
        /// <summary>
        /// Input list of the current rebuild. Both comparisons read blobs through it, so it must be
        /// set before orderScratch is sorted.
        /// </summary>
        private BlobData source;
        private Comparison<int> areaComparison;
        private Comparison<int> idComparison;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            filterData = new BlobFilterModuleData { moduleType = ModuleType.Normal, moduleID = id };
            Apply(filterData);
            return filterData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // Data of another type returns false and leaves the current settings untouched.
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out BlobFilterModuleData data)) return false;
            filterData = data;
            Apply(filterData);
            moduleData = filterData;
            return true;
        }

        private void Apply(BlobFilterModuleData value)
        {
            // Clamps the stored values into their ranges, then mirrors the three float parameters
            // onto their ports. Top N and seed have no port.
            currentMinArea.Value = Mathf.Clamp01(value.minArea);
            currentMaxArea.Value = Mathf.Clamp01(value.maxArea);
            currentKeep.Value = Mathf.Clamp01(value.keep);
            currentTopN.Value = Mathf.Clamp(value.topN, 1, 64);
            currentSeed.Value = value.seed;

            minAreaInput.Value = currentMinArea.Value;
            maxAreaInput.Value = currentMaxArea.Value;
            keepInput.Value = currentKeep.Value;
        }

        protected override void SetupEvent()
        {
            // On disconnect the output is emptied at once and builtVersion is reset, so a later
            // input is not skipped because its Version happens to match the old one.
            blobsInput.OnDisconnect.Subscribe(_ =>
            {
                filtered.Clear();
                filtered.Version++;
                builtVersion = -1;
            }).AddTo(this);

            // Port values are clamped into 0..1 before they become the live value, and an
            // out-of-range port value is overwritten with the clamped one. For example, 1.4
            // arriving on MinArea sets both to 1.
            minAreaInput.OnFloatChanged.Subscribe(v =>
            {
                float c = Mathf.Clamp01(v);
                currentMinArea.Value = c;
                if (!Mathf.Approximately(c, v)) minAreaInput.Value = c;
            }).AddTo(this);
            maxAreaInput.OnFloatChanged.Subscribe(v =>
            {
                float c = Mathf.Clamp01(v);
                currentMaxArea.Value = c;
                if (!Mathf.Approximately(c, v)) maxAreaInput.Value = c;
            }).AddTo(this);
            keepInput.OnFloatChanged.Subscribe(v =>
            {
                float c = Mathf.Clamp01(v);
                currentKeep.Value = c;
                if (!Mathf.Approximately(c, v)) keepInput.Value = c;
            }).AddTo(this);

            // Values set from the UI or MIDI are clamped again here. An out-of-range write is
            // replaced by its clamped value and the handler returns, so the re-entrant call
            // carrying the valid value updates the port and requests the rebuild. UniRx runs each
            // handler once at subscription with the current value, so a rebuild is requested from
            // the start.
            currentMinArea.Subscribe(v =>
            {
                float c = Mathf.Clamp01(v);
                if (!Mathf.Approximately(c, v)) { currentMinArea.Value = c; return; }
                minAreaInput.Value = v;
                rebuildRequested = true;
            }).AddTo(this);
            currentMaxArea.Subscribe(v =>
            {
                float c = Mathf.Clamp01(v);
                if (!Mathf.Approximately(c, v)) { currentMaxArea.Value = c; return; }
                maxAreaInput.Value = v;
                rebuildRequested = true;
            }).AddTo(this);
            currentKeep.Subscribe(v =>
            {
                float c = Mathf.Clamp01(v);
                if (!Mathf.Approximately(c, v)) { currentKeep.Value = c; return; }
                keepInput.Value = v;
                rebuildRequested = true;
            }).AddTo(this);
            // Top N is clamped to 1..64 in the same way.
            currentTopN.Subscribe(v =>
            {
                int c = Mathf.Clamp(v, 1, 64);
                if (c != v) { currentTopN.Value = c; return; }
                rebuildRequested = true;
            }).AddTo(this);
            currentSeed.Subscribe(_ => rebuildRequested = true).AddTo(this);

            // Sort orders over indices into source: the first puts the largest area first, the
            // second orders by ascending blob id.
            areaComparison = (a, b) => source.Blobs[b].area.CompareTo(source.Blobs[a].area);
            idComparison = (a, b) => source.Blobs[a].id.CompareTo(source.Blobs[b].id);

            // Pushes the saved settings into ports and properties once the subscriptions exist,
            // then publishes the output list instance.
            Apply(filterData);
            output.OnNext(filtered);
        }

        private void Update()
        {
            // An absent input empties the output, bumping Version only on the frame that actually
            // removes blobs.
            BlobData input = blobsInput.Value;
            if (input == null)
            {
                if (filtered.Count > 0)
                {
                    filtered.Clear();
                    filtered.Version++;
                }
                return;
            }

            // Rebuilds only when a parameter changed or the input carries a new Version.
            if (!rebuildRequested && input.Version == builtVersion) return;

            rebuildRequested = false;
            builtVersion = input.Version;
            Rebuild(input);
        }

        /// <summary>
        /// Example with minArea 0.1, maxArea 0.5, keep 1 and topN 2, and areas 0.05, 0.2, 0.3 and
        /// 0.6. The first blob fails the minimum and the last fails the maximum. The two middle
        /// blobs pass and fit under topN, so they keep their input order.
        /// </summary>
        private void Rebuild(BlobData blobs)
        {
            float minArea = currentMinArea.Value;
            float maxArea = currentMaxArea.Value;
            float keep = currentKeep.Value;
            int seed = currentSeed.Value;

            source = blobs;
            orderScratch.Clear();
            for (int i = 0; i < blobs.Count; i++)
            {
                BlobData.Blob blob = blobs.Blobs[i];
                if (blob.area < minArea) continue;
                if (blob.area > maxArea) continue;
                // With keep below 1, a blob passes only if its hash value for this seed is under
                // keep. Keep 0.3 passes roughly three ids in ten, and the same ids on every
                // rebuild with the same seed. Keep 1 skips the test.
                if (keep < 1f && StableRandom(blob.id, seed) >= keep) continue;
                orderScratch.Add(i);
            }

            // Only when there are more survivors than topN: sort by area descending, drop
            // everything past topN, then re-sort the rest by ascending id. With fewer survivors
            // the input order is kept.
            int topN = Mathf.Clamp(currentTopN.Value, 1, 64);
            if (orderScratch.Count > topN)
            {
                orderScratch.Sort(areaComparison);
                orderScratch.RemoveRange(topN, orderScratch.Count - topN);
                orderScratch.Sort(idComparison);
            }

            // Capacity stays at least 1 even when nothing passes. Count, not the array length,
            // tells how many entries are valid.
            filtered.EnsureCapacity(Mathf.Max(1, orderScratch.Count));
            for (int i = 0; i < orderScratch.Count; i++)
                filtered.Blobs[i] = blobs.Blobs[orderScratch[i]];
            filtered.Count = orderScratch.Count;
            filtered.Version++;
        }

        // Deterministic 0..1 per-id number — the same blob keeps or drops across rebuilds.
        private static float StableRandom(int id, int seed)
        {
            // Combines id and seed by multiplying each with an odd constant and XOR-ing them, then
            // spreads the bits with shift-XOR and multiply rounds. The low 24 bits divided by 2^24
            // give a value in [0, 1).
            int h = unchecked((int)((uint)id * 0x9E3779B1u ^ (uint)seed * 0x85EBCA77u));
            uint x = unchecked((uint)h);
            x = unchecked((x ^ (x >> 13)) * 0x9E3779B1u);
            return (float)((x ^ (x >> 16)) & 0xFFFFFF) / 0x1000000;
        }

        public override void InitCustomUI()
        {
            VisualElement root = new VisualElement();
            // Keep, Top N and Seed get widgets bound to their properties. MinArea and MaxArea
            // change only through their ports or saved data. MIDI input is clamped before it
            // reaches the keep property.
            Slider keepSlider = ModuleUIHelper.CreateSlider(currentKeep, this, 0f, 1f);
            keepSlider.label = "Keep";
            root.Add(keepSlider);
            RegisterMidiControl("keep", v => currentKeep.Value = Mathf.Clamp01(v), keepSlider);
            TextField topNField = ModuleUIHelper.CreateIntField(currentTopN, this);
            topNField.label = "Top N";
            root.Add(topNField);
            TextField seedField = ModuleUIHelper.CreateIntField(currentSeed, this);
            seedField.label = "Seed";
            root.Add(seedField);
            GeneratedNode.AddContent(root);
        }

        public override void RefreshFromData()
        {
            Apply(filterData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Copies the live values into the data object being saved, and filterData becomes that
            // passed instance.
            filterData = (BlobFilterModuleData)md;
            filterData.minArea = currentMinArea.Value;
            filterData.maxArea = currentMaxArea.Value;
            filterData.keep = currentKeep.Value;
            filterData.topN = currentTopN.Value;
            filterData.seed = currentSeed.Value;
            return filterData;
        }

        protected override void OnModuleDestroy()
        {
            // Disposes the input ports when the module is removed.
            blobsInput.Dispose();
            minAreaInput.Dispose();
            maxAreaInput.Dispose();
            keepInput.Dispose();
        }
    }
}
