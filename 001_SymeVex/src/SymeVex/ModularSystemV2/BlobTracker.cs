using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// Stable identities for detected blobs, so the same blob keeps the same id from
    /// frame to frame instead of taking its index in the detector's shifting blob list.
    ///
    /// Greedy nearest-centroid matching: each measurement claims the closest unclaimed
    /// track within moveDistance, leftovers start new tracks, and a track only dies after
    /// it has gone unseen for more than holdTicks.
    /// Displayed positions are additionally damped to smooth out jitter.
    public sealed class BlobTracker
    {
        /// <summary>
        /// Size of the track table; new blobs beyond it are not tracked for that tick.
        /// </summary>
        public const int MaxTracked = 128;
        /// <summary>
        /// Measurements beyond this count per tick are silently dropped by Add. This also caps the
        /// output budget.
        /// </summary>
        public const int MaxMeasurements = 64;

        private struct Tracked
        {
            public int id;
            public Vector2 center;   // displayed (damped) position
            public Vector2 rawCenter; // last measured position the match gate is measured against
            public Vector2 size;
            public float area;
            public float age;
            public int missedTicks;
        }

        private struct Measurement
        {
            public Vector2 center;
            public Vector2 size;
            public float area;
        }

        private readonly Tracked[] tracked = new Tracked[MaxTracked];
        private readonly bool[] claimed = new bool[MaxTracked];
        private readonly Measurement[] measurements = new Measurement[MaxMeasurements];
        private int trackedCount;
        private int measurementCount;
        private int nextId;

        /// <summary>
        /// Must be called before the Add calls of each tick; measurements from earlier ticks are
        /// discarded.
        /// </summary>
        public void BeginTick() => measurementCount = 0;

        public void Add(Vector2 center, Vector2 size, float area)
        {
            if (measurementCount >= MaxMeasurements) return;
            measurements[measurementCount++] = new Measurement { center = center, size = size, area = area };
        }

        /// smoothing : 0..0.95, how strongly a track's displayed position lags behind its
        ///             latest measurement (0 = snap to the raw detection)
        /// moveDistance : 0.02..0.5 in 0..1 space, farthest a blob may travel per tick
        ///                and still count as the same blob
        public void Commit(float dt, float smoothing, float moveDistance, int holdTicks, int budget, BlobData output)
        {
            // Only the first trackedCount entries matter; slots for tracks created this tick are
            // set when they are appended.
            for (int i = 0; i < trackedCount; i++) claimed[i] = false;

            float gain = 1f - Mathf.Clamp(smoothing, 0f, 0.95f);
            float maxDistance = Mathf.Clamp(moveDistance, 0.02f, 0.5f);
            int maxMissed = Mathf.Clamp(holdTicks, 0, 10);
            // Budget of at least 1 and at most MaxMeasurements, even though the table itself holds
            // up to MaxTracked.
            int maxTracked = Mathf.Clamp(budget, 1, MaxMeasurements);

            // The gate is measured against where a track last *reported* its blob, not where
            // its eased display position has drifted to.
            for (int m = 0; m < measurementCount; m++)
            {
                Measurement meas = measurements[m];

                int best = -1;
                // Starting at maxDistance makes the gate exclusive: a track exactly moveDistance
                // away never matches.
                float bestDistance = maxDistance;
                for (int i = 0; i < trackedCount; i++)
                {
                    if (claimed[i]) continue;
                    // Measurements are matched in arrival order, so an earlier measurement can
                    // claim a track that is closer to a later one.
                    float d = Vector2.Distance(tracked[i].rawCenter, meas.center);
                    if (d >= bestDistance) continue;
                    bestDistance = d;
                    best = i;
                }

                if (best >= 0)
                {
                    claimed[best] = true;
                    Tracked t = tracked[best];
                    t.rawCenter = meas.center;
                    // With smoothing 0.8, gain is 0.2, so the displayed center moves a fifth of
                    // the way to the new detection each tick.
                    t.center = Vector2.Lerp(t.center, meas.center, gain);
                    t.size = Vector2.Lerp(t.size, meas.size, gain);
                    t.area = Mathf.Lerp(t.area, meas.area, gain);
                    t.age += dt;
                    t.missedTicks = 0;
                    tracked[best] = t;
                    continue;
                }

                // When the table is full, unmatched measurements are dropped rather than evicting
                // a track.
                if (trackedCount >= MaxTracked) continue;
                tracked[trackedCount] = new Tracked
                {
                    id = nextId++,
                    center = meas.center,
                    rawCenter = meas.center,
                    size = meas.size,
                    area = meas.area,
                    age = 0f,
                    missedTicks = 0,
                };
                // A new track is marked claimed so that later measurements in the same tick cannot
                // match it and the miss pass does not count it.
                claimed[trackedCount] = true;
                trackedCount++;
            }

            int write = 0;
            for (int i = 0; i < trackedCount; i++)
            {
                Tracked t = tracked[i];
                if (!claimed[i])
                {
                    t.missedTicks++;
                    // A track survives holdTicks unseen ticks. With holdTicks 2 it is removed on
                    // the third consecutive miss; with 0 it is removed on its first miss.
                    if (t.missedTicks > maxMissed) continue;
                    t.age += dt;
                }
                // Compacts in place and keeps order, so older tracks stay ahead of newer ones.
                tracked[write++] = t;
            }
            trackedCount = write;

            // Over budget, drop the stalest holds first rather than a random tail
            while (trackedCount > maxTracked)
            {
                int worst = -1;
                int worstMissed = 0;
                for (int i = 0; i < trackedCount; i++)
                {
                    // Only tracks with at least one miss are candidates; ties keep the earliest
                    // index.
                    if (tracked[i].missedTicks <= worstMissed) continue;
                    worstMissed = tracked[i].missedTicks;
                    worst = i;
                }
                // If every remaining track was seen this tick, none is removed, so the output may
                // exceed the budget.
                if (worst < 0) break;
                for (int i = worst; i < trackedCount - 1; i++) tracked[i] = tracked[i + 1];
                trackedCount--;
            }

            output.EnsureCapacity(Mathf.Max(1, trackedCount));
            for (int i = 0; i < trackedCount; i++)
            {
                output.Blobs[i] = new BlobData.Blob
                {
                    id = tracked[i].id,
                    center = tracked[i].center,
                    size = tracked[i].size,
                    area = tracked[i].area,
                    age = tracked[i].age,
                };
            }
            output.Count = trackedCount;
            // Version is bumped on every commit, even an empty one, so consumers rebuild each
            // tick.
            output.Version++;
        }

        /// <summary>
        /// Drops all tracks but keeps nextId, so ids are not reused after a clear.
        /// </summary>
        public void Clear(BlobData output)
        {
            trackedCount = 0;
            output.Clear();
            output.Version++;
        }
    }
}
