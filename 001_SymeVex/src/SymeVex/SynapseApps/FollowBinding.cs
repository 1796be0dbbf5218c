/*
 * Maps a live microphone level onto a numeric target every frame. Apply turns the descriptor's
 * source string into a filter band and reads the min, max and smooth settings. Evaluate asks the
 * engine for that band's level, smooths it with a one-pole filter and writes the result scaled
 * into min..max. The smoothing state survives Apply calls, so retuning does not restart the
 * follower.
 */
using Lasp;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// Audio reactive binding — reads MicrophonePlayback's filtered levels and
    /// writes them to a numeric target, mapped into the min/max range.
    /// </summary>
    public sealed class FollowBinding : IAppBinding
    {
        private readonly BindingTarget target;
        private readonly AppBindingEngine engine;
        private FilterType filter;
        private string source;
        private float min;
        private float max;
        private float smooth; // 0..1, 0 = snappy, 1 = lazy
        private float smoothed;
        private bool primed;

        public FollowBinding(string id, BindingTarget target, AppBindingEngine engine, JObject parameters)
        {
            Id = id;
            this.target = target;
            this.engine = engine;
            Apply(parameters);
        }

        public string Id { get; }
        public string Kind => "follow";
        public bool IsContinuous => true;

        public void Apply(JObject parameters)
        {
            // A missing source becomes "audio.level", which falls through MapFilter to the
            // unfiltered Bypass band, as any unrecognised string does; lower-casing lets
            // "Audio.Bass" match.
            source = (parameters.Value<string>("source") ?? "audio.level").ToLowerInvariant();
            filter = MapFilter(source);
            min = parameters.Value<float?>("min") ?? 0f;
            max = parameters.Value<float?>("max") ?? 1f;
            // Out-of-range smoothing is clamped, so 2 behaves as 1 and -1 behaves as 0.
            smooth = Mathf.Clamp01(parameters.Value<float?>("smooth") ?? 0.5f);
        }

        private static FilterType MapFilter(string source)
        {
            switch (source)
            {
                case "audio.bass": return FilterType.LowPass;
                case "audio.mid": return FilterType.BandPass;
                case "audio.high": return FilterType.HighPass;
                default: return FilterType.Bypass;
            }
        }

        public void Evaluate(double beatsElapsed, float deltaTime)
        {
            float raw = engine.GetAudioLevel(filter);
            if (!primed)
            {
                // The first sample seeds the filter directly, so the output does not glide up from
                // zero.
                smoothed = raw;
                primed = true;
            }
            else if (smooth > 0f)
            {
                // 1-pole low-pass. smooth = 1 keeps most of the previous
                // value (500 ms time constant), smooth = 0 follows raw.
                float tauSeconds = Mathf.Lerp(0.005f, 0.5f, smooth);
                // Worked example: smooth 0.5 gives tau 0.2525 s, and at 60 fps dt ≈ 0.0167, so
                // alpha ≈ 0.064 and the value moves about 6% of the way toward raw each frame.
                float alpha = 1f - Mathf.Exp(-deltaTime / Mathf.Max(0.0001f, tauSeconds));
                smoothed = Mathf.Lerp(smoothed, raw, alpha);
            }
            else
            {
                smoothed = raw;
            }
            // Because smoothed is clamped before mapping, levels above 1 saturate at max and
            // negative levels sit at min.
            target.Write(Mathf.Lerp(min, max, Mathf.Clamp01(smoothed)));
        }

        public JObject Describe()
        {
            return new JObject
            {
                ["id"] = Id,
                ["kind"] = Kind,
                ["target"] = target.DescriptorKey,
                ["source"] = source,
                ["min"] = min,
                ["max"] = max,
                ["smooth"] = smooth,
            };
        }

        public void Dispose()
        {
        }
    }
}
