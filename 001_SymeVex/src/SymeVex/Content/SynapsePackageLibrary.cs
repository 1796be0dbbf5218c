/*
 * Keeps a cached list of installed packages and the name rules the importer also uses. Packages
 * scans lazily on first read; Rescan rebuilds the list and then raises PackagesChanged. Scan keeps
 * only folders whose name is a valid id, that hold a readable manifest, and whose manifest id
 * equals the folder name, sorted by ordinal id. A reference is the prefix, an id, a slash and a
 * path. TrySplitReference parses it, and TryResolveReference maps it into an installed package
 * folder after checking each path segment with IsSafeSegment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SymeVex.Content
{
    /// <summary>
    /// 取り込み済みパッケージの一覧（<see cref="ContentPathManager.packagesFolder"/> の下、id ごとに 1 フォルダ、
    /// 中に <c>synapse-package.json</c>）と、パッケージ参照 <c>pkg:&lt;id&gt;/&lt;パス&gt;</c> の書式。
    /// パッケージの中の名前に使える文字の決まりもここに置く。
    /// </summary>
    public static class SynapsePackageLibrary
    {
        public const string ManifestFileName = "synapse-package.json";
        public const string ReferencePrefix = "pkg:";
        /// <summary>
        /// Only written into manifests by CreateManifestJson; neither Scan nor the importer reads
        /// it back.
        /// </summary>
        const int FormatVersion = 1;

        /// <summary>取り込み済みのパッケージ 1 つ。</summary>
        public sealed class Item
        {
            public string Id { get; }
            public string Directory { get; }
            /// <summary>入口のプロジェクト（パッケージの根にある <see cref="EntryFileName"/>）。</summary>
            public string EntryPath => Path.Combine(Directory, EntryFileName(Id));

            /// <summary>
            /// No validation here; Scan builds items only after checking the id and the manifest.
            /// </summary>
            public Item(string id, string directory)
            {
                Id = id;
                Directory = directory;
            }

            /// <summary>パッケージの中の置き場（Assets, Fonts, CustomFx）のフォルダ。</summary>
            public string DirectoryOf(string folderName) => Path.Combine(Directory, folderName);

            /// <summary>このパッケージの中を指す参照。</summary>
            public string Reference(string path) => FormatReference(Id, path);
        }

        /// <summary>
        /// Null means not yet scanned; the Packages getter fills it on first access.
        /// </summary>
        static List<Item> packages;

        /// <summary>一覧が変わったとき（<see cref="Rescan"/> のたび）。</summary>
        public static event Action PackagesChanged;

        /// <summary>初めて読まれたときに一度だけ走査する。</summary>
        public static IReadOnlyList<Item> Packages
        {
            get
            {
                // The first read of Packages, including through TryGet or TryResolveReference,
                // triggers the disk scan.
                if (packages == null) packages = Scan();
                return packages;
            }
        }

        /// <summary>パッケージフォルダを読み直して、一覧が変わったことを知らせる。</summary>
        public static void Rescan()
        {
            // Replaces the list object; code that kept the previous list still sees the old
            // contents.
            packages = Scan();
            // Raised after the new list is stored, so handlers reading Packages see the rescanned
            // result.
            PackagesChanged?.Invoke();
        }

        static List<Item> Scan()
        {
            var found = new List<Item>();
            var root = ContentPathManager.packagesFolder;
            // An unset or missing root gives an empty list, not an error.
            if (string.IsNullOrEmpty(root) || !System.IO.Directory.Exists(root)) return found;
            foreach (var directory in System.IO.Directory.GetDirectories(root))
            {
                var name = Path.GetFileName(directory);
                var manifest = Path.Combine(directory, ManifestFileName);
                // 書きかけ・隠しフォルダや、マニフェストの無いフォルダはパッケージではない。
                if (!IsValidId(name) || !File.Exists(manifest)) continue;
                string id;
                // Any read or parse failure is logged and that folder skipped, so one broken
                // package does not stop the scan.
                try { id = (string)JObject.Parse(File.ReadAllText(manifest))["id"]; }
                catch (Exception ex)
                {
                    Debug.LogWarning("[SynapsePackage] マニフェストを読めない: " + manifest + "\n" + ex.Message);
                    continue;
                }
                // フォルダ名と id が食い違うものは、参照がどちらを指すか決まらないので数えない。
                if (!string.Equals(id, name, StringComparison.Ordinal)) continue;
                // The stored id equals the folder name, so TryGet by id and the folder on disk
                // always agree.
                found.Add(new Item(id, directory));
            }
            // Ordinal order is the same on every machine: '-' before digits before uppercase
            // before lowercase, e.g. "B-show" sorts before "a-show".
            found.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            return found;
        }

        /// <summary>
        /// Linear search with case-sensitive ==; "Show" does not find "show".
        /// </summary>
        public static bool TryGet(string id, out Item item)
        {
            foreach (var package in Packages)
            {
                if (package.Id != id) continue;
                item = package;
                return true;
            }
            item = null;
            return false;
        }

        /// <summary>パッケージの根に置く入口のプロジェクトの名前（例: "my-show.synapse"）。</summary>
        public static string EntryFileName(string id) => id + Serialize.ProjectSaver.Extension;

        /// <summary>
        /// Produces a JSON object with "id" and "formatVersion" set to 1; the importer reads back
        /// only "id".
        /// </summary>
        public static string CreateManifestJson(string id)
        {
            return new JObject { ["id"] = id, ["formatVersion"] = FormatVersion }.ToString();
        }

        // MARK: References

        public static string FormatReference(string id, string path) => ReferencePrefix + id + "/" + path;

        /// <summary>
        /// Case-sensitive, so a value starting with "PKG:" is not a reference.
        /// </summary>
        public static bool IsReference(string value)
        {
            return value != null && value.StartsWith(ReferencePrefix, StringComparison.Ordinal);
        }

        /// <summary>"pkg:&lt;id&gt;/rest" から "rest" を取り出す。</summary>
        public static bool TryStripPackagePrefix(string value, out string rest)
        {
            rest = null;
            // Fails for the same inputs TrySplitReference rejects, leaving rest null.
            if (!TrySplitReference(value, out _, out var path)) return false;
            rest = path;
            return true;
        }

        public static bool TrySplitReference(string value, out string id, out string path)
        {
            // Both outs start null and are set only after the prefix and a slash are found.
            id = path = null;
            if (!IsReference(value)) return false;
            // The search starts after the prefix, so the first slash ends the id;
            // "pkg:show-1/Assets/a.png" finds slash at 10, giving id "show-1" and path
            // "Assets/a.png".
            var slash = value.IndexOf('/', ReferencePrefix.Length);
            if (slash < 0) return false;
            id = value.Substring(ReferencePrefix.Length, slash - ReferencePrefix.Length);
            path = value.Substring(slash + 1);
            // An empty id as in "pkg:/x" returns false even though id and path were assigned.
            return id.Length > 0;
        }

        /// <summary>参照が指す取り込み済みのファイル（またはフォルダ）のパス。パッケージが無ければ false。</summary>
        public static bool TryResolveReference(string value, out string fullPath)
        {
            fullPath = null;
            // Fails when the value is not a reference or no installed package has that exact id.
            if (!TrySplitReference(value, out var id, out var path) || !TryGet(id, out var item)) return false;
            // An empty path as in "pkg:id/" fails here too, since its single empty segment is
            // rejected.
            foreach (var segment in path.Split('/'))
            {
                if (!IsSafeSegment(segment)) return false;
            }
            // The path is joined under the package folder with the platform separator; the file's
            // existence is not checked.
            fullPath = Path.Combine(item.Directory, path.Replace('/', Path.DirectorySeparatorChar));
            return true;
        }

        // MARK: Names

        /// <summary>パッケージ id: 英数字とハイフンだけ。Windows の予約デバイス名は不可。</summary>
        public static bool IsValidId(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            foreach (var c in id)
            {
                // ASCII letters, digits and '-' only, so '.', '_' and spaces are rejected; this
                // also excludes staging and hidden folder names.
                if (!(c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '-')) return false;
            }
            // Example: "con" passes the character loop but is rejected here.
            return !IsWindowsDeviceName(id);
        }

        /// <summary>どの OS のファイル名にも使えない文字（制御文字と &lt;&gt;:"/\|?*）。</summary>
        public static bool IsUnsafeChar(char c)
        {
            // Control characters below space and DEL, plus the listed characters; '/' and '\' are
            // included so one segment can never contain a separator.
            return c < ' ' || c == 0x7f || "<>:\"/\\|?*".IndexOf(c) >= 0;
        }

        /// <summary>CON, PRN, AUX, NUL, COM1-9, LPT1-9（拡張子付きも同じ扱い）。</summary>
        public static bool IsWindowsDeviceName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Only the part before the first dot counts: "nul.txt" and "nul.tar.gz" both give the
            // stem "NUL".
            var dot = name.IndexOf('.');
            // Trailing spaces are trimmed before comparing, so "aux .png" still gives AUX.
            var stem = (dot < 0 ? name : name.Substring(0, dot)).TrimEnd(' ').ToUpperInvariant();
            switch (stem)
            {
                case "CON": case "PRN": case "AUX": case "NUL":
                    return true;
            }
            // Example: "com3" gives stem "COM3" of length 4 with digit 3 in range, so true; "COM0"
            // and "COM10" give false.
            return stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal))
                   && stem[3] >= '1' && stem[3] <= '9';
        }

        /// <summary>
        /// パスの 1 区切りとして、展開先のフォルダの中に留まり、どの OS でも同じ名前で作れるか。
        /// </summary>
        public static bool IsSafeSegment(string segment)
        {
            // Empty, "." and ".." are rejected first; this also guarantees the last-character read
            // below has a character.
            if (string.IsNullOrEmpty(segment) || segment == "." || segment == "..") return false;
            foreach (var c in segment)
            {
                if (IsUnsafeChar(c)) return false;
            }
            var last = segment[segment.Length - 1];
            // A trailing dot or space is rejected because Windows drops them, so the created name
            // would differ from the stored one.
            return last != '.' && last != ' ' && !IsWindowsDeviceName(segment);
        }
    }
}
