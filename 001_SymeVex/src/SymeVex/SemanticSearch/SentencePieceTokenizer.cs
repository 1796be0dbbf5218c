/*
 * Reads a custom binary vocabulary and turns text into a fixed-length array of token ids for the
 * text encoder. The constructor parses a header, a single-character piece table, a 256-entry byte
 * fallback table and an ordered merge list. Encode calls EncodeCore, which maps each character to
 * a piece, greedily applies the lowest-ranked merge until none applies, and expands unknown
 * characters into byte tokens. Encode then appends the end token, truncates and pads to MaxLen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SymeVex.SemanticSearch
{
    /// <summary>
    /// tools/export_tokenizer.py が生成した「SRTKバイナリ」を読み込み、
    /// HF AutoTokenizer (SentencePiece, add_special_tokens=True, padding="max_length", truncation=True)
    /// と等価の int[maxLen] 入力群を生成する。
    /// </summary>
    public sealed class SentencePieceTokenizer
    {
        /// <summary>
        /// Used in place of a byte whose fallback id is negative.
        /// </summary>
        private const int UnkId = 3;

        public int MaxLen { get; private set; }
        public int EosId { get; private set; }
        public int PadId { get; private set; }

        private readonly Dictionary<string, int> _singleChar = new Dictionary<string, int>();
        private readonly int[] _byteFallback = new int[256];
        /// <summary>
        /// Keyed by PairKey of the left and right ids. The value holds the merge's position in the
        /// file as its rank.
        /// </summary>
        private readonly Dictionary<long, MergeInfo> _merges = new Dictionary<long, MergeInfo>();

        public SentencePieceTokenizer(string binPath)
        {
            // Fields are read in file order. A file that ends early makes the BinaryReader calls
            // throw EndOfStreamException.
            using (var fs = File.OpenRead(binPath))
            using (var r = new BinaryReader(fs))
            {
                // Magic "SRTK"
                byte[] magic = r.ReadBytes(4);
                if (magic.Length != 4 || magic[0] != (byte)'S' || magic[1] != (byte)'R'
                    || magic[2] != (byte)'T' || magic[3] != (byte)'K')
                {
                    throw new InvalidDataException("siglip2_tokenizer.bin: magic不一致（SRTKではありません）");
                }

                int version = r.ReadInt32();
                if (version != 1)
                {
                    throw new InvalidDataException($"siglip2_tokenizer.bin: 未対応バージョン {version}");
                }

                MaxLen = r.ReadInt32();
                EosId = r.ReadInt32();
                PadId = r.ReadInt32();

                int singleCharCount = r.ReadInt32();
                for (int i = 0; i < singleCharCount; i++)
                {
                    // Each entry is a signed one-byte length, that many UTF-8 bytes, then the id.
                    // A repeated piece keeps the last id read.
                    int pieceByteLen = r.ReadSByte();
                    string piece = Encoding.UTF8.GetString(r.ReadBytes(pieceByteLen));
                    int id = r.ReadInt32();
                    _singleChar[piece] = id;
                }

                // 単一文字辞書に無い文字用に、UTF-8バイト単位のフォールバック語彙を持つ。
                for (int i = 0; i < 256; i++)
                {
                    _byteFallback[i] = r.ReadInt32();
                }

                int mergeCount = r.ReadInt32();
                // A merge's rank is its index in the file, so earlier merges win. A repeated pair
                // keeps its first, lowest rank.
                for (int rank = 0; rank < mergeCount; rank++)
                {
                    int leftId = r.ReadInt32();
                    int rightId = r.ReadInt32();
                    int mergedId = r.ReadInt32();
                    long key = PairKey(leftId, rightId);
                    if (!_merges.ContainsKey(key))
                    {
                        _merges[key] = new MergeInfo { Rank = rank, MergedId = mergedId };
                    }
                }
            }
        }

        /// <summary>
        /// Packs two ids into one key, left in the high 32 bits and right in the low 32 bits; for
        /// example, 5 and 7 give 5·2^32+7.
        /// </summary>
        private static long PairKey(int a, int b) => ((long)a << 32) | (uint)b;

        /// <summary>
        /// text → [tok..., eos_id, pad_id...] の固定長 int[maxLen] を返す。
        /// HFのtruncation仕様に合わせ、全体が maxLen を超えた場合は末尾を EOS で終端する形にトリムされる。
        /// </summary>
        public int[] Encode(string text)
        {
            var bodyIds = new List<int>(MaxLen);
            EncodeCore(text ?? string.Empty, bodyIds);

            // add_special_tokens=True → <eos> を末尾に付加。
            // truncation=True → maxLength=MaxLen にトリム（EOSは完全に欠落しないよう末尾を補正する）。
            bodyIds.Add(EosId);
            // Example with MaxLen 64: 70 body ids plus the end token make 71. Ids from index 63 on
            // are removed and the end token is added back, giving exactly 64 with the end token
            // last.
            if (bodyIds.Count > MaxLen)
            {
                bodyIds.RemoveRange(MaxLen - 1, bodyIds.Count - (MaxLen - 1));
                bodyIds.Add(EosId);
            }

            // padding to "max_length"
            var final = new int[MaxLen];
            // Shorter results are filled with PadId. A null or empty text gives the end token
            // followed only by padding.
            for (int i = 0; i < MaxLen; i++)
            {
                final[i] = i < bodyIds.Count ? bodyIds[i] : PadId;
            }
            return final;
        }

        private void EncodeCore(string text, List<int> outIds)
        {
            // ▁（U+2581）化してスペースを置き換える（@'siglip2_gen'/export_tokenizer.py と同じ「add_dummy_prefix=False」相当の表現）。
            text = text.Replace(' ', '▁');

            if (text.Length == 0)
            {
                return;
            }

            // 1) UTF-16コードユニット（サロゲートペアの場合は2文字）単位で単一文字ピースの初期リストを作る。
            // 未登録文字は -1 とし、最終出力で _byteFallback 経由のバイト語彙へ展開する。
            var pieces = new List<int>();
            var charStrings = new List<string>();
            int ci = 0;
            while (ci < text.Length)
            {
                // A surrogate pair is kept as one piece so that characters outside the basic plane
                // can match a single dictionary entry. A lone surrogate stays a one-unit piece.
                int charLen = (char.IsSurrogatePair(text, ci)) ? 2 : 1;
                string ch = text.Substring(ci, charLen);
                if (_singleChar.TryGetValue(ch, out int tid))
                {
                    pieces.Add(tid);
                }
                else
                {
                    pieces.Add(-1);
                }
                charStrings.Add(ch);
                ci += charLen;
            }

            // charStrings はpiecesと常に同数。

            // 2) スコア付きBPEマージ: 各ペアのランク(rank小=優先)を用い、可能な限り小さいランクのペアから結合する貪欲法。
            while (true)
            {
                int bestRank = int.MaxValue;
                int bestIdx = -1;
                int bestMerged = 0;
                // Each pass rescans every adjacent pair. The strict comparison keeps the leftmost
                // pair among equal ranks.
                for (int i = 0; i < pieces.Count - 1; i++)
                {
                    int a = pieces[i];
                    int b = pieces[i + 1];
                    if (a < 0 || b < 0)
                    {
                        continue; // 未登録文字が絡むペアはスキップ
                    }
                    long key = PairKey(a, b);
                    if (_merges.TryGetValue(key, out var info) && info.Rank < bestRank)
                    {
                        bestRank = info.Rank;
                        bestIdx = i;
                        bestMerged = info.MergedId;
                    }
                }

                if (bestIdx < 0)
                {
                    break;
                }

                // The merged id replaces the left piece and the right piece is removed. The
                // surface strings are joined in step so that the two lists keep equal length.
                pieces[bestIdx] = bestMerged;
                charStrings[bestIdx] = charStrings[bestIdx] + charStrings[bestIdx + 1];
                pieces.RemoveAt(bestIdx + 1);
                charStrings.RemoveAt(bestIdx + 1);
            }

            // 3) 最終ピース列をトークンIDへ解決（未登録は UTF-8 バイトごとのフォールバック語彙へ展開）。
            for (int i = 0; i < pieces.Count; i++)
            {
                int tokenId = pieces[i];
                string surface = charStrings[i];
                if (tokenId >= 0)
                {
                    outIds.Add(tokenId);
                    continue;
                }

                // Unknown pieces never merge, so each is one character. It is emitted as one id
                // per UTF-8 byte; for example, a three-byte character yields three ids.
                foreach (byte b in Encoding.UTF8.GetBytes(surface))
                {
                    int byteId = _byteFallback[b];
                    // バイト語彙自体が存在しない場合は<unk>として扱う。
                    outIds.Add(byteId >= 0 ? byteId : UnkId);
                }
            }
        }

        private struct MergeInfo
        {
            public int Rank;
            public int MergedId;
        }
    }
}
