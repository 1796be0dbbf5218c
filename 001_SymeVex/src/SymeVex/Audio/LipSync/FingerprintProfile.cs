/*
 * Defines the band weighting and peak-pairing settings used for fingerprinting, plus a fixed set
 * of five presets built once in the static constructor. Each preset goes through Register, which
 * stores it both in a dictionary keyed by Id and in a list that keeps registration order. Get
 * turns a stored profile id back into a preset and falls back to Balanced when the id is empty or
 * not registered. All properties are get-only, so a profile's settings are fixed once it is
 * constructed.
 */
using System;
using System.Collections.Generic;

namespace SymeVex.Audio.LipSync
{
    /// <summary>
    /// Configurable frequency band weighting profile for audio fingerprinting.
    /// Different profiles emphasize different frequency ranges, making fingerprints
    /// more robust for specific vocal types (male, female, vocaloid).
    /// </summary>
    [Serializable]
    public class FingerprintProfile
    {
        /// <summary>
        /// One weighted slice of the spectrum, covering bins StartBin up to but not including
        /// EndBin. For example, BandDef(80, 160, 1.8f) covers 80 bins with a weight of 1.8.
        /// </summary>
        [Serializable]
        public struct BandDef
        {
            public int StartBin;
            public int EndBin;   // exclusive
            public float Weight; // 0.0 - 2.0 (1.0 = normal)

            public BandDef(int start, int end, float weight)
            {
                StartBin = start;
                EndBin = end;
                Weight = weight;
            }
        }

        /// <summary>
        /// Keyed by Id with the default case-sensitive string comparer and filled only through
        /// Register. A second profile with an existing Id would replace the entry here.
        /// </summary>
        public static readonly Dictionary<string, FingerprintProfile> Presets = new Dictionary<string, FingerprintProfile>();

        public string Id { get; }
        public string Name { get; }
        public BandDef[] Bands { get; }
        public float BaseThreshold { get; }
        public int PeakNeighborhoodFreq { get; }
        public int PeakNeighborhoodTime { get; }
        public int TargetZoneTimeMin { get; }
        public int TargetZoneTimeMax { get; }
        public int TargetZoneFreqMax { get; }
        public int MaxPairsPerAnchor { get; }

        /// <summary>
        /// The default arguments are the same values the Balanced preset passes explicitly. The
        /// bands array is stored as given, not copied.
        /// </summary>
        public FingerprintProfile(
            string id,
            string name,
            BandDef[] bands,
            float baseThreshold = 3.0f,
            int peakNeighborhoodFreq = 7,
            int peakNeighborhoodTime = 3,
            int targetZoneTimeMin = 2,
            int targetZoneTimeMax = 40,
            int targetZoneFreqMax = 80,
            int maxPairsPerAnchor = 3)
        {
            Id = id;
            Name = name;
            Bands = bands;
            BaseThreshold = baseThreshold;
            PeakNeighborhoodFreq = peakNeighborhoodFreq;
            PeakNeighborhoodTime = peakNeighborhoodTime;
            TargetZoneTimeMin = targetZoneTimeMin;
            TargetZoneTimeMax = targetZoneTimeMax;
            TargetZoneFreqMax = targetZoneFreqMax;
            MaxPairsPerAnchor = maxPairsPerAnchor;
        }

        /// <summary>
        /// These are assigned only inside the static constructor. They are set by the time any
        /// static member of the class is first used.
        /// </summary>
        public static FingerprintProfile Balanced { get; private set; }
        public static FingerprintProfile MaleVocal { get; private set; }
        public static FingerprintProfile FemaleVocal { get; private set; }
        public static FingerprintProfile Vocaloid { get; private set; }
        public static FingerprintProfile HighPitch { get; private set; }

        /// <summary>All profiles in display order, for UI enumeration.</summary>
        public static readonly List<FingerprintProfile> PresetList = new List<FingerprintProfile>();

