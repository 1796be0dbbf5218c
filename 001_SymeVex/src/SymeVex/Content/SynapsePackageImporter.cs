/*
 * Imports a ZIP package in two steps. TryInspect opens the archive read-only and reads the id from
 * the manifest. It sorts every non-directory entry into extractable or ignored, hashes the whole
 * archive, compares the hash with the signature file from an earlier import, and returns the
 * result as a Plan. TryExtract reopens the archive and writes only the planned entries plus the
 * signature file into a dot-prefixed staging folder under the packages folder. It then deletes the
 * old target folder and moves staging into its place. The Plan carries the entry names and
 * signature from inspection to extraction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SymeVex.Content
{
    /// <summary>
    /// <c>.synapsepackage</c>（ZIP）を <see cref="ContentPathManager.packagesFolder"/>/&lt;id&gt; へ取り込む。
    /// 先に <see cref="TryInspect"/> で中身を確かめて見せ、了承されてから <see cref="TryExtract"/> で展開する。
    /// 展開は書きかけのフォルダに行い、書き上がってから入れ替える。
    /// </summary>
    public static class SynapsePackageImporter
    {
        /// <summary>
        /// Matched case-insensitively by IsPackageFile, so a name ending in ".SynapsePackage" also
        /// qualifies; only the suffix is checked and the file is not opened.
        /// </summary>
        public const string Extension = ".synapsepackage";

        /// <summary>取り込んだアーカイブの SHA-256。同じ中身をもう一度取り込むかどうかの判断に使う。</summary>
        const string SignatureFileName = ".synapsepackage-sha256";

        /// <summary>パッケージが持ってよい置き場（<see cref="SynapsePackageWriter"/> が書くもの）。</summary>
        static readonly string[] ContentFolders = { "Assets", "Fonts", "CustomFx" };

        /// <summary>
        /// Produced by TryInspect and the only input TryExtract takes; setters are internal, so
        /// code outside the assembly can only read it.
        /// </summary>
        public sealed class Plan
        {
            public string Id { get; internal set; }
            public string ArchivePath { get; internal set; }
            public string TargetDirectory { get; internal set; }
            /// <summary>
            /// True when the target folder exists and holds a manifest, whatever its signature.
            /// </summary>
            public bool IsInstalled { get; internal set; }
            /// <summary>同じ id が同じ中身（アーカイブの署名が一致）で取り込み済み。</summary>
            public bool SameAsInstalled { get; internal set; }
            /// <summary>展開するファイルの数。</summary>
            public int FileCount => Entries.Count;
            /// <summary>展開後の合計バイト数。</summary>
            public long InstalledBytes { get; internal set; }
            /// <summary>展開しない項目（安全でない名前、置き場の外のもの）。</summary>
            public List<string> Ignored { get; } = new List<string>();
            /// <summary>
            /// Raw entry names as stored in the ZIP, with any backslashes kept, because TryExtract
            /// looks each one up again with GetEntry.
            /// </summary>
            internal List<string> Entries { get; } = new List<string>();
            /// <summary>
            /// Lowercase hex SHA-256 of the whole archive, written into the staging folder during
            /// extraction.
            /// </summary>
            internal string Signature { get; set; }
        }

        public static bool IsPackageFile(string path)
        {
            return !string.IsNullOrEmpty(path) && path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>マニフェストの id を読み、展開する項目と展開しない項目を分ける。何も書かない。</summary>
        public static bool TryInspect(string archivePath, out Plan plan, out string error)
        {
            // Both outs start as null, so a false return always leaves plan null.
            plan = null;
            error = null;
            try
            {
                var result = new Plan { ArchivePath = archivePath };
                using (var zip = ZipFile.OpenRead(archivePath))
                {
                    // The manifest must sit at the archive root under exactly this name; without
                    // it nothing else is read.
                    var manifest = zip.GetEntry(SynapsePackageLibrary.ManifestFileName);
                    if (manifest == null)
                    {
                        error = SynapsePackageLibrary.ManifestFileName + " がありません: " + archivePath;
                        return false;
                    }
                    using (var reader = new StreamReader(manifest.Open()))
                    {
                        // A missing "id" key yields null, which IsValidId then rejects.
                        result.Id = (string)JObject.Parse(reader.ReadToEnd())["id"];
                    }
                    if (!SynapsePackageLibrary.IsValidId(result.Id))
                    {
                        error = "パッケージ id が不正です: " + result.Id;
                        return false;
                    }

                    // The entry project name derives from the id, e.g. id "my-show" expects
                    // "my-show" plus the project extension at the root.
                    var entryFile = SynapsePackageLibrary.EntryFileName(result.Id);
                    foreach (var entry in zip.Entries)
                    {
                        // Normalizing separators lets archives written with backslashes pass
                        // through the same '/' based checks.
                        var name = entry.FullName.Replace('\\', '/');
                        // Directory entries carry no data and are neither extracted nor listed as
                        // ignored; TryExtract recreates folders from the file paths.
                        if (name.EndsWith("/", StringComparison.Ordinal)) continue;
                        if (IsExtractable(name, entryFile))
                        {
                            result.Entries.Add(entry.FullName);
                            // entry.Length is the uncompressed size, so InstalledBytes estimates
                            // space on disk after extraction rather than the archive size.
                            result.InstalledBytes += entry.Length;
                        }
                        else
                        {
                            // Ignored keeps the normalized name so it can be shown to the user.
                            result.Ignored.Add(name);
                        }
                    }
                }

                // The target folder is chosen by the manifest id, not by the archive's file name.
                result.TargetDirectory = Path.Combine(ContentPathManager.packagesFolder, result.Id);
                // Hashes the entire archive, so a change to any byte, even inside an ignored
                // entry, gives a new signature.
                result.Signature = HashFile(archivePath);
                // A folder that exists but lacks a manifest counts as not installed.
                result.IsInstalled = Directory.Exists(result.TargetDirectory)
                                     && File.Exists(Path.Combine(result.TargetDirectory, SynapsePackageLibrary.ManifestFileName));
                var signaturePath = Path.Combine(result.TargetDirectory, SignatureFileName);
                // SameAsInstalled needs all three: an installed copy, a signature file, and
                // trimmed signature text equal to the new hash.
                result.SameAsInstalled = result.IsInstalled && File.Exists(signaturePath)
                                         && File.ReadAllText(signaturePath).Trim() == result.Signature;
                plan = result;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException
                                       || ex is Newtonsoft.Json.JsonException)
            {
                // Only I/O, malformed ZIP, access and JSON errors become a false return with a
                // message; other exception types propagate to the caller.
                error = archivePath + "\n" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// マニフェスト、入口のプロジェクト、置き場の中のファイルだけを展開する。名前の区切りはどれも安全でなければならない。
        /// </summary>
        static bool IsExtractable(string name, string entryFile)
        {
            // Example: "Assets/img/a.png" has three acceptable segments and starts with Assets, so
            // it is kept; "Assets/../x" fails on the ".." segment.
            var segments = name.Split('/');
            foreach (var segment in segments)
            {
                if (!SynapsePackageLibrary.IsSafeSegment(segment)) return false;
            }
            // Root-level files: only the manifest and the entry project; "readme.txt" at the root
            // is ignored.
            if (segments.Length == 1) return name == SynapsePackageLibrary.ManifestFileName || name == entryFile;
            // Deeper files need a first segment from ContentFolders, compared case-sensitively, so
            // "assets/x" is ignored.
            return Array.IndexOf(ContentFolders, segments[0]) >= 0;
        }

        /// <summary>書きかけのフォルダへ展開してから、前の版と入れ替える。ブロックするのでスレッドプールから呼ぶ。</summary>
        public static bool TryExtract(Plan plan)
        {
            // Staging sits beside the targets; its leading dot makes the name fail IsValidId, so
            // the library scan never lists it.
            var staging = Path.Combine(ContentPathManager.packagesFolder, "." + plan.Id + ".extracting");
            try
            {
                // Any leftover staging folder is cleared first so stale files never mix into the
                // new copy.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                Directory.CreateDirectory(staging);
                using (var zip = ZipFile.OpenRead(plan.ArchivePath))
                {
                    foreach (var name in plan.Entries)
                    {
                        // Each stored name is converted to the platform separator; every segment
                        // passed IsSafeSegment during inspection, so none is "." or "..".
                        var destination = Path.Combine(staging, name.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar));
                        // Creates intermediate folders such as Assets/img before writing the file.
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        zip.GetEntry(name).ExtractToFile(destination, true);
                    }
                }
                // The signature is written last inside staging, so it reaches the target only
                // together with the full set of extracted files.
                File.WriteAllText(Path.Combine(staging, SignatureFileName), plan.Signature);

                // The old version is removed only after staging is complete; Directory.Move throws
                // if the destination already exists.
                if (Directory.Exists(plan.TargetDirectory)) Directory.Delete(plan.TargetDirectory, true);
                Directory.Move(staging, plan.TargetDirectory);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
            {
                Debug.LogError("[SynapsePackage] 取り込みに失敗: " + plan.ArchivePath + "\n" + ex);
                // A cleanup failure is swallowed so the original error stays the one logged; the
                // method still returns false.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
                catch (IOException) { }
                return false;
            }
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns 64 lowercase hex characters without dashes,
        /// the same form stored in the signature file.
        /// </summary>
        static string HashFile(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
