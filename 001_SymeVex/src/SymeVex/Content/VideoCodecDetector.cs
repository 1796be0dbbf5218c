/*
 * Identifies a video file's codec by walking the atom structure of an MP4 or MOV file and reading
 * the four-character format of the first sample description it reaches. GetVideoCodec checks
 * existence and extension, opens the file and passes the stream to FindVideoCodecInAtoms. That
 * method reads each atom header, recurses into a fixed set of container atoms and stops at the
 * first stsd in file order, whichever track it belongs to. IsHap and IsH264 compare the code with
 * "Hap1" and "avc1"; any failure yields null and therefore false.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace SymeVex.Content
{
    public static class VideoCodecDetector
    {
        /// <summary>
        /// MP4/MOVファイルのビデオコーデックがHapかどうかを判定
        /// </summary>
        /// <param name="path">動画ファイルのパス</param>
        /// <returns>Hapコーデックの場合はtrue、それ以外はfalse</returns>
        public static bool IsHap(string path)
        {
            var codec = GetVideoCodec(path);
            if (string.IsNullOrEmpty(codec)) return false;
            return codec == "Hap1";
        }

        /// <summary>
        /// MP4/MOVファイルのビデオコーデックがH.264かどうかを判定
        /// </summary>
        public static bool IsH264(string path)
        {
            var codec = GetVideoCodec(path);
            if (string.IsNullOrEmpty(codec)) return false;
            return codec == "avc1";
        }

        /// <summary>
        /// ビデオファイルからコーデック情報を取得
        /// </summary>
        /// <param name="path">動画ファイルのパス</param>
        /// <returns>コーデック情報、失敗した場合はnull</returns>
        private static string GetVideoCodec(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError($"ファイルが見つかりません: {path}");
                return null;
            }

            // Compared after lowering, so ".MOV" is accepted too.
            string extension = Path.GetExtension(path).ToLower();
            if (extension != ".mp4" && extension != ".mov")
            {
                Debug.LogWarning($"非対応の拡張子: {extension}");
                return null;
            }

            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var reader = new BinaryReader(fs))
                {
                    // MP4コンテナ形式の解析
                    return FindVideoCodecInAtoms(fs, reader, fs.Length);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"コーデック検出エラー ({Path.GetFileName(path)}): {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// MP4アトムを解析してビデオコーデック情報を取得
        /// </summary>
        private static string FindVideoCodecInAtoms(FileStream fs, BinaryReader reader, long endPosition)
        {
            // Runs only while more than 8 bytes remain before endPosition, 8 being the size of a
            // basic atom header.
            while (fs.Position < endPosition - 8) // 8バイトはアトムヘッダーの最小サイズ
            {
                long atomStart = fs.Position;

                // アトムサイズとtype読み取り
                long atomSize = ReadUInt32BE(reader);
                string atomType = Encoding.ASCII.GetString(reader.ReadBytes(4));

                // 64ビットアトムサイズの処理
                if (atomSize == 1)
                {
                    // A size of 1 means the real size follows the type as a 64-bit value. It still
                    // counts from atomStart, so the 16-byte header is included.
                    atomSize = (long)ReadUInt64BE(reader);
                }

                // Sizes 0 and 2 through 7 end the scan at this level.
                if (atomSize < 8) break; // 無効なアトムサイズ

                long atomEnd = atomStart + atomSize;
                // An atom claiming to run past its parent's end also ends the scan at this level.
                if (atomEnd > endPosition) break;

                // sample descriptionアトムを見つけた場合
                if (atomType == "stsd")
                {
                    // The reader sits just after the stsd header here, which ParseStsdAtom relies
                    // on.
                    return ParseStsdAtom(reader);
                }

                // コンテナアトムの場合は再帰的に解析
                if (IsContainerAtom(atomType))
                {
                    // Recursion is bounded by atomEnd, so only children inside this atom are read.
                    // If nothing is found, the seek below moves past wherever the child scan
                    // stopped.
                    string result = FindVideoCodecInAtoms(fs, reader, atomEnd);
                    if (!string.IsNullOrEmpty(result)) return result;
                }

                // 次のアトムに移動
                fs.Seek(atomEnd, SeekOrigin.Begin);
            }

            return null;
        }

        /// <summary>
        /// Sample Description アトム（stsd）を解析
        /// </summary>
        private static string ParseStsdAtom(BinaryReader reader)
        {
            try
            {
                // バージョンとフラグ（4バイト）をスキップ
                reader.ReadBytes(4);

                // エントリ数を読取
                uint entryCount = ReadUInt32BE(reader);
                if (entryCount > 0)
                {
                    // サンプルエントリを解析
                    uint sampleSize = ReadUInt32BE(reader); // サンプルサイズ
                    // The first entry's size field is read only to move past it; the next four
                    // bytes are the format code.
                    string dataFormat = Encoding.ASCII.GetString(reader.ReadBytes(4)); // フォーマット識別子
                    return dataFormat;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"stsd解析エラー: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// コンテナアトムかどうかを判定
        /// </summary>
        private static bool IsContainerAtom(string atomType)
        {
            // stsd lies under moov/trak/mdia/minf/stbl, so each of these must be listed for the
            // search to reach it.
            return atomType == "moov" || atomType == "trak" || atomType == "mdia" ||
                   atomType == "minf" || atomType == "stbl" || atomType == "edts";
        }

        /// <summary>
        /// バイトオーダーを変換して32ビット整数を読み取り
        /// </summary>
        private static uint ReadUInt32BE(BinaryReader reader)
        {
            // Example: bytes 00 00 00 18 give 24 on any host, because they are reversed only on
            // little-endian machines.
            byte[] bytes = reader.ReadBytes(4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            // If the stream ended early, fewer than four bytes come back and ToUInt32 throws; the
            // callers' catch blocks turn that into null.
            return BitConverter.ToUInt32(bytes, 0);
        }

        /// <summary>
        /// バイトオーダーを変換して64ビット整数を読み取り
        /// </summary>
        private static ulong ReadUInt64BE(BinaryReader reader)
        {
            byte[] bytes = reader.ReadBytes(8);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return BitConverter.ToUInt64(bytes, 0);
        }
    }
}