        /// <summary>
        /// Static field initializers run before this body, so Presets and PresetList already exist
        /// when Register adds to them. The order of these calls sets PresetList order: Balanced,
        /// Male Vocal, Female Vocal, Vocaloid, High Pitch.
        /// </summary>
        static FingerprintProfile()
        {
            // The bands touch end to end and double in width, covering bins 0 to 2048. Every band
            // has weight 1.0 except the top one at 0.6.
            Balanced = Register(new FingerprintProfile(
                id: "balanced",
                name: "Balanced",
                bands: new[]
                {
                    new BandDef(0, 40, 1.0f),
                    new BandDef(40, 80, 1.0f),
                    new BandDef(80, 160, 1.0f),
                    new BandDef(160, 320, 1.0f),
                    new BandDef(320, 512, 1.0f),
                    new BandDef(512, 1024, 1.0f),
                    new BandDef(1024, 2048, 0.6f),
                },
                baseThreshold: 3.0f,
                peakNeighborhoodFreq: 7,
                peakNeighborhoodTime: 3,
                targetZoneTimeMin: 2,
                targetZoneTimeMax: 40,
                targetZoneFreqMax: 80,
                maxPairsPerAnchor: 3));

            // Compared with Balanced, this lowers the threshold to 2.5, widens the frequency
            // neighborhood to 8 and narrows the frequency target zone to 60. Weight peaks at 1.8
            // in bins 80 to 160.
            MaleVocal = Register(new FingerprintProfile(
                id: "male_vocal",
                name: "Male Vocal",
                bands: new[]
                {
                    new BandDef(0, 40, 0.6f),
                    new BandDef(40, 80, 1.5f),      // Sub-bass of male voice
                    new BandDef(80, 160, 1.8f),     // Fundamental (80-150Hz)
                    new BandDef(160, 320, 1.5f),    // H1-H4
                    new BandDef(320, 512, 0.8f),    // H5-H7
                    new BandDef(512, 1024, 0.4f),   // Low presence
                    new BandDef(1024, 2048, 0.2f),  // High frequency (less informative)
                },
                baseThreshold: 2.5f,
                peakNeighborhoodFreq: 8,
                peakNeighborhoodTime: 3,
                targetZoneTimeMin: 2,
                targetZoneTimeMax: 40,
                targetZoneFreqMax: 60,
                maxPairsPerAnchor: 3));

            // Splits Balanced's 512 to 1024 range into two bands, giving eight bands in all.
            // Weight peaks at 1.8 in bins 160 to 320, and the frequency target zone is widened to
            // 100.
            FemaleVocal = Register(new FingerprintProfile(
                id: "female_vocal",
                name: "Female Vocal",
                bands: new[]
                {
                    new BandDef(0, 40, 0.4f),
                    new BandDef(40, 80, 0.8f),
                    new BandDef(80, 160, 1.3f),     // F0 of female voice is higher
                    new BandDef(160, 320, 1.8f),    // Sibilant/formants
                    new BandDef(320, 512, 1.6f),
                    new BandDef(512, 768, 1.2f),
                    new BandDef(768, 1024, 0.8f),
                    new BandDef(1024, 2048, 0.5f),
                },
                baseThreshold: 2.5f,
                peakNeighborhoodFreq: 6,
                peakNeighborhoodTime: 3,
                targetZoneTimeMin: 2,
                targetZoneTimeMax: 40,
                targetZoneFreqMax: 100,
                maxPairsPerAnchor: 3));

            // Uses nine bands, with weight peaking at 1.8 in bins 512 to 768. The threshold is the
            // lowest so far at 2.0, the peak neighborhood is 5 by 2, and each anchor allows up to
            // 4 pairs.
            Vocaloid = Register(new FingerprintProfile(
                id: "vocaloid",
                name: "Vocaloid",
                bands: new[]
                {
                    new BandDef(0, 40, 0.3f),
                    new BandDef(40, 80, 0.5f),
                    new BandDef(80, 160, 0.8f),     // Lower harmonics suppressed
                    new BandDef(160, 320, 1.3f),    // Mid harmonics
                    new BandDef(320, 512, 1.6f),
                    new BandDef(512, 768, 1.8f),    // Synth fundamentals here
                    new BandDef(768, 1024, 1.6f),
                    new BandDef(1024, 1536, 1.4f),
                    new BandDef(1536, 2048, 0.8f),
                },
                baseThreshold: 2.0f,
                peakNeighborhoodFreq: 5,
                peakNeighborhoodTime: 2,
                targetZoneTimeMin: 2,
                targetZoneTimeMax: 40,
                targetZoneFreqMax: 120,
                maxPairsPerAnchor: 4));

            // Has the widest target zone of all presets, 50 frames by 140 bins, and the only band
            // weighted at the 2.0 maximum, bins 768 to 1024.
            HighPitch = Register(new FingerprintProfile(
                id: "high_pitch",
                name: "High Pitch / Bright",
                bands: new[]
                {
                    new BandDef(0, 40, 0.3f),
                    new BandDef(40, 80, 0.4f),
                    new BandDef(80, 160, 0.7f),
                    new BandDef(160, 320, 1.0f),
                    new BandDef(320, 512, 1.5f),
                    new BandDef(512, 768, 1.8f),
                    new BandDef(768, 1024, 2.0f),
                    new BandDef(1024, 1536, 1.5f),
                    new BandDef(1536, 2048, 1.0f),
                },
                baseThreshold: 2.0f,
                peakNeighborhoodFreq: 5,
                peakNeighborhoodTime: 2,
                targetZoneTimeMin: 2,
                targetZoneTimeMax: 50,
                targetZoneFreqMax: 140,
                maxPairsPerAnchor: 4));
        }

        /// <summary>
        /// Returns its argument so each static property can be assigned and registered in one
        /// expression.
        /// </summary>
        private static FingerprintProfile Register(FingerprintProfile profile)
        {
            Presets[profile.Id] = profile;
            PresetList.Add(profile);
            return profile;
        }

        /// <summary>Get a preset by ID, or Balanced as fallback.</summary>
        public static FingerprintProfile Get(string id)
        {
            // Null, an empty id, or an unknown id all give Balanced. The lookup is case-sensitive,
            // so Get("Vocaloid") returns Balanced, while Get("vocaloid") returns the Vocaloid
            // preset.
            return string.IsNullOrEmpty(id)
                ? Balanced
                : (Presets.TryGetValue(id, out var p) ? p : Balanced);
        }

        /// <summary>All registered profile IDs.</summary>
        public static IEnumerable<string> AllIds => Presets.Keys;
    }
}
