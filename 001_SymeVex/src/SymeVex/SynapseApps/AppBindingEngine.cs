using System.Collections.Generic;
using Lasp;
using SymeVex.ModularSystemV2;
using SymeVex.Wrapper;
using UnityEngine;

namespace SymeVex.SynapseApps
{
    // Evaluates continuous app bindings once per Update, passing the elapsed beat count (advanced by
    // dt * BPM / 60, with 120 BPM as fallback when no tempo is available) and the frame delta.
    // Also provides normalized audio levels per filter type; one AudioLevelTracker per filter type is created on
    // demand and kept alive for the engine's lifetime.
    public sealed class AppBindingEngine : MonoBehaviour
    {
        private readonly List<IAppBinding> continuous = new List<IAppBinding>();
        private readonly Dictionary<FilterType, AudioLevelTracker> audioTrackers = new Dictionary<FilterType, AudioLevelTracker>();
        private GameObject audioRoot;
        private double beatsElapsed;

        public static AppBindingEngine Ensure(SynapseAppRuntime runtime)
        {
            if (runtime == null) return null;
            var existing = runtime.GetComponent<AppBindingEngine>();
            return existing != null ? existing : runtime.gameObject.AddComponent<AppBindingEngine>();
        }

        public void Add(IAppBinding binding)
        {
            if (binding == null || !binding.IsContinuous)
            {
                return;
            }

            if (!continuous.Contains(binding)) continuous.Add(binding);
        }

        public void Remove(IAppBinding binding)
        {
            if (binding == null)
            {
                return;
            }

            continuous.Remove(binding);
        }

        private void Update()
        {
            var dt = Time.deltaTime;
            var bpm = CurrentBpm();
            // Beats accumulate per frame at the tempo current that frame, so a BPM change alters
            // the rate from then on without rescaling earlier beats; e.g. 0.5 s at 120 BPM adds 1
            // beat.
            beatsElapsed += dt * (bpm / 60.0);
            // Index loop over the live list; a binding that adds or removes bindings during
            // Evaluate changes what this pass visits.
            for (var i = 0; i < continuous.Count; i++)
            {
                continuous[i].Evaluate(beatsElapsed, dt);
            }
        }

        private static double CurrentBpm()
        {
            var tempo = GlobalTempoWrapper.Instance?.globalTempo;
            var bpm = tempo != null ? tempo.bpm.Value : 0f;
            // A missing tempo or a bpm of zero or below falls back to 120.
            return bpm > 0f ? bpm : 120.0;
        }

        // Normalized audio level (0–1) for a filter type, sourced from the default capture device via Lasp.AudioLevelTracker.
        public float GetAudioLevel(FilterType filter)
        {
            // A tracker whose object was destroyed compares equal to null under Unity's rules, so
            // it is recreated here.
            if (!audioTrackers.TryGetValue(filter, out var tracker) || tracker == null)
            {
                tracker = CreateTracker(filter);
                audioTrackers[filter] = tracker;
            }

            return tracker != null ? tracker.normalizedLevel : 0f;
        }

        private AudioLevelTracker CreateTracker(FilterType filter)
        {
            if (audioRoot == null)
            {
                audioRoot = new GameObject("[SynapseAppAudioTrackers]");
                // Parenting under the engine means the trackers are destroyed along with the
                // runtime object.
                audioRoot.transform.SetParent(transform, false);
            }

            var go = new GameObject($"AudioLevelTracker_{filter}");
            go.transform.SetParent(audioRoot.transform, false);
            var tracker = go.AddComponent<AudioLevelTracker>();
            tracker.useDefaultDevice = true;
            tracker.filterType = filter;
            tracker.autoGain = true;
            return tracker;
        }

        private void OnDestroy()
        {
            continuous.Clear();
            // Clearing drops references only; the tracker objects go away with audioRoot.
            audioTrackers.Clear();
            if (audioRoot != null)
            {
                Destroy(audioRoot);
                audioRoot = null;
            }
        }
    }
}
