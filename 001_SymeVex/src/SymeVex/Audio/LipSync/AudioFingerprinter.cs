/*
 * Turns mono samples into a log-magnitude spectrogram using a Hann-windowed short-time transform
 * and an in-place radix-2 FFT. A profile then picks at most one local peak per band per frame, and
 * each peak is paired with later peaks into 32-bit hashes tagged with the anchor frame. Matching
 * votes on (track, frame offset) pairs in the database table for one profile and keeps the
 * most-voted pair. FingerprintAllProfiles computes the spectrogram once for every preset and for
 * the chroma hashes. MatchCombined takes the profile with the most votes and swaps in the chroma
 * time offset when that offset stands out clearly enough.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SymeVex.Audio.LipSync
{
    /// <summary>
    /// ピークベースの音声フィンガープリントエンジン。
    /// STFT（短時間フーリエ変換）でスペクトログラムを計算し、
    /// プロファイルに応じた周波数帯の局所ピークを抽出する。
    /// </summary>
    public static class AudioFingerprinter
    {
        // ---- STFTパラメータ ----

        /// <summary>サンプルレート（Hz）</summary>
        public const int SampleRate = 32000;

        /// <summary>FFTウィンドウサイズ（サンプル数）</summary>
        public const int FftSize = 4096;

        /// <summary>フレーム間のホップサイズ（サンプル数）</summary>
        public const int HopSize = 1024;

        /// <summary>周波数ビン数（FftSize/2）</summary>
        public const int FreqBins = 2048;

        /// <summary>
        /// Static cache of the last window built; MakeHannWindow hands back this same array while
        /// the requested size stays equal, so callers must not write into it.
        /// </summary>
        private static float[] _hannWindow;

        // ---- 公開API：フルパイプライン ----

        /// <summary>
        /// 音声サンプル列からスペクトログラムを計算する（プロファイル非依存）。
        /// </summary>
        public static float[][] ComputeSpectrogram(float[] samples)
        {
            // Counts windows that start inside the input, e.g. 32000 samples gives 27904/1024 = 27
            // (truncated) + 1 = 28 frames. Integer division truncates toward zero, so 3073 to 4095
            // samples still give one zero-padded frame, while 3072 or fewer give none.
            int numFrames = (samples.Length - FftSize) / HopSize + 1;
            if (numFrames <= 0)
            {
                return Array.Empty<float[]>();
            }

            float[][] spectrogram = new float[numFrames][];
            float[] window = MakeHannWindow(FftSize);
            // These two buffers are reused for every frame; only the per-frame magnitude arrays
            // are new, so rows of the result never share storage.
            float[] real = new float[FftSize];
            float[] imag = new float[FftSize];

            for (int f = 0; f < numFrames; f++)
            {
                int offset = f * HopSize;

                for (int i = 0; i < FftSize; i++)
                {
                    // Padding with zeros only happens in the single short frame described above;
                    // for every other frame the whole window lies inside the input.
                    real[i] = (offset + i < samples.Length)
                        ? samples[offset + i] * window[i]
                        : 0f;
                    // Must be reset each frame because the FFT wrote the previous frame's
                    // imaginary parts here.
                    imag[i] = 0f;
                }

                FFT(real, imag, FftSize);

                // Only the lower half of the bins is kept because a real input's upper half
                // mirrors it; each bin spans 32000/4096 = 7.8125 Hz.
                float[] magnitudes = new float[FreqBins];
                for (int i = 0; i < FreqBins; i++)
                {
                    float mag = Mathf.Sqrt(real[i] * real[i] + imag[i] * imag[i]);
                    // Stored as log10 plus 10, so a magnitude of 1 becomes 10 and 0.01 becomes 8;
                    // anything at or below 1e-10 becomes 0, which ChromaFingerprinter treats as
                    // silence.
                    magnitudes[i] = (mag > 1e-10f) ? Mathf.Log10(mag) + 10f : 0f;
                }

                spectrogram[f] = magnitudes;
            }

            return spectrogram;
        }

        /// <summary>
        /// スペクトログラムからプロファイルに応じた周波数帯の局所ピークを抽出する。
        /// </summary>
        public static List<Peak> ExtractPeaks(float[][] spectrogram, FingerprintProfile profile)
        {
            var peaks = new List<Peak>();
            int numFrames = spectrogram.Length;
            if (numFrames == 0)
            {
                return peaks;
            }

            // Width is taken from the first row, so every row is expected to be the same length,
            // as ComputeSpectrogram produces.
            int numBins = spectrogram[0].Length;
            int nFreq = profile.PeakNeighborhoodFreq;
            int nTime = profile.PeakNeighborhoodTime;
            float threshold = profile.BaseThreshold;

            for (int t = 0; t < numFrames; t++)
            {
                foreach (var band in profile.Bands)
                {
                    // Band limits are clamped to the spectrogram width, and EndBin is exclusive;
                    // empty or inverted bands are skipped.
                    int sBin = Mathf.Min(band.StartBin, numBins);
                    int eBin = Mathf.Min(band.EndBin, numBins);
                    if (sBin >= eBin) continue;

                    // A larger weight lowers the bar, e.g. BaseThreshold 6 with weight 2 gives 3;
                    // weights of 0.01 or less get 999, which in effect removes the band.
                    float bandThreshold = band.Weight > 0.01f ? threshold / band.Weight : 999f;

                    float bandMaxMag = 0f;
                    int bandMaxBin = -1;

                    for (int b = sBin; b < eBin; b++)
                    {
                        float mag = spectrogram[t][b];
                        if (mag < bandThreshold) continue;

                        // The neighbourhood spans ±nTime frames but is clamped in frequency to the
                        // band, so a stronger bin just outside the band does not suppress this
                        // one. Any neighbour that is equal or stronger disqualifies it, so flat
                        // plateaus yield no peak.
                        bool isLocalMax = true;
                        int tMin = Mathf.Max(0, t - nTime);
                        int tMax = Mathf.Min(numFrames - 1, t + nTime);
                        int bMin = Mathf.Max(sBin, b - nFreq);
                        int bMax = Mathf.Min(eBin - 1, b + nFreq);

                        for (int tt = tMin; tt <= tMax && isLocalMax; tt++)
                        {
                            for (int bb = bMin; bb <= bMax && isLocalMax; bb++)
                            {
                                if (tt == t && bb == b) continue;
                                if (spectrogram[tt][bb] >= mag) isLocalMax = false;
                            }
                        }

                        // Of the local maxima in this band and frame, only the strongest survives,
                        // so each band adds at most one peak per frame.
                        if (isLocalMax && mag > bandMaxMag)
                        {
                            bandMaxMag = mag;
                            bandMaxBin = b;
                        }
                    }

                    if (bandMaxBin >= 0)
                    {
                        peaks.Add(new Peak
                        {
                            Frame = t,
                            FreqBin = bandMaxBin,
                            Magnitude = bandMaxMag,
                        });
                    }
                }
            }

            return peaks;
        }

        /// <summary>
        /// ピーク群からアンカー・ターゲット ペアのハッシュを生成する。
        /// ハッシュ: [11bit アンカー周波数][11bit ターゲット周波数][10bit 時間差]
        /// </summary>
        public static List<HashEntry> GenerateHashes(List<Peak> peaks, FingerprintProfile profile)
        {
            var hashEntries = new List<HashEntry>();

            int zoneTimeMin = profile.TargetZoneTimeMin;
            int zoneTimeMax = profile.TargetZoneTimeMax;
            int zoneFreqMax = profile.TargetZoneFreqMax;
            int maxPairs = profile.MaxPairsPerAnchor;

            // Sorting by frame lets the pairing loop stop at the first target past zoneTimeMax;
            // targets in the same frame are ordered by bin.
            var sortedPeaks = peaks.OrderBy(p => p.Frame).ThenBy(p => p.FreqBin).ToList();

            for (int i = 0; i < sortedPeaks.Count; i++)
            {
                Peak anchor = sortedPeaks[i];
                int pairCount = 0;

                // maxPairs caps pairs per anchor, and targets are taken in sorted order, so the
                // earliest qualifying ones in time are used first.
                for (int j = i + 1; j < sortedPeaks.Count && pairCount < maxPairs; j++)
                {
                    Peak target = sortedPeaks[j];
                    int deltaTime = target.Frame - anchor.Frame;

                    // deltaTime is never negative after sorting; peaks in the anchor's own frame
                    // give 0 and are dropped whenever zoneTimeMin is above 0.
                    if (deltaTime < zoneTimeMin) continue;
                    if (deltaTime > zoneTimeMax) break;

                    int deltaFreq = Mathf.Abs(target.FreqBin - anchor.FreqBin);
                    if (deltaFreq > zoneFreqMax) continue;

                    // The masks keep each field within its width: bins 0..2047 fit 11 bits
                    // exactly, while a time gap of 1024 frames would wrap to 0.
                    int anchorFreq = anchor.FreqBin & 0x7FF;
                    int targetFreqBits = target.FreqBin & 0x7FF;
                    int deltaTimeBits = deltaTime & 0x3FF;

                    // Example: anchor bin 100, target bin 120, gap 5 gives (100<<21)|(120<<10)|5 =
                    // 209715200 + 122880 + 5 = 209838085. The target's absolute bin is encoded,
                    // not deltaFreq.
                    uint hash = ((uint)anchorFreq << 21)
                              | ((uint)targetFreqBits << 10)
                              | ((uint)deltaTimeBits);

                    hashEntries.Add(new HashEntry
                    {
                        Hash = hash,
                        Frame = anchor.Frame,
                    });

                    pairCount++;
                }
            }

            return hashEntries;
        }

        /// <summary>
        /// 音声サンプル列全体を処理してフィンガープリントを返す便利メソッド。
        /// </summary>
        public static List<HashEntry> Fingerprint(float[] samples, FingerprintProfile profile)
        {
            float[][] spectrogram = ComputeSpectrogram(samples);
            List<Peak> peaks = ExtractPeaks(spectrogram, profile);
            return GenerateHashes(peaks, profile);
        }

        /// <summary>既定プロファイル(Balanced)でフィンガープリント生成。</summary>
        public static List<HashEntry> Fingerprint(float[] samples)
        {
            return Fingerprint(samples, FingerprintProfile.Balanced);
        }

        /// <summary>全プロファイルのピークハッシュとクロマハッシュを1回のスペクトログラム計算で求める。</summary>
        public static FullFingerprintResult FingerprintAllProfiles(float[] samples)
        {
            // One spectrogram feeds every profile and the chroma pass, so all hash sets share the
            // same frame grid.
            float[][] spectrogram = ComputeSpectrogram(samples);

            var profileHashes = new Dictionary<string, List<HashEntry>>();
            foreach (var profile in FingerprintProfile.PresetList)
            {
                List<Peak> peaks = ExtractPeaks(spectrogram, profile);
                List<HashEntry> hashes = GenerateHashes(peaks, profile);
                // Results are keyed by profile Id, so a repeated Id in PresetList overwrites the
                // earlier entry.
                profileHashes[profile.Id] = hashes;
            }

            // The same SampleRate and FftSize keep chroma frames aligned with peak frames;
            // ChromaMatchResult.TimeOffset converts with the same 1024/32000.
            var chromaHashes = ChromaFingerprinter.Fingerprint(spectrogram, SampleRate, FftSize);

            return new FullFingerprintResult
            {
                PeakHashesByProfile = profileHashes,
                ChromaHashes = chromaHashes,
            };
        }

        /// <summary>
        /// 指定プロファイルでDBと照合して一致結果を返す。
        /// </summary>
        public static MatchResult? Match(List<HashEntry> queryHashes, FingerprintDatabase db, string profileId)
        {
            if (queryHashes.Count == 0) return null;

            Dictionary<uint, List<(int trackId, int frameOffset)>> byHash = db.GetHashTable(profileId);
            if (byHash == null || byHash.Count == 0) return null;

            // (trackId, offset) -> マッチ数
            var offsetVotes = new Dictionary<(int trackId, int offset), int>();

            foreach (HashEntry qh in queryHashes)
            {
                if (!byHash.TryGetValue(qh.Hash, out List<(int trackId, int frameOffset)> records))
                    continue;

                foreach ((int trackId, int frameOffset) tr in records)
                {
                    // A true match gives many hashes the same stored-minus-query difference, so
                    // the votes pile onto one key. Example: query frame 10 against stored frame
                    // 510 gives offset 500, which is 500 × 1024 / 32000 = 16 s.
                    int offset = tr.frameOffset - qh.Frame;
                    var key = (tr.trackId, offset);
                    if (offsetVotes.TryGetValue(key, out int count))
                        offsetVotes[key] = count + 1;
                    else
                        offsetVotes[key] = 1;
                }
            }

            if (offsetVotes.Count == 0) return null;

            // OrderByDescending is stable, so on a tie the entry the dictionary enumerates first
            // wins.
            var best = offsetVotes.OrderByDescending(kv => kv.Value).First();
            // Votes divided by query hash count, e.g. 30 of 200 gives 0.15; it is clamped to 0..1
            // when the result is stored.
            float confidence = (float)best.Value / queryHashes.Count;

            // Fewer than three agreeing hashes is rejected however high the ratio is.
            if (best.Value < 3) return null;

            FingerprintDatabase.TrackInfo trackInfo = db.GetTrackInfo(best.Key.trackId);

            return new MatchResult
            {
                TrackId = best.Key.trackId,
                TrackPath = trackInfo?.FilePath ?? "",
                ProfileId = profileId,
                FrameOffset = best.Key.offset,
                MatchCount = best.Value,
                Confidence = Mathf.Clamp01(confidence),
            };
        }

        /// <summary>プロファイル別の照合結果から一致数最大のものを選び、クロマ照合で時間オフセットを補正する。</summary>
        public static CombinedMatchResult? MatchCombined(FullFingerprintResult queryFingerprints, FingerprintDatabase db)
        {
            MatchResult? bestPeakResult = null;

            // Profiles are compared by raw MatchCount, and because the comparison is strict, the
            // first profile enumerated keeps a tie.
            foreach (var kv in queryFingerprints.PeakHashesByProfile)
            {
                MatchResult? result = Match(kv.Value, db, kv.Key);
                if (result.HasValue)
                {
                    if (!bestPeakResult.HasValue || result.Value.MatchCount > bestPeakResult.Value.MatchCount)
                    {
                        bestPeakResult = result;
                    }
                }
            }

            if (!bestPeakResult.HasValue)
            {
                return null;
            }

            MatchResult peakResult = bestPeakResult.Value;

            ChromaFingerprinter.ChromaMatchResult? chromaResult =
                ChromaFingerprinter.MatchPosition(queryFingerprints.ChromaHashes, db.ChromaTable, peakResult.TrackId);

            // The chroma offset is used only if its best offset has at least 1.5 times the
            // runner-up's votes, e.g. 12 vs 6 gives 2.0 and is used, while 9 vs 7 gives about 1.29
            // and keeps the peak offset. Confidence always comes from the peak match.
            bool chromaRefined = chromaResult.HasValue && chromaResult.Value.PeakRatio >= 1.5f;
            float finalTimeOffset = chromaRefined
                ? chromaResult.Value.TimeOffset
                : peakResult.TimeOffset;

            return new CombinedMatchResult
            {
                TrackId = peakResult.TrackId,
                TrackPath = peakResult.TrackPath,
                ProfileId = peakResult.ProfileId,
                TimeOffset = finalTimeOffset,
                Confidence = peakResult.Confidence,
                ChromaRefined = chromaRefined,
                ChromaPeakRatio = chromaResult?.PeakRatio ?? 0f,
                PeakMatchCount = peakResult.MatchCount,
                ChromaMatchCount = chromaResult?.MatchCount ?? 0,
            };
        }

        /// <summary>Balancedプロファイルで照合。</summary>
        public static MatchResult? Match(List<HashEntry> queryHashes, FingerprintDatabase db)
        {
            return Match(queryHashes, db, FingerprintProfile.Balanced.Id);
        }

        // ---- 内部ユーティリティ ----

        private static float[] MakeHannWindow(int size)
        {
            // The cache is rebuilt only when a different size is asked for.
            if (_hannWindow != null && _hannWindow.Length == size)
            {
                return _hannWindow;
            }

            _hannWindow = new float[size];
            for (int i = 0; i < size; i++)
            {
                // This is the symmetric form, dividing by size-1: both ends are 0 and the middle
                // is close to 1.
                _hannWindow[i] = 0.5f * (1f - Mathf.Cos(2f * Mathf.PI * i / (size - 1)));
            }
            return _hannWindow;
        }

        /// <summary>
        /// In-place Cooley-Tukey FFT（バタフライ演算）。
        /// </summary>
        private static void FFT(float[] real, float[] imag, int n)
        {
            // n must be a power of two (4096 here); the first loop reorders elements into
            // bit-reversed index order.
            int halfN = n >> 1;
            int j = 0;

            // j holds the bit reversal of i, and swapping only when i < j exchanges each pair
            // once.
            for (int i = 0; i < n - 1; i++)
            {
                if (i < j)
                {
                    (real[i], real[j]) = (real[j], real[i]);
                    (imag[i], imag[j]) = (imag[j], imag[i]);
                }
                int m = halfN;
                while (m <= j)
                {
                    j -= m;
                    m >>= 1;
                }
                j += m;
            }

            // Each stage merges pairs of half-size blocks; the twiddle e^(-2πiu/step) is advanced
            // by complex multiplication instead of calling cos and sin per element. This is a
            // forward transform with no scaling.
            for (int step = 2; step <= n; step <<= 1)
            {
                float angle = -2f * Mathf.PI / step;
                float wReal = Mathf.Cos(angle);
                float wImag = Mathf.Sin(angle);

                for (int group = 0; group < n; group += step)
                {
                    float twRe = 1f;
                    float twIm = 0f;

                    for (int k = step >> 1, u = 0; u < k; u++)
                    {
                        int i1 = group + u;
                        int i2 = i1 + k;

                        float tmpRe = twRe * real[i2] - twIm * imag[i2];
                        float tmpIm = twRe * imag[i2] + twIm * real[i2];

                        real[i2] = real[i1] - tmpRe;
                        imag[i2] = imag[i1] - tmpIm;
                        real[i1] += tmpRe;
                        imag[i1] += tmpIm;

                        float newTwRe = twRe * wReal - twIm * wImag;
                        twIm = twRe * wImag + twIm * wReal;
                        twRe = newTwRe;
                    }
                }
            }
        }

        // ---- データ型 ----

        /// <summary>
        /// フィンガープリントハッシュ1件。
        /// bit31-21: アンカー周波数（11bit = 2048ビン）
        /// bit20-10: ターゲット周波数（11bit）
        /// bit9-0:   アンカー→ターゲット時間差（10bit）
        /// </summary>
        public struct HashEntry
        {
            public uint Hash;
            /// <summary>
            /// Anchor frame index in hop units (1024 samples).
            /// </summary>
            public int Frame;
        }

        /// <summary>スペクトログラムピーク1件。</summary>
        public struct Peak
        {
            public int Frame;
            public int FreqBin;
            public float Magnitude;
        }

        /// <summary>照合結果1件。</summary>
        public struct MatchResult
        {
            public int TrackId;
            public string TrackPath;
            public string ProfileId;
            /// <summary>
            /// Stored frame minus query frame; a positive value means the query starts that many
            /// frames into the stored track.
            /// </summary>
            public int FrameOffset;
            public int MatchCount;
            public float Confidence;

            /// <summary>
            /// Each frame is 1024/32000 = 0.032 s, so 500 frames gives 16 s.
            /// </summary>
            public float TimeOffset => (float)FrameOffset * HopSize / SampleRate;
        }

        /// <summary>全プロファイル＋クロマの一括抽出結果。</summary>
        public struct FullFingerprintResult
        {
            public Dictionary<string, List<HashEntry>> PeakHashesByProfile;
            public List<ChromaFingerprinter.ChromaHashEntry> ChromaHashes;
        }

        /// <summary>集約照合結果（ピーク照合＋クロマ補正）。</summary>
        public struct CombinedMatchResult
        {
            public int TrackId;
            public string TrackPath;
            public string ProfileId;
            public float TimeOffset;
            public float Confidence;
            public bool ChromaRefined;
            public float ChromaPeakRatio;
            public int PeakMatchCount;
            public int ChromaMatchCount;
        }
    }
}
