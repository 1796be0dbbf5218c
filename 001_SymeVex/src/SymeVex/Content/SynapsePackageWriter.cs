/*
 * Collects the files of one package and writes them into a single zip archive. A Contents object
 * is filled through AddFile, AddFolder and AddBundle. Each call sanitizes names, gives them a path
 * unique within their folder, remembers where a source already went so a repeated source keeps one
 * name, and adds to a running byte total. TryWrite then writes the manifest and project JSON,
 * followed by the entries in insertion order, packing bundle directories into a nested .srfx zip
 * built in memory. The archive goes to a .writing draft first and is moved to the output path only
 * once complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace SymeVex.Content
{
    /// <summary>
    /// パッケージを作る人が動画や画像を<b>1ファイルずつ渡す</b>ための筆記台。
    /// 渡された元は指名された置き場に入れ、同じ元はどこに並べても同じ名前になる。
    /// </summary>
    public static class SynapsePackageWriter
    {
        /// <summary>
        /// パッケージの中で使えない文字と末尾の '.'・空白を '_' に置き換え、
        /// 先頭が '.' の名前や予約デバイス名には '_' を前につける。
        /// </summary>
        static string SafeName(string name)
        {
            // Works on a char array so each position is replaced in place. The result is never
            // shorter than the input; at most a leading '_' is added.
            var chars = name.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (SynapsePackageLibrary.IsUnsafeChar(chars[i])) chars[i] = '_';
            }
            // Walks back from the end and stops at the first character that is neither '.' nor a
            // space. So "clip. ." becomes "clip___", while inner dots stay.
            for (var i = chars.Length - 1; i >= 0 && (chars[i] == '.' || chars[i] == ' '); i--)
            {
                chars[i] = '_';
            }

            var safe = new string(chars);
            // For example, ".cfg" becomes "_.cfg" and an empty name becomes "_".
            if (safe.Length == 0 || safe[0] == '.' || SynapsePackageLibrary.IsWindowsDeviceName(safe))
            {
                safe = "_" + safe;
            }
            return safe;
        }

        /// <summary>
        /// 影絵のディレクトリにあるファイルを並べる。隠しファイル（'.' で始まる名前や
        /// '.' で始まるフォルダの中身）は飛ばす。
        /// </summary>
        static IEnumerable<string> BundleFiles(string bundleDirectory)
        {
            foreach (var source in Directory.GetFiles(bundleDirectory, "*", SearchOption.AllDirectories))
            {
                // The relative part is measured from the directory with trailing separators
                // trimmed, so "dir/" and "dir" cut at the same place. Backslashes become '/' so
                // the hidden test works for both separators.
                var relative = source.Substring(bundleDirectory.TrimEnd('/', '\\').Length + 1)
                                     .Replace('\\', '/');
                // Skips a file when its path starts with '.' or any later segment does, for
                // example ".hidden" or "sub/.cache/x".
                if (relative.StartsWith(".", StringComparison.Ordinal) || relative.Contains("/.")) continue;
                yield return source;
            }
        }

        /// <summary>
        /// 書き出す 1 ファイル。ファイルが<b>どこにあるか（<see cref="SourcePath"/>）</b>と
        /// <b>箱のどこに置くか（<see cref="PackagePath"/>）</b>を分けて持つ。
        /// </summary>
        public sealed class Entry
        {
            /// <summary>どこにあるか</summary>
            public string SourcePath { get; }
            /// <summary>箱の中では何と呼ぶか</summary>
            public string PackagePath { get; }
            /// <summary>
            /// Byte count added to Contents.TotalBytes. For a bundle directory it is the sum of its
            /// non-hidden files before compression.
            /// </summary>
            public long Bytes { get; }
            /// <summary>
            /// <c>true</c> のとき <see cref="SourcePath"/> は 1 本のファイルではなく
            /// ディレクトリ。中身を 1 つの <c>.srfx</c> にまとめて入れる。
            /// </summary>
            public bool IsBundleDirectory { get; }

            public Entry(string sourcePath, string packagePath, long bytes, bool isBundleDirectory)
            {
                SourcePath = sourcePath;
                PackagePath = packagePath;
                Bytes = bytes;
                IsBundleDirectory = isBundleDirectory;
            }
        }

        /// <summary>
        /// パッケージ 1 つぶんの封筒。
        /// </summary>
        public sealed class Contents
        {
            /// <summary>
            /// Entries in the order they were added, which is also the order TryWrite writes them.
            /// </summary>
            readonly List<Entry> items = new List<Entry>();
            /// <summary>
            /// Maps a folderName|source key to the name already given inside that folder, so a
            /// repeat call returns that name without adding an entry. Keys compare
            /// case-sensitively.
            /// </summary>
            readonly Dictionary<string, string> assigned = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// Every taken path, folder prefix included, compared case-insensitively so names
            /// differing only in case still collide.
            /// </summary>
            readonly HashSet<string> usedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Stems (paths without extension) of names placed through Add, checked only when
            /// uniqueStem is requested. Files added by AddFolder are not recorded here.
            /// </summary>
            readonly HashSet<string> usedStems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>封筒の中身。書く順に並ぶ。</summary>
            public IReadOnlyList<Entry> Entries
            {
                get { return items; }
            }
            public int FileCount
            {
                get { return items.Count; }
            }
            /// <summary>容量。</summary>
            public long TotalBytes { get; private set; }

            /// <summary>
            /// 1 つのファイルを入れる。同じ元がすでに入っていれば入れずに、
            /// 箱の中での名前だけを返す。
            /// </summary>
            public string AddFile(string folderName, string sourceFile, bool uniqueStem = false)
            {
                // With uniqueStem true, clip.mp4 is renumbered if clip.jpg was already added to
                // the same folder, not only on an exact name match.
                return Add(folderName, sourceFile, SafeName(Path.GetFileName(sourceFile)), false,
                           new FileInfo(sourceFile).Length, uniqueStem);
            }

            /// <summary>
            /// フォルダの中身（隠しファイルを除く）を置き場の下にまとめて入れ、
            /// 箱の中でのフォルダ名を返す。
            /// </summary>
            public string AddFolder(string folderName, string sourceDirectory)
            {
                // A full path with no trailing separator gives different spellings of one folder
                // the same key. It also lets the Substring below cut exactly after source plus one
                // separator.
                var source = Path.GetFullPath(sourceDirectory).TrimEnd('/', '\\');
                // The trailing '/' marks this as a folder key, apart from the keys Add builds for
                // single sources.
                var key = folderName + "|" + source + "/";
                string assignedFolder;
                if (assigned.TryGetValue(key, out assignedFolder)) return assignedFolder;

                var desired = SafeName(Path.GetFileName(source));
                var folder = Unique(folderName, desired, false);
                // Reserving the folder's own name means a later file with that name in folderName
                // is numbered instead.
                usedPaths.Add(folderName + "/" + folder);
                assigned[key] = folder;

                foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                {
                    // Splits the path below source into segments. The fallback to the bare file
                    // name covers a file path no longer than source.
                    var relative = source.Length < file.Length
                        ? file.Substring(source.Length + 1).Replace('\\', '/').Split('/')
                        : new[] { Path.GetFileName(file) };
                    var hidden = false;
                    for (int i = 0; i < relative.Length; i++)
                    {
                        // Hidden is judged on the raw segment before SafeName, which would prefix
                        // '_' and mask the leading dot.
                        if (relative[i].StartsWith(".", StringComparison.Ordinal))
                        {
                            hidden = true;
                        }
                        relative[i] = SafeName(relative[i]);
                    }
                    if (hidden) continue;
                    // Each file is made unique as a whole path under the assigned folder; for
                    // example, "shots/a.png" becomes "shots/a-2.png" if that path is taken. These
                    // files are not recorded in assigned or usedStems.
                    var packagePath = folderName + "/" + Unique(folderName, folder + "/" + string.Join("/", relative), false);
                    var bytes = new FileInfo(file).Length;
                    usedPaths.Add(packagePath);
                    items.Add(new Entry(file, packagePath, bytes, false));
                    TotalBytes += bytes;
                }
                return folder;
            }

            /// <summary>
            /// 影絵のディレクトリを 1 つの<c>.srfx</c>にして入れる。
            /// 返した値は箱の中での名前から拡張子を除いたもの。
            /// </summary>
            public string AddBundle(string folderName, string relativeId, string bundleDirectory)
            {
                // Each segment of relativeId is sanitized separately so the '/' structure
                // survives; for example, "set\intro" becomes "set/intro.srfx".
                var safeParts = relativeId.Replace('\\', '/').Split('/');
                for (var i = 0; i < safeParts.Length; i++) safeParts[i] = SafeName(safeParts[i]);
                long bundleSize = 0;
                // Sums the same files WriteBundle will pack, hidden ones excluded, so TotalBytes
                // holds the bundle's uncompressed size.
                foreach (var file in BundleFiles(bundleDirectory)) bundleSize += new FileInfo(file).Length;
                var path = Add(folderName, bundleDirectory, string.Join("/", safeParts) + ".srfx",
                    true, bundleSize, false);
                // Unique keeps the extension when it numbers a name, so "intro-2.srfx" minus its
                // 5-character extension gives "intro-2". A repeat call returns the stored name and
                // is trimmed the same way.
                return path.Substring(0, path.Length - ".srfx".Length);
            }

            string Add(string folderName, string source, string desiredName, bool isBundleDirectory, long bytes, bool uniqueStem)
            {
                // The key joins folder and full source path, so one file can be placed once per
                // folder but not twice in the same folder.
                var key = folderName + "|" + Path.GetFullPath(source);
                string assignedFile;
                if (assigned.TryGetValue(key, out assignedFile)) return assignedFile;

                var file = Unique(folderName, desiredName, uniqueStem);
                usedPaths.Add(folderName + "/" + file);
                // The stem is recorded even when uniqueStem is false, so a later uniqueStem call
                // in this folder avoids it.
                usedStems.Add(folderName + "/" + Stem(file));
                assigned[key] = file;
                items.Add(new Entry(source, folderName + "/" + file, bytes, isBundleDirectory));
                TotalBytes += bytes;
                // Returns the name relative to folderName, while the entry's PackagePath carries
                // the folder prefix.
                return file;
            }

            string Unique(string folderName, string desiredName, bool uniqueStem)
            {
                if (IsFree(folderName, desiredName, uniqueStem)) return desiredName;

                var slash = desiredName.LastIndexOf('/');
                var directory = slash < 0 ? string.Empty : desiredName.Substring(0, slash + 1);
                var name = slash < 0 ? desiredName : desiredName.Substring(slash + 1);
                var stem = Path.GetFileNameWithoutExtension(name);
                var extension = Path.GetExtension(name);
                // Counts up from 2 until a name is free, for example "clip.mp4" then "clip-2.mp4",
                // then "clip-3.mp4". Only the last segment is numbered; the directory part stays.
                for (int n = 2;; n++)
                {
                    var candidate = string.Format("{0}{1}-{2}{3}", directory, stem, n, extension);
                    if (IsFree(folderName, candidate, uniqueStem)) return candidate;
                }
            }

            bool IsFree(string folderName, string name, bool uniqueStem)
            {
                if (usedPaths.Contains(folderName + "/" + name)) return false;
                // Without uniqueStem only the exact path matters; with it the stem must also be
                // unused.
                return !uniqueStem || !usedStems.Contains(folderName + "/" + Stem(name));
            }

            static string Stem(string name)
            {
                var slash = name.LastIndexOf('/');
                var dot = name.LastIndexOf('.');
                // A dot inside a directory segment is ignored: "v1.0/clip" is returned whole,
                // while "sub/clip.mp4" gives "sub/clip".
                return dot <= slash ? name : name.Substring(0, dot);
            }
        }

        /// <summary>
        /// 封筒を<b>下書き</b>（<c>.writing</c>）として書き、書き上がってから
        /// 出力先の名前に置き換える。失敗したときは下書きを消して <c>false</c> を返す。
        /// </summary>
        public static bool TryWrite(
            Contents contents,
            string id, string manifestJson, string projectJson,
            string outputPath)
        {
            // The draft sits in the same directory as the output, so the final move is a rename
            // within that directory.
            var temp = outputPath + ".writing";
            try
            {
                using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write))
                using (var archive = new ZipArchive(file, ZipArchiveMode.Create))
                {
                    // The manifest and project texts are written before any content, making them
                    // the first entries in the archive.
                    WriteText(archive, "synapse-package.json", manifestJson);
                    WriteText(archive, SynapsePackageLibrary.EntryFileName(id), projectJson);
                    foreach (var content in contents.Entries)
                    {
                        // Content uses Fastest compression, while the JSON texts use Optimal.
                        var entry = archive.CreateEntry(content.PackagePath, CompressionLevel.Fastest);
                        using (var stream = entry.Open())
                        {
                            if (content.IsBundleDirectory)
                            {
                                WriteBundle(content.SourcePath, stream);
                            }
                            else
                            {
                                // FileShare.ReadWrite lets the copy go ahead while another process
                                // holds the source open for writing.
                                using (var input = new FileStream(content.SourcePath, FileMode.Open,
                                           FileAccess.Read, FileShare.ReadWrite))
                                {
                                    input.CopyTo(stream);
                                }
                            }
                        }
                    }
                }
                // Runs after the using blocks have disposed the archive, which is when ZipArchive
                // writes its central directory. Only then is the draft a complete zip.
                if (File.Exists(outputPath)) File.Delete(outputPath);
                File.Move(temp, outputPath);
                return true;
            }
            catch (IOException ex)
            {
                Debug.LogError("[SynapsePackage] 書き出しに失敗: " + outputPath + "\n" + ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                Debug.LogError("[SynapsePackage] 書き出しに失敗: " + outputPath + "\n" + ex);
            }
            // Reached only after one of the two caught exception types; other exceptions propagate
            // to the caller.
            DeleteTemp(temp);
            return false;
        }

        static void WriteText(ZipArchive archive, string name, string text)
        {
            // StreamWriter over a bare stream writes UTF-8 without a byte order mark.
            var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
            using (var stream = entry.Open())
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(text);
            }
        }

        static void WriteBundle(string bundleDirectory, Stream output)
        {
            var root = bundleDirectory.TrimEnd('/', '\\');
            using (var buffer = new MemoryStream())
            {
                // leaveOpen true keeps buffer usable after the inner archive is disposed, since
                // disposal is what completes that archive.
                using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                {
                    foreach (var source in BundleFiles(bundleDirectory))
                    {
                        // Cut at the same position BundleFiles uses, so entry names are paths
                        // relative to the bundle root with '/' separators.
                        var relative = source.Substring(root.Length + 1).Replace('\\', '/');
                        var entry = archive.CreateEntry(relative, CompressionLevel.Optimal);
                        using (var stream = entry.Open())
                        using (var input = new FileStream(source, FileMode.Open,
                               FileAccess.Read, FileShare.ReadWrite))
                        {
                            input.CopyTo(stream);
                        }
                    }
                }
                // The whole bundle is held in memory and rewound to the start before being copied
                // into the outer entry.
                buffer.Position = 0;
                buffer.CopyTo(output);
            }
        }

        static void DeleteTemp(string temp)
        {
            // Failures here are only logged, so TryWrite still returns false.
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (IOException ex) { Debug.LogError("[SynapsePackage] 書きかけのファイルを消せない: " + temp + "\n" + ex); }
            catch (UnauthorizedAccessException ex) { Debug.LogError("[SynapsePackage] 書きかけのファイルを消せない: " + temp + "\n" + ex); }
        }
    }
}
