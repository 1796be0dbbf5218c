/*
 * Produces a periodic 0..1 waveform and writes it, mapped into min..max, to a numeric target.
 * Apply chooses one of two clocks. In tempo-synced mode it converts a bar count into cycles per
 * beat and reads the beat count passed to Evaluate. In Hz mode it adds up the frame deltas in its
 * own seconds counter. The phase offset and the chosen shape apply in both modes.
 */
using System;
using Newtonsoft.Json.Linq;
using SymeVex.ModularSystemV2;
using UnityEngine;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// LFO-driven modulation of a numeric Module parameter. Phase follows the
    /// elapsed beats handed in by the engine, or accumulated frame time when
    /// the rate is given in Hz.
    /// </summary>
    public sealed class LfoBinding : IAppBinding
    {
        private readonly BindingTarget target;
        private float min;
        private float max;
        private float phase;
        private string shape;
        private double cyclesPerBeat;
        private double hz;
        private bool useHz;
        private string rateLabel;
        private double wallSeconds;

        public LfoBinding(string id, BindingTarget target, JObject parameters)
        {
            Id = id;
            this.target = target;
            Apply(parameters);
        }

        public string Id { get; }
        public string Kind => "lfo";
        public bool IsContinuous => true;

        public void Apply(JObject parameters)
        {
            min = parameters.Value<float?>("min") ?? 0f;
            max = parameters.Value<float?>("max") ?? 1f;
            phase = parameters.Value<float?>("phase") ?? 0f;
            shape = (parameters.Value<string>("shape") ?? "sine").ToLowerInvariant();

            // `rate` accepts either "h/d" (bars per full cycle) or
            // `{ hz: 0.5 }`; a top-level `hz` also selects a flat Hz rate.
            double? rawHz = parameters.Value<double?>("hz");
            JToken rateToken = parameters["rate"];
            // When both are present, a top-level hz takes precedence over rate.hz.
            bool asHz = rawHz.HasValue ||
                        (rateToken is JObject rateObj && rateObj["hz"] != null);
            if (asHz)
            {
                useHz = true;
                hz = rawHz ?? (rateToken as JObject).Value<double>("hz");
                // A zero or negative frequency falls back to one cycle per second.
                if (hz <= 0) hz = 1d;
                rateLabel = $"{hz}hz";
            }
            else
            {
                useHz = false;
                double rateBars = ParseBars(rateToken?.Value<string>() ?? "1");
                rateLabel = rateToken?.Value<string>() ?? "1";
                // One cycle spans rateBars × 4 beats, floored at 0.0001. For example, rate "1/2"
                // gives 0.5 bars, so 2 beats per cycle and cyclesPerBeat 0.5.
                double oneBarSeconds = Math.Max(0.0001, rateBars * 4d);
                cyclesPerBeat = 1d / oneBarSeconds;
            }
        }

        private static double ParseBars(string rate)
        {
            // Parses "n/d" as a fraction and anything else as a plain number of bars, so "3/4"
            // gives 0.75. A zero denominator, a leading slash, unparsable text or a plain value ≤
            // 0 all yield 1.
            if (string.IsNullOrEmpty(rate)) return 1d;
            int slash = rate.IndexOf('/');
            if (slash > 0)
            {
                double num, den;
                if (double.TryParse(rate.Substring(0, slash), out num) &&
                    double.TryParse(rate.Substring(slash + 1), out den) &&
                    den != 0)
                {
                    return num / den;
                }
                return 1d;
            }
            return double.TryParse(rate, out var bars) && bars > 0 ? bars : 1d;
        }

        public void Evaluate(double beatsElapsed, float deltaTime)
        {
            double wave;
            if (useHz)
            {
                // wallSeconds only ever grows here and Apply does not reset it, so retuning the Hz
                // rate keeps the running time.
                wallSeconds += deltaTime;
                wave = Frac(wallSeconds * hz + phase);
            }
            else
            {
                // Example: 6 beats × 0.5 + phase 0.25 = 3.25, which wraps to 0.25.
                wave = Frac(beatsElapsed * cyclesPerBeat + phase);
            }
            float value01 = Waveform(wave);
            target.Write(Mathf.Lerp(min, max, value01));
        }

        private float Waveform(double t)
        {
            switch (shape)
            {
                case "triangle":
                    // Triangle rises from 0 to 1 over the first half-cycle and falls back to 0
                    // over the second.
                    return t < 0.5 ? (float)(t * 2d) : (float)(2d - t * 2d);
                case "saw":
                    return (float)t;
                case "square":
                    return t < 0.5 ? 1f : 0f;
                case "sine":
                default:
                    // Sine is 0.5 at t = 0 and peaks at 1 at t = 0.25.
                    return (float)((Math.Sin(t * Math.PI * 2d) + 1d) * 0.5d);
            }
        }

        private static double Frac(double v)
        {
            // Wraps into [0,1) for negative inputs too, so -0.25 becomes 0.75.
            double r = v - Math.Floor(v);
            return r < 0 ? r + 1 : r;
        }

        public JObject Describe()
        {
            return new JObject
            {
                ["id"] = Id,
                ["kind"] = Kind,
                ["target"] = target.DescriptorKey,
                ["shape"] = shape,
                ["rate"] = rateLabel,
                ["min"] = min,
                ["max"] = max,
                ["phase"] = phase,
            };
        }

        public void Dispose()
        {
        }
    }
}
