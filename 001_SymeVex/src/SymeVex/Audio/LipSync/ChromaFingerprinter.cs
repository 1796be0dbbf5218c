/*
 * Folds spectrogram bins from about 65 Hz up to 8 kHz into 12 pitch classes per frame and scales
 * each frame so its largest class is 1. Windows of 4 frames, started every 2 frames, are then
 * encoded as 32-bit hashes made from the top two classes of each frame. MatchPosition votes on
 * offsets for a single track already chosen by peak matching. It returns the winning offset with
 * its ratio to the runner-up, which MatchCombined uses to decide whether to trust it. Input values
 * are expected in ComputeSpectrogram's log10-plus-10 form.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.Audio.LipSync
{
    /// <summary>
    /// クロマフィンガープリント：ピッチクラス（C, C#, D, ..., B）単位で局所エネルギー配置を符号化し
    /// 孤立ピーク欠損・サンプル欠損時の照合精度を補完する。
    /// </summary>
    public static class ChromaFingerprinter
    {
        /// <summary>クロマビン数＝12（C〜B）</summary>
        public const int ChromaBins = 12;

        /// <summary>ハッシュ生成の時間窓（フレーム数）</summary>
        public const int ChromaHashFrameSpan = 4;

        /// <summary>時間窓ハッシュのホップ（フレーム数）</summary>
        public const int ChromaHashHop = 2;

        /// <summary>クロマビン有効範囲の下限：65.41Hz（C2）</summary>
        private const float MinFreqHz = 65.41f;

        /// <summary>クロマビン有効範囲の上限：8000Hz</summary>
        private const float MaxFreqHz = 8000f;

        /// <summary>
        /// スペクトログラムから各フレームのクロマベクトルを抽出する。
        /// </summary>
        public static float[][] ExtractChroma(float[][] spectrogram, int sampleRate, int fftSize)
        {
            if (spectrogram.Length == 0)
            {
                return Array.Empty<float[]>();
            }

            int numBins = spectrogram[0].Length;
            // At 32000 Hz with 4096 points, each bin is 7.8125 Hz.
            float binToHz = (float)sampleRate / fftSize;

            // For those settings minBin = ceil(65.41/7.8125) = 9 and maxBin = floor(8000/7.8125) =
            // 1024; the DC bin is always excluded.
            int minBin = Mathf.Max(1, Mathf.CeilToInt(MinFreqHz / binToHz));
            int maxBin = Mathf.Min(numBins - 1, Mathf.FloorToInt(MaxFreqHz / binToHz));

            int[] binToChroma = new int[numBins];
            bool[] validBin = new bool[numBins];

            for (int b = minBin; b <= maxBin; b++)
            {
                float freqHz = b * binToHz;
                // Rounds to the nearest MIDI note number and takes it mod 12, so 0 is C. The
                // double modulo keeps negative notes in range. Example: bin 56 is 437.5 Hz, which
                // gives 68.9, rounds to 69, and maps to 9 (A).
                int chroma = ((int)Mathf.Round(12f * Mathf.Log(freqHz / 440f, 2f) + 69f) % ChromaBins + ChromaBins) % ChromaBins;
                binToChroma[b] = chroma;
                validBin[b] = true;
            }

            float[][] result = new float[spectrogram.Length][];

            for (int f = 0; f < spectrogram.Length; f++)
            {
                float[] vec = new float[ChromaBins];
                float[] specFrame = spectrogram[f];

                for (int b = minBin; b <= maxBin; b++)
                {
                    if (!validBin[b]) continue;

                    float dbVal = specFrame[b];
                    // Zero marks a magnitude at or below the floor set in ComputeSpectrogram, so
                    // it contributes nothing.
                    if (dbVal <= 0f) continue;

                    // Undoes the log encoding so energies add in the linear domain, e.g. a stored
                    // 12 becomes 100.
                    float linear = Mathf.Pow(10f, dbVal - 10f);
                    vec[binToChroma[b]] += linear;
                }

                float maxVal = 0f;
                for (int i = 0; i < ChromaBins; i++)
                {
                    if (vec[i] > maxVal) maxVal = vec[i];
                }
                // Frames with no energy stay all zeros instead of being divided by zero.
                if (maxVal > 1e-10f)
                {
                    float invMax = 1f / maxVal;
                    for (int i = 0; i < ChromaBins; i++)
                    {
                        vec[i] *= invMax;
                    }
                }

                result[f] = vec;
            }

            return result;
        }

        /// <summary>
        /// クロマベクトル列から時間窓ハッシュを生成する。
        ///
        /// ハッシュ構造（32bit）：窓内の各フレームに8bitずつ割り当てる
        ///   bit[0-7]: 1フレーム目、bit[8-15]: 2フレーム目、bit[16-23]: 3フレーム目、bit[24-31]: 4フレーム目
        ///
        /// 各フレーム内8bit：下位4bit=最大エネルギーのピッチクラス、上位4bit=第二番目
        /// </summary>
        public static List<ChromaHashEntry> GenerateHashes(float[][] chroma)
        {
            var entries = new List<ChromaHashEntry>();
            int numFrames = chroma.Length;

            if (numFrames < ChromaHashFrameSpan)
            {
                return entries;
            }

            // Window starts step by 2, e.g. 10 frames gives starts 0, 2, 4 and 6, so four hashes.
            for (int f = 0; f <= numFrames - ChromaHashFrameSpan; f += ChromaHashHop)
            {
                uint hash = ComputeChromaHash(chroma, f, ChromaHashFrameSpan);
                entries.Add(new ChromaHashEntry
                {
                    Hash = hash,
                    Frame = f,
                });
            }

            return entries;
        }

        /// <summary>指定フレーム窓のクロマベクトルから32bitのクロマハッシュを計算する。</summary>
        private static uint ComputeChromaHash(float[][] chroma, int startFrame, int span)
        {
            uint hash = 0;

            for (int s = 0; s < span; s++)
            {
                int frameIdx = startFrame + s;
                float[] vec = chroma[frameIdx];

                int maxIdx = 0;
                int secondIdx = 0;
                float maxVal = -1f;
                float secondVal = -1f;

                // Strict comparisons favour the lower index on ties; an all-zero frame ends with
                // max at 0 (C) and second at 1 (C#).
                for (int i = 0; i < ChromaBins; i++)
                {
                    if (vec[i] > maxVal)
                    {
                        secondVal = maxVal;
                        secondIdx = maxIdx;
                        maxVal = vec[i];
                        maxIdx = i;
                    }
                    else if (vec[i] > secondVal)
                    {
                        secondVal = vec[i];
                        secondIdx = i;
                    }
                }

                int shift = s * 8;
                // Frame s fills bits 8s..8s+7, with its top class in the low nibble and the second
                // class in the high one; top A (9) with second E (4) gives the byte 73.
                hash |= (uint)((maxIdx & 0xF) << shift);
                hash |= (uint)((secondIdx & 0xF) << (shift + 4));
            }

            return hash;
        }

        /// <summary>スペクトログラム全体を処理してクロマハッシュ配列を返す便利メソッド。</summary>
        public static List<ChromaHashEntry> Fingerprint(float[][] spectrogram, int sampleRate, int fftSize)
        {
            float[][] chromaSequence = ExtractChroma(spectrogram, sampleRate, fftSize);
            return GenerateHashes(chromaSequence);
        }

        /// <summary>
        /// Same as the overload above, but computes the spectrogram with AudioFingerprinter's
        /// constants first.
        /// </summary>
        public static List<ChromaHashEntry> Fingerprint(float[] samples)
        {
            float[][] spectrogram = AudioFingerprinter.ComputeSpectrogram(samples);
            return Fingerprint(spectrogram, AudioFingerprinter.SampleRate, AudioFingerprinter.FftSize);
        }

        /// <summary>クエリのクロマハッシュを対象トラックの chromaTable と照合してオフセットを推定する。</summary>
        public static ChromaMatchResult? MatchPosition(List<ChromaHashEntry> queryHashes, Dictionary<uint, List<(int trackId, int frameOffset)>> chromaTable, int targetTrackId)
        {
            if (queryHashes.Count == 0 || chromaTable == null)
            {
                return null;
            }

            var offsetHist = new Dictionary<int, int>();

            foreach (ChromaHashEntry qh in queryHashes)
            {
                if (!chromaTable.TryGetValue(qh.Hash, out List<(int trackId, int frameOffset)> entries))
                    continue;

                foreach ((int tid, int tframe) in entries)
                {
                    // Only records for the track chosen by the peak match take part.
                    if (tid != targetTrackId) continue;

                    // Uses the same stored-minus-query convention as peak matching, so the two
                    // offsets can be swapped for each other.
                    int offset = tframe - qh.Frame;
                    if (offsetHist.TryGetValue(offset, out int count))
                        offsetHist[offset] = count + 1;
                    else
                        offsetHist[offset] = 1;
                }
            }

            if (offsetHist.Count == 0)
            {
                return null;
            }

            int bestOffset = 0;
            int bestCount = 0;
            int secondCount = 0;

            // A single pass tracks the top two counts; a count equal to the best lands in
            // secondCount, so a tie gives a ratio of 1.
            foreach (var kv in offsetHist)
            {
                if (kv.Value > bestCount)
                {
                    secondCount = bestCount;
                    bestCount = kv.Value;
                    bestOffset = kv.Key;
                }
                else if (kv.Value > secondCount)
                {
                    secondCount = kv.Value;
                }
            }

            if (bestCount < 2)
            {
                return null;
            }

            // With no runner-up the ratio is bestCount itself, e.g. 5 votes for a lone offset
            // gives 5.0.
            float peakRatio = secondCount > 0 ? (float)bestCount / secondCount : bestCount;

            return new ChromaMatchResult
            {
                FrameOffset = bestOffset,
                MatchCount = bestCount,
                Confidence = Mathf.Clamp01((float)bestCount / queryHashes.Count),
                PeakRatio = peakRatio,
            };
        }

        // ---- データ型 ----

        /// <summary>クロマハッシュ1件：32bit符号（各フレームの最大/第二番目のピッチクラスペア）と開始フレーム</summary>
        public struct ChromaHashEntry
        {
            public uint Hash;
            public int Frame;
        }

        /// <summary>クロマ照合結果：FrameOffsetは正のとき「登録側の再生位置＝クエリ位置＋FrameOffset」を示す。</summary>
        public struct ChromaMatchResult
        {
            public int FrameOffset;
            public int MatchCount;
            public float Confidence;
            public float PeakRatio;
            /// <summary>
            /// 1024 and 32000 equal AudioFingerprinter's HopSize and SampleRate, so one frame is
            /// 0.032 s.
            /// </summary>
            public float TimeOffset => (float)FrameOffset * 1024 / 32000;
        }
    }
}
