/*
 * Reads .srfx bundles, which are ZIP archives, with two guards. Every entry path must split into
 * segments that SynapsePackageLibrary.IsSafeSegment accepts, and the total unpacked size may not
 * exceed 64 MB. TryMeasure checks a stream cheaply, using the sizes declared in entry headers and
 * extracting nothing. ExtractToDirectory enforces the same size limit by counting the bytes it
 * actually reads while writing each file.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace SymeVex.Content
{
    /// <summary>
    /// .srfx の読み出し。中身は ZIP。
    /// </summary>
    public static class SrfxArchive
    {
        public const string Extension = ".srfx";

        // 展開後の合計の上限。受け取ったファイルは信用できないので、展開しきる前に断つ。
        public const long MaxUnpackedBytes = 64L * 1024 * 1024;
        public const long MaxArchiveBytes = 64L * 1024 * 1024;

        /// <summary>
        /// 展開せず、エントリのヘッダにある長さを足し上げて見積もる。
        /// フォルダの外を指すエントリがあるか、上限を超えたら false。
        /// </summary>
        public static bool TryMeasure(Stream archive, out long unpackedBytes)
        {
            unpackedBytes = 0;
            try
            {
                // leaveOpen keeps the caller's stream usable after the measurement.
                using (var zip = new ZipArchive(archive, ZipArchiveMode.Read, leaveOpen: true))
                {
                    foreach (var entry in zip.Entries)
                    {
                        // A single unsafe entry name fails the whole archive.
                        if (!TrySplit(entry, out var segments)) return false;
                        if (segments == null) continue;
                        // Uses the uncompressed length declared in the entry header.
                        unpackedBytes += entry.Length;
                        if (unpackedBytes > MaxUnpackedBytes) return false;
                    }
                }
                return true;
            }
            catch (InvalidDataException) { return false; }
        }

        /// <summary>
        /// エントリを1つずつ展開する。フォルダの外を指すエントリや、
        /// 上限を超える展開は例外で止める。
        /// </summary>
        public static void ExtractToDirectory(string archivePath, string targetDirectory)
        {
            const int Chunk = 81920;
            // One counter across all entries: two 40 MB entries pass the first and throw partway
            // through the second.
            long unpacked = 0;
            var buffer = new byte[Chunk];

            using (var zip = ZipFile.OpenRead(archivePath))
            {
                foreach (var entry in zip.Entries)
                {
                    if (!TrySplit(entry, out var segments))
                        throw new InvalidDataException($"'{entry.FullName}' points outside the bundle folder.");
                    if (segments == null) continue;  // フォルダはファイルの展開時に作る

                    var destination = targetDirectory;
                    // Segments already passed TrySplit, so the joined path stays under
                    // targetDirectory.
                    foreach (var segment in segments) destination = Path.Combine(destination, segment);
                    // Creates the parent folders a file needs, since folder entries themselves are
                    // skipped.
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));

                    // ヘッダの長さは信用せず、実際に読んだバイト数で上限を見る。
                    using (var source = entry.Open())
                    using (var target = new FileStream(destination, FileMode.Create, FileAccess.Write))
                    {
                        int read;
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            unpacked += read;
                            // The check comes before the write, so no chunk that crosses the limit
                            // is written.
                            if (unpacked > MaxUnpackedBytes)
                                throw new InvalidDataException(
                                    $"The bundle unpacks to more than {MaxUnpackedBytes / 1024 / 1024} MB.");
                            target.Write(buffer, 0, read);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// エントリ名を区切りに分け、どの区切りも安全か確かめる。
        /// フォルダのエントリは segments が null のまま true を返す。
        /// </summary>
        static bool TrySplit(ZipArchiveEntry entry, out string[] segments)
        {
            segments = null;
            // Backslashes are normalised first, so both separator styles are split and checked.
            var name = entry.FullName.Replace('\\', '/');
            // A trailing slash marks a folder entry: accepted, with no segments.
            if (name.EndsWith("/", StringComparison.Ordinal)) return true;

            var parts = name.Split('/');
            foreach (var part in parts)
            {
                // Every part, including empty ones from a leading or doubled slash, must pass
                // IsSafeSegment.
                if (!SynapsePackageLibrary.IsSafeSegment(part)) return false;
            }
            segments = parts;
            return true;
        }
    }
}
