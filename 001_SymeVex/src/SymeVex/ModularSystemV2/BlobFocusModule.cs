/*
 * Chooses one blob from a changing list, follows it across updates and publishes its box, id, lock
 * state and a switch trigger. Each frame Update runs three steps in a fixed order. OnBlobsUpdated
 * runs when the input Version changes: it records ghosts, detects newcomers, re-captures the
 * target by id or proximity and applies mode reactions. UpdateSelection follows the clock for
 * grace expiry, the hold timer and Next requests. Publish then emits only the outputs whose values
 * changed. All three share the selection fields, and the seeded rng drives Wander picks and hold
 * durations.
 */
using System;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using UniRx.Triggers;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Picks WHICH blob to follow and keeps following it across frames. On every blob update it
    /// re-acquires its target from the incoming blobs:
    /// 1. Track by id while the target exists.
    /// 2. If the id is gone (range change, different source) re-capture the nearest blob within a
    ///    small distance of the remembered ROI — identity hand-off.
    /// 3. If the target vanished entirely (left the range, false detection), linger `Lost Grace` and
    ///    wait — it may pop back — then take over another blob so a lock never fails by accident.
    /// Modes: Wander (newcomer first, then dwell-based drift), Largest (the subject), Cycle.
    /// </summary>
    [NodeCategory("Blob", "Blob Focus", "Pick who to follow (with identity hand-off) → target bbox", 9, "BlobFocus")]
    public class BlobFocusModule : Module
    {
        /// <summary>
        /// Saved settings. Mode is stored as an int, and Apply falls back to Wander for values that
        /// are not a FocusMode.
        /// </summary>
        [Serializable]
        public class BlobFocusModuleData : PolymorphicModuleData
        {
            public int mode;
            public float holdMin = 1.5f;
            public float holdMax = 4f;
            public float anchorY = 0.5f;
            public int seed = 1;
        }

        public enum FocusMode
        {
            Wander,
            Largest,
            Cycle
        }

        [InputPort("Blobs", "Blobs", 0)] public BlobInput blobsInput = new BlobInput();
        [InputPort("Next", "Next", 1)] public TriggerInput nextInput = new TriggerInput(true);
        [InputPort("Hold Min", "HoldMin", 2)] public FloatInput holdMinInput = new FloatInput(true);
        [InputPort("Hold Max", "HoldMax", 3)] public FloatInput holdMaxInput = new FloatInput(true);
        [InputPort("Anchor Y", "AnchorY", 4)] public FloatInput anchorYInput = new FloatInput(true);

        [OutputPort("Target", "Target", 0)] public BlobOutput targetOutput = new BlobOutput();
        [OutputPort("Target X", "TargetX", 1)] public FloatOutput targetXOutput = new FloatOutput();
        [OutputPort("Target Y", "TargetY", 2)] public FloatOutput targetYOutput = new FloatOutput();
        [OutputPort("Target W", "TargetW", 3)] public FloatOutput targetWOutput = new FloatOutput();
        [OutputPort("Target H", "TargetH", 4)] public FloatOutput targetHOutput = new FloatOutput();
        [OutputPort("Target Id", "TargetId", 5)] public IntOutput targetIdOutput = new IntOutput();
        [OutputPort("Locked", "Locked", 6)] public BoolOutput lockedOutput = new BoolOutput();
        [OutputPort("Switched", "Switched", 7)] public TriggerOutput switchedOutput = new TriggerOutput();

        /// <summary>
        /// Live mode, bound to the dropdown. The subscription in SetupEvent resets an undefined
        /// value written here to Wander.
        /// </summary>
        public readonly ReactiveProperty<FocusMode> currentMode = new ReactiveProperty<FocusMode>(FocusMode.Wander);

        [SerializeField]
        private BlobFocusModuleData focusData;

        // ---- Selection state ----
        private int targetId = -1;
        /// <summary>
        /// targetId -1 means no lock, and targetCenter and targetSize then hold the neutral centre
        /// box that DropTarget restores. targetMissing together with lostTime marks a target that
        /// vanished and is waiting out LostGrace.
        /// </summary>
        private Vector2 targetCenter = new Vector2(0.5f, 0.5f);
        private Vector2 targetSize = Vector2.one;
        private float targetArea;
        private bool targetMissing;
        private float lostTime;
        private float acquiredTime;
        /// <summary>
        /// holdUntil is when Wander or Cycle next moves on. acquiredTime feeds the newcomer dwell
        /// check and the published age.
        /// </summary>
        private float holdUntil;
        /// <summary>
        /// Set by the Next trigger and cleared at the end of every UpdateSelection, so a Next that
        /// arrives with no lock is dropped.
        /// </summary>
        private bool nextRequested;
        private bool pendingSwitched;
        /// <summary>
        /// Makes the next Publish rebuild the single-blob Target list.
        /// </summary>
        private bool targetDataDirty = true;

        // ---- Cross-frame identity memory ----
        private const float LostGrace = 0.5f;
        /// <summary>
        /// Distances are in the same units as blob centres. Times are seconds of Time.time.
        /// </summary>
        private const float RecaptureDistance = 0.15f;
        private const float RebirthWindow = 1f;
        private const float NewcomerMinDwell = 0.5f;
        /// <summary>
        /// Largest mode switches only when a challenger's area is more than this many times the
        /// current area.
        /// </summary>
        private const float LargestHysteresis = 1.25f;
        /// <summary>
        /// Slots in the ring of recently vanished blob positions. Once the ring is full, the oldest
        /// entries are overwritten.
        /// </summary>
        private const int GhostCapacity = 16;

        private int maxSeenId = -1; // highest id ever observed → what counts as a newcomer
        /// <summary>
        /// Input Version last handled by OnBlobsUpdated, so each snapshot is processed once.
        /// </summary>
        private int seenVersion = -1;
        /// <summary>
        /// Ids and centres of the previous snapshot, capped at 128 entries. RecordVanished compares
        /// the next snapshot against them.
        /// </summary>
        private readonly int[] prevIds = new int[128];
        private readonly Vector2[] prevCenters = new Vector2[128];
        private readonly Vector2[] ghostCenters = new Vector2[GhostCapacity];
        private readonly float[] ghostTimes = new float[GhostCapacity];
        /// <summary>
        /// Created from the seed in Apply, so RefreshFromData restarts the same random sequence.
        /// </summary>
        private System.Random rng;

        private readonly BlobData targetData = new BlobData();
        /// <summary>
        /// NaN start values make the first Publish emit every float, because Mathf.Approximately is
        /// false against NaN. int.MinValue does the same for the id output, which is always -1 or a
        /// non-negative id. hasPublishedLocked does the same for the bool.
        /// </summary>
        private float publishedTargetX = float.NaN;
        private float publishedTargetY = float.NaN;
        private float publishedTargetW = float.NaN;
        private float publishedTargetH = float.NaN;
        private int publishedTargetId = int.MinValue;
        private bool publishedLocked;
        private bool hasPublishedLocked;

        /// <summary>
        /// Reads focusData, which OnInitializeDerivedModuleData or TryLoadModuleData sets.
        /// </summary>
        public int Seed => focusData.seed;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // A new module gets a fresh seed, and a loaded module keeps its saved one.
            focusData = new BlobFocusModuleData { moduleType = ModuleType.Normal, moduleID = id, seed = NewSeed() };
            Apply(focusData);
            return focusData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // Data of another type returns false and leaves the current settings untouched.
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out BlobFocusModuleData data)) return false;
            focusData = data;
            Apply(focusData);
            moduleData = focusData;
            return true;
        }

        private void Apply(BlobFocusModuleData value)
        {
            currentMode.Value = Enum.IsDefined(typeof(FocusMode), value.mode) ? (FocusMode)value.mode : FocusMode.Wander;
            holdMinInput.Value = value.holdMin;
            holdMaxInput.Value = value.holdMax;
            anchorYInput.Value = value.anchorY;
            rng = new System.Random(value.seed);
        }

        protected override void SetupEvent()
        {
            // Disconnecting the blob input drops the lock and forgets all identity memory.
            blobsInput.OnDisconnect.Subscribe(_ => ResetTracking()).AddTo(this);
            nextInput.OnTriggerChanged.Subscribe(_ => nextRequested = true).AddTo(this);
            currentMode.Subscribe(v =>
            {
                if (!Enum.IsDefined(typeof(FocusMode), v)) currentMode.Value = FocusMode.Wander;
            }).AddTo(this);

            // ResetTracking clears the identity memory. pendingSwitched is then cleared so that
            // the initial drop does not fire Switched. After that the target list and the first
            // values are published.
            Apply(focusData);
            ResetTracking();
            pendingSwitched = false;
            targetOutput.OnNext(targetData);
            Publish();
        }

        private void Update()
        {
            // UpdateSelection and Publish run every frame, so timers expire even while the input
            // is unchanged or absent.
            float now = Time.time;
            BlobData blobs = blobsInput.Value;
            if (blobs != null && blobs.Version != seenVersion)
            {
                seenVersion = blobs.Version;
                OnBlobsUpdated(blobs, now);
            }
            UpdateSelection(blobs, now);
            Publish();
        }

        /// <summary>
        /// New blob data arrived. Compares against the previous snapshot to classify
        /// newcomer / vanished events, then applies Wander/Largest reactions.
        /// </summary>
        private void OnBlobsUpdated(BlobData blobs, float now)
        {
            // Ghosts must come from the previous snapshot before the end of this method overwrites
            // it.
            RecordVanished(blobs, now);

            // Newcomer: no ghost nearby → a genuinely new subject (not the old one returning).
            int newcomerIndex = -1;
            // Among new ids that are not near a ghost, the largest blob becomes the newcomer.
            for (int i = 0; i < blobs.Count; i++)
            {
                BlobData.Blob blob = blobs.Blobs[i];
                if (blob.id <= maxSeenId || IsNearGhost(blob.center, now)) continue;
                if (newcomerIndex < 0 || blob.area > blobs.Blobs[newcomerIndex].area)
                    newcomerIndex = i;
            }
            // maxSeenId is raised only after the search, because raising it first would make every
            // id in this snapshot count as already seen.
            for (int i = 0; i < blobs.Count; i++)
                if (blobs.Blobs[i].id > maxSeenId) maxSeenId = blobs.Blobs[i].id;

            // ---- Identity: follow the same blob, or hand off ----
            if (targetId >= 0)
            {
                // The id match comes first. Failing that, the nearest blob closer than
                // RecaptureDistance to the last centre inherits the lock: a target last at (0.40,
                // 0.50) is re-captured by a new id at (0.45, 0.52), about 0.054 away. With no
                // match the target is marked missing only once, so lostTime keeps the time of the
                // first miss.
                int index = IndexOfId(blobs, targetId);
                if (index < 0) index = IndexOfNearest(blobs, targetCenter, RecaptureDistance);
                if (index >= 0) Follow(blobs.Blobs[index]);
                else if (!targetMissing)
                {
                    targetMissing = true;
                    lostTime = now;
                }
            }

            switch (currentMode.Value)
            {
                case FocusMode.Wander:
                    // Wander jumps to a newcomer unless the current target was acquired less than
                    // NewcomerMinDwell seconds ago. With no target it jumps at once. Cycle has no
                    // reaction here.
                    if (newcomerIndex >= 0 && blobs.Blobs[newcomerIndex].id != targetId
                        && (targetId < 0 || now - acquiredTime >= NewcomerMinDwell))
                        SwitchTo(blobs.Blobs[newcomerIndex], now);
                    break;
                case FocusMode.Largest:
                    // Example: with the target at area 0.10, another blob needs an area above
                    // 0.125 to take over, so two similar blobs do not trade places on every
                    // update. A missing target is left to the grace timeout.
                    if (targetId >= 0 && !targetMissing)
                    {
                        int largest = IndexOfLargest(blobs, -1);
                        if (largest >= 0 && blobs.Blobs[largest].id != targetId
                            && blobs.Blobs[largest].area > targetArea * LargestHysteresis)
                            SwitchTo(blobs.Blobs[largest], now);
                    }
                    break;
            }

            // Nothing to follow → pick one according to the mode.
            if (targetId < 0)
            {
                // With no exclusion, Choose picks by mode: the largest, the first id above -1, or
                // a random blob.
                int index = Choose(blobs, -1);
                if (index >= 0) SwitchTo(blobs.Blobs[index], now);
            }

            // Snapshot for the next RecordVanished. Blobs beyond the 128th are not remembered and
            // so never become ghosts.
            prevCount = Mathf.Min(blobs.Count, prevIds.Length);
            for (int i = 0; i < prevCount; i++)
            {
                prevIds[i] = blobs.Blobs[i].id;
                prevCenters[i] = blobs.Blobs[i].center;
            }

            targetDataDirty = true;
        }

        /// <summary>Clock-driven: grace timeout, hold/Cycle timer, and Next requests.</summary>
        private void UpdateSelection(BlobData blobs, float now)
        {
            bool hasBlobs = blobs != null && blobs.Count > 0;

            // A target missing for more than LostGrace seconds is dropped, and another blob is
            // picked at once if any is visible. If the target returns within the grace, the id or
            // proximity match in OnBlobsUpdated clears targetMissing instead.
            if (targetId >= 0 && targetMissing && now - lostTime > LostGrace)
            {
                DropTarget();
                if (hasBlobs)
                {
                    int index = Choose(blobs, -1);
                    if (index >= 0) SwitchTo(blobs.Blobs[index], now);
                }
            }

            // Largest mode has no timer. The hold of a missing target is not acted on until the
            // target returns or is dropped.
            bool holdExpired = targetId >= 0 && !targetMissing && currentMode.Value != FocusMode.Largest
                               && now >= holdUntil;
            // Next or an expired hold asks Choose for a blob other than the target. When Choose
            // can return only the target or nothing, the hold restarts without a switch.
            if ((nextRequested || holdExpired) && targetId >= 0)
            {
                int index = hasBlobs ? Choose(blobs, targetId) : -1;
                if (index >= 0 && blobs.Blobs[index].id != targetId) SwitchTo(blobs.Blobs[index], now);
                else holdUntil = now + RandomHold(); // nothing else to pick: restart the hold
            }
            nextRequested = false;
        }

        private void Follow(BlobData.Blob blob)
        {
            // Updates the tracked geometry without touching timers or the Switched flag, which is
            // how frame-to-frame following works.
            targetId = blob.id;
            targetCenter = blob.center;
            targetSize = blob.size;
            targetArea = blob.area;
            targetMissing = false;
        }

        private void SwitchTo(BlobData.Blob blob, float now)
        {
            // A call with the current id only refreshes the geometry. A new id restarts the dwell
            // clock and draws a new hold.
            bool switchedId = blob.id != targetId;
            Follow(blob);
            targetDataDirty = true;
            if (!switchedId) return;
            acquiredTime = now;
            holdUntil = now + RandomHold();
            pendingSwitched = true; // fires the Switched trigger on the next Publish
        }

        private void DropTarget()
        {
            if (targetId >= 0) pendingSwitched = true; // losing a lock also counts as a switch event
            targetId = -1;
            targetMissing = false;
            // Neutral centre box, which Publish reports while unlocked.
            targetCenter = new Vector2(0.5f, 0.5f);
            targetSize = Vector2.one;
            targetArea = 0f;
            targetDataDirty = true;
        }

        private void ResetTracking()
        {
            DropTarget();
            // Every id can count as a newcomer again. Ghost times of negative infinity put every
            // slot outside RebirthWindow.
            maxSeenId = -1;
            seenVersion = -1;
            prevCount = 0;
            for (int i = 0; i < GhostCapacity; i++) ghostTimes[i] = float.NegativeInfinity;
        }

        private void RecordVanished(BlobData blobs, float now)
        {
            // Each previous id missing from the new snapshot leaves its last centre in the next
            // ring slot, stamped with now.
            for (int i = 0; i < prevCount; i++)
            {
                if (IndexOfId(blobs, prevIds[i]) >= 0) continue;
                ghostCenters[ghostNext] = prevCenters[i];
                ghostTimes[ghostNext] = now;
                ghostNext = (ghostNext + 1) % GhostCapacity;
            }
        }

        private int ghostNext;
        private int prevCount;

        private bool IsNearGhost(Vector2 center, float now)
        {
            // A slot counts only within RebirthWindow seconds of its stamp, and only if the centre
            // lies strictly closer than RecaptureDistance.
            for (int i = 0; i < GhostCapacity; i++)
            {
                if (now - ghostTimes[i] > RebirthWindow) continue;
                if (Vector2.Distance(ghostCenters[i], center) < RecaptureDistance) return true;
            }
            return false;
        }

        private int Choose(BlobData blobs, int excludeId)
        {
            // Returns an index into blobs, or -1. In Cycle with ids 2, 5 and 9 and excludeId 5, it
            // returns the index of 9. With excludeId 9 it wraps to index 0.
            if (blobs.Count == 0) return -1;
            switch (currentMode.Value)
            {
                case FocusMode.Largest:
                    // When the excluded blob is the only one, Largest falls back to it. The caller
                    // then sees the same id and just restarts the hold.
                    int largest = IndexOfLargest(blobs, excludeId);
                    return largest >= 0 ? largest : IndexOfId(blobs, excludeId);
                case FocusMode.Cycle:
                    for (int i = 0; i < blobs.Count; i++)
                        if (blobs.Blobs[i].id > excludeId) return i; // ids are ascending in the snapshot
                    return 0; // wrap (or excludeId was already the last)
                default: // Wander
                    // Wander draws uniformly among the blobs other than excludeId: it counts them,
                    // draws pick in 0..candidates-1, then walks to that blob. With ids 3, 7 and 8
                    // excluding 7 there are two candidates, and pick 1 returns id 8.
                    int candidates = 0;
                    for (int i = 0; i < blobs.Count; i++)
                        if (blobs.Blobs[i].id != excludeId) candidates++;
                    if (candidates == 0) return IndexOfId(blobs, excludeId); // only the target is visible
                    int pick = rng.Next(candidates);
                    for (int i = 0; i < blobs.Count; i++)
                    {
                        if (blobs.Blobs[i].id == excludeId) continue;
                        if (pick-- == 0) return i;
                    }
                    return -1;
            }
        }

        private static int IndexOfId(BlobData blobs, int id)
        {
            for (int i = 0; i < blobs.Count; i++)
                if (blobs.Blobs[i].id == id) return i;
            return -1;
        }

        private static int IndexOfNearest(BlobData blobs, Vector2 center, float maxDistance)
        {
            // Starts from maxDistance as the bound, so only blobs strictly closer count. On a tie
            // the earlier index stays.
            int best = -1;
            float bestDistance = maxDistance;
            for (int i = 0; i < blobs.Count; i++)
            {
                float distance = Vector2.Distance(blobs.Blobs[i].center, center);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = i;
            }
            return best;
        }

        private static int IndexOfLargest(BlobData blobs, int excludeId)
        {
            // Strict greater-than keeps the earliest of equal areas. Returns -1 when the list is
            // empty or every blob is excluded.
            int best = -1;
            for (int i = 0; i < blobs.Count; i++)
            {
                if (blobs.Blobs[i].id == excludeId) continue;
                if (best < 0 || blobs.Blobs[i].area > blobs.Blobs[best].area) best = i;
            }
            return best;
        }

        private float RandomHold()
        {
            // Returns a hold of min to max seconds, with min floored at 0.05 and max raised to at
            // least min. The defaults 1.5 and 4 give 1.5 up to 4. holdMin 3 with holdMax 2 always
            // gives 3.
            float min = Mathf.Max(0.05f, holdMinInput.Value);
            float max = Mathf.Max(min, holdMaxInput.Value);
            return min + (float)rng.NextDouble() * (max - min);
        }

        /// <summary>Publishes the target; each output fires only when its value changes.</summary>
        private void Publish()
        {
            bool locked = targetId >= 0;
            // Anchor Y places Target Y inside the box: 0.5 gives the centre, 1 gives centre plus
            // half the height. For example, centre y 0.4, height 0.2 and anchor 1 give 0.4 + 0.5 ×
            // 0.2 = 0.5, clamped to 0..1. While unlocked, the neutral centre's y passes through.
            float anchorYValue = locked
                ? Mathf.Clamp01(targetCenter.y + (Mathf.Clamp01(anchorYInput.Value) - 0.5f) * targetSize.y)
                : targetCenter.y;
            PublishFloat(targetXOutput, ref publishedTargetX, Mathf.Clamp01(targetCenter.x));
            PublishFloat(targetYOutput, ref publishedTargetY, anchorYValue);
            PublishFloat(targetWOutput, ref publishedTargetW, targetSize.x);
            PublishFloat(targetHOutput, ref publishedTargetH, targetSize.y);
            int outputId = locked ? targetId : -1;
            if (publishedTargetId != outputId)
            {
                publishedTargetId = outputId;
                targetIdOutput.OnNext(outputId);
            }
            if (!hasPublishedLocked || publishedLocked != locked)
            {
                hasPublishedLocked = true;
                publishedLocked = locked;
                lockedOutput.OnNext(locked);
            }

            // The Target list holds one blob while locked and none otherwise. Age is computed only
            // when the list is rebuilt.
            if (targetDataDirty)
            {
                targetDataDirty = false;
                targetData.EnsureCapacity(1);
                targetData.Count = locked ? 1 : 0;
                if (locked)
                    targetData.Blobs[0] = new BlobData.Blob
                    {
                        id = targetId,
                        center = targetCenter,
                        size = targetSize,
                        area = targetArea,
                        age = Time.time - acquiredTime
                    };
                targetData.Version++;
            }

            // Switched fires last, after the new target's values have been emitted.
            if (pendingSwitched)
            {
                pendingSwitched = false;
                switchedOutput.OnNext();
            }
        }

        private static void PublishFloat(FloatOutput output, ref float published, float value)
        {
            // Values approximately equal to the last one sent are skipped, so tiny jitter produces
            // no event.
            if (Mathf.Approximately(published, value)) return;
            published = value;
            output.OnNext(value);
        }

        public override void InitCustomUI()
        {
            VisualElement root = new VisualElement();
            // Only the mode is shown on the node. Hold times and the anchor come from ports or
            // saved data, and the seed only from saved data.
            root.Add(ModuleUIHelper.CreateEnumDropdown<FocusMode>(currentMode, this));
            GeneratedNode.AddContent(root);
        }

        public override void RefreshFromData()
        {
            Apply(focusData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Saves the mode and the three port values. Seed is not written here, so the
            // instance's existing seed is kept.
            focusData = (BlobFocusModuleData)md;
            focusData.mode = (int)currentMode.Value;
            focusData.holdMin = holdMinInput.Value;
            focusData.holdMax = holdMaxInput.Value;
            focusData.anchorY = anchorYInput.Value;
            return focusData;
        }

        protected override void OnModuleDestroy()
        {
            // Disposes the input ports when the module is removed.
            blobsInput.Dispose();
            nextInput.Dispose();
            holdMinInput.Dispose();
            holdMaxInput.Dispose();
            anchorYInput.Dispose();
        }
    }
}
