using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SymeVex;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// Plays back the json3 <c>boundInterface.bindings</c> array for a running app
    /// instance.  Continuous kinds (audio / LFO) re-evaluate once per frame;
    /// MIDI bindings react to their mappings instead.  Examples:
    ///   { kind: "lfo", target: "art.body.scale_mul", min: 0.7, max: 1.3,
    ///     rate: 0.25, shape: "sine" }                 // rate = bars per cycle (or "h/d")
    ///   { kind: "audio", target: "color.hue_shift", source: "audio.bass",
    ///     min: 0, max: 0.4, smooth: 0.2 }
    ///
    /// LFO phase is anchored to the global PulsePlayerPlayback when available,
    /// otherwise it falls back to local Time.time so the app still works in
    /// editor scenes.
    /// </summary>
    public sealed class AppBindingEngine : IDisposable
    {
        private readonly SynapseAppInstance app;
        private readonly List<IAppBinding> bindings = new List<IAppBinding>();

        public AppBindingEngine(SynapseAppInstance app)
        {
            this.app = app;
        }

        public IReadOnlyList<IAppBinding> Bindings => bindings;

        /// <summary>Reset and apply a fresh bindings array; old instances get disposed.</summary>
        public void Rebuild(IEnumerable<JObject> bindingDescriptors)
        {
            // Every old binding leaves the target registry before it is disposed, so no registry
            // entry points at a disposed binding during the rebuild.
            foreach (var b in bindings)
            {
                SynapseAppTargetRegistry.UnregisterBinding(app.InstanceId, b.Id);
                b.Dispose();
            }
            bindings.Clear();
            // A null array just leaves the engine empty; the old bindings are already gone by this
            // point.
            if (bindingDescriptors == null) return;
            foreach (var descriptor in bindingDescriptors)
            {
                if (descriptor == null) continue;
                // A missing id falls back to "b" plus the current count, e.g. the third kept
                // descriptor becomes "b2". Skipped descriptors don't advance the count, so
                // generated ids can collide with explicit ones.
                string id = descriptor.Value<string>("id") ?? $"b{bindings.Count}";
                string kind = descriptor.Value<string>("kind") ?? "";
                var created = CreateBinding(id, kind, descriptor);
                // Unknown kinds return null and are dropped without a registry entry.
                if (created == null) continue;
                bindings.Add(created);
                SynapseAppTargetRegistry.RegisterBinding(app.InstanceId, created);
            }
        }

        /// <summary>Update an existing binding in place (live re-tune); false when id is unknown.</summary>
        public bool Update(string id, JObject bindingDescriptor)
        {
            // Only the first binding with a matching id is re-tuned; its kind and target stay the
            // same even if the descriptor names others.
            for (int i = 0; i < bindings.Count; i++)
            {
                if (bindings[i].Id != id) continue;
                bindings[i].Apply(bindingDescriptor);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds a single binding to a running engine without rebuilding the
        /// rest. Live demos can introduce one new gesture mid-performance and
        /// leave the existing bindings untouched.
        /// </summary>
        public void Add(JObject bindingDescriptor)
        {
            if (bindingDescriptor == null) return;
            string id = bindingDescriptor.Value<string>("id") ?? $"b{bindings.Count}";
            string kind = bindingDescriptor.Value<string>("kind") ?? "";
            // Any binding already holding this id is disposed and dropped first, so Add replaces
            // by id instead of stacking duplicates. The walk runs backwards so RemoveAt keeps the
            // remaining indices valid.
            for (int i = bindings.Count - 1; i >= 0; i--)
            {
                if (bindings[i].Id != id) continue;
                bindings[i].Dispose();
                bindings.RemoveAt(i);
            }
            IAppBinding created = CreateBinding(id, kind, bindingDescriptor);
            if (created == null) return;
            bindings.Add(created);
            SynapseAppTargetRegistry.RegisterBinding(app.InstanceId, created);
        }

        private IAppBinding CreateBinding(string id, string kind, JObject descriptor)
        {
            switch (kind)
            {
                case "lfo":
                    return new LfoBinding(id, ResolveTarget(descriptor), descriptor);
                case "audio":
                    return new FollowBinding(id, ResolveTarget(descriptor), this, descriptor);
                case "midi":
                    return new MidiBinding(id, ResolveTarget(descriptor), app.InstanceId, descriptor);
                default:
                    Debug.LogWarning($"[SynapseApp] Unknown binding kind '{kind}' for app '{app.InstanceId}'");
                    return null;
            }
        }

        public bool TryGetBinding(string id, out IAppBinding binding)
        {
            for (int i = 0; i < bindings.Count; i++)
            {
                if (bindings[i].Id != id) continue;
                binding = bindings[i];
                return true;
            }
            binding = null;
            return false;
        }

        /// <summary>Drop a binding. Returns false when id is unknown.</summary>
        public bool Remove(string id)
        {
            // Only the first match from the end is removed.
            for (int i = bindings.Count - 1; i >= 0; i--)
            {
                if (bindings[i].Id != id) continue;
                SynapseAppTargetRegistry.UnregisterBinding(app.InstanceId, bindings[i].Id);
                bindings[i].Dispose();
                bindings.RemoveAt(i);
                return true;
            }
            return false;
        }

        public void Evaluate()
        {
            // Beats and delta time are read once per frame, so every binding in the frame sees the
            // same clock.
            double beats = ResolveBeatsElapsed();
            float dt = Time.deltaTime;
            for (int i = 0; i < bindings.Count; i++)
            {
                var b = bindings[i];
                // MIDI bindings are skipped here because they write from mapping events, not per
                // frame.
                if (!b.IsContinuous) continue;
                b.Evaluate(beats, dt);
            }
        }

        private BindingTarget ResolveTarget(JObject descriptor)
        {
            return new BindingTarget(
                app.InstanceId,
                descriptor.Value<string>("target") ?? "");
        }

        private double ResolveBeatsElapsed()
        {
            var pulse = PulsePlayerPlayback.Instance;
            if (pulse == null)
                return Time.time * 2.0; // tempo-agnostic heartbeat for editor-only scenes
            return pulse.BeatsElapsed;
        }

        public float GetAudioLevel(Lasp.FilterType filter)
        {
            var mic = MicrophonePlayback.Instance;
            if (mic == null)
            {
                // Inactive objects are included in the search, and the result is cached into
                // Instance so the scene search runs only once while it succeeds.
                mic = UnityEngine.Object.FindFirstObjectByType<MicrophonePlayback>(FindObjectsInactive.Include);
                // With no microphone at all, audio bindings read silence and drive targets to
                // their min.
                if (mic == null) return 0f;
                MicrophonePlayback.Instance = mic;
            }

            float raw = filter switch
            {
                Lasp.FilterType.LowPass => mic.Bass.Level,
                Lasp.FilterType.BandPass => mic.Mid.Level,
                Lasp.FilterType.HighPass => mic.High.Level,
                _ => mic.Filtered.Level,
            };
            // The level is normalised back to the default gain so the user's gain knob doesn't
            // rescale bindings. For example, at twice the default linear gain, a raw level of 0.6
            // reads as 0.3.
            float gain = GainModel.GainToLinear(mic.Gain.Value);
            float reference = GainModel.GainToLinear(GainModel.DefaultGainDb);
            // A near-zero gain skips the division and returns the raw level rather than blowing
            // up.
            return gain > 1e-6f ? raw * (reference / gain) : raw;
        }

        public void Dispose()
        {
            foreach (var b in bindings)
            {
                SynapseAppTargetRegistry.UnregisterBinding(app.InstanceId, b.Id);
                b.Dispose();
            }
            bindings.Clear();
        }
    }
}
