/*
 * Custom node definitions live either as a zip file with the .srnode extension or as a folder
 * holding node.json; this code reads and writes them and lists each one as a group preset in
 * NodeLibrary. RegisterAll scans the bundled folder and then the user folder, and every path it
 * finds goes through Load, which reads the manifest through TryReadManifest and TryReadBytes and
 * indexes the entry by id and by full path. Refresh and PruneMissing keep those two indexes and
 * the NodeLibrary listing in step with changes on disk. Create, Update and Export write files
 * through the same zip-or-folder split. Thumbnails are cached per id and dropped whenever an entry
 * is removed or rewritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using SymeVex.Content;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Custom Node の定義ファイルを読み書きして、AddNodeList へ見せる一覧を作る側。
    ///
    /// 置き場は2つ。<see cref="BuiltInFolder"/> は同梱で書き込み不可、
    /// <see cref="UserFolder"/> は利用者の手元で書き込む側。
    /// 同じ ID が両方にあるときは先に読んだ同梱の方が使われる。
    /// </summary>
    public static class CustomNodeLibrary
    {
        /// <summary>
        /// Marks zip-type definitions. CollectBundles matches it with a search pattern, and
        /// BundlePathOf compares it ignoring case.
        /// </summary>
        public const string Extension = ".srnode";
        /// <summary>
        /// A directory that contains this file is treated as one folder-type definition and is not
        /// searched further.
        /// </summary>
        public const string ManifestFile = "node.json";

        /// <summary>このアプリが読める機械向けの版の系（major）</summary>
        public const int SupportedSchemaMajor = 1;
        /// <summary>
        /// Create writes this into new manifests. On reading, IsSupportedSchema checks only the
        /// part before the first dot.
        /// </summary>
        const string CurrentSchemaVersion = "1.0";
        /// <summary>
        /// Used by Create, and filled in by TryReadManifest when a manifest leaves graph empty.
        /// </summary>
        const string DefaultGraphFile = "graph.json";
        const string DefaultThumbnailFile = "thumbnail.png";
        public const string DefaultCategory = "Custom";

        public static string UserFolder => ContentPathManager.customNodeFolder;
        /// <summary>
        /// Entries from here are loaded with writable false, so Update refuses them.
        /// </summary>
        public static string BuiltInFolder => Path.Combine(Application.streamingAssetsPath, "CustomNode");

        /// <summary>
        /// One entry per id. The first definition registered under an id keeps it.
        /// </summary>
        static readonly Dictionary<string, Entry> entriesById = new Dictionary<string, Entry>();
        /// <summary>
        /// Keys are full paths from NormalizePath, so RefreshBundle and PruneMissing can look
        /// entries up by location.
        /// </summary>
        static readonly Dictionary<string, Entry> entriesByPath = new Dictionary<string, Entry>();
        /// <summary>
        /// Keyed by definition id. The textures held here are destroyed when replaced or
        /// invalidated.
        /// </summary>
        static readonly Dictionary<string, ThumbnailCache> thumbnails = new Dictionary<string, ThumbnailCache>();

        /// <summary>
        /// JsonUtility maps these public fields to JSON keys of the same snake_case names.
        /// </summary>
        [Serializable]
        class Manifest
        {
            public string schema_version;
            public string id;
            public string name;
            public string author;
            public string description;
            public string graph;
            public string thumbnail;
        }

        /// <summary>
        /// An entry may be indexed while listed is false. It still blocks later definitions with
        /// the same id.
        /// </summary>
        public sealed class Entry
        {
            public string id;
            public string name;
            public string description;
            public string category;
            /// <summary>定義のあるパス（ファイルまたはフォルダ）</summary>
            public string path;
            /// <summary>
            /// Set from Directory.Exists at load time. It decides whether files are read from the
            /// folder or from the zip.
            /// </summary>
            public bool isFolder;
            /// <summary>書き込む側のフォルダにあるか</summary>
            public bool writable;
            /// <summary>一覧へ出せた（名前が衝突しなかった）か</summary>
            public bool listed;
        }

        /// <summary>
        /// 両方のフォルダを読んで一覧へ出す。起動時に1回呼ぶ。
        /// 同梱を先に読むので、利用者のものに同じ ID があれば警告して使わない。
        /// </summary>
        public static void RegisterAll()
        {
            // The built-in folder is scanned first so its ids are claimed before any user
            // definition with the same id.
            var count = 0;
            count += ScanRoot(BuiltInFolder, false);
            count += ScanRoot(UserFolder, true);
            if (count > 0) Debug.Log($"[CustomNode] {count} 個の Custom Node を登録した");
        }

        /// <summary>フォルダの中を再帰的に読む</summary>
        static int ScanRoot(string root, bool writable)
        {
            // Returns how many paths Load accepted. That count includes entries that NodeLibrary
            // rejected for a name clash.
            if (string.IsNullOrEmpty(root)) return 0;

            var found = new List<string>();
            try
            {
                // Kept inside the try so an unreadable root is logged and skipped instead of
                // aborting the whole scan.
                if (!Directory.Exists(root)) return 0;
                CollectBundles(root, found);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Debug.LogError($"[CustomNode] フォルダを読めないので飛ばす: {root}\n{ex}");
                return 0;
            }

            // Ordinal sorting makes it deterministic which of two same-id definitions in one root
            // wins: the path that sorts first.
            found.Sort(StringComparer.Ordinal);
            var count = 0;
            foreach (var path in found)
                if (Load(path, root, writable) != null) count++;
            return count;
        }

        /// <summary>"." で始まるフォルダは飛ばす</summary>
        static void CollectBundles(string directory, List<string> result)
        {
            // Zip-type definitions at this level are collected before descending into subfolders.
            foreach (var file in Directory.GetFiles(directory, "*" + Extension))
                result.Add(file);
            foreach (var sub in Directory.GetDirectories(directory))
            {
                // Folders whose names start with a dot are never searched.
                if (Path.GetFileName(sub).StartsWith("."))
                    continue;
                // フォルダ型の定義。中へは降りない
                if (File.Exists(Path.Combine(sub, ManifestFile)))
                    result.Add(sub);
                else
                    CollectBundles(sub, result);
            }
        }

        /// <summary>定義を1つ読んで一覧へ登録する。同じパスで登録済みならそれを返す</summary>
        static Entry Load(string path, string root, bool writable)
        {
            // Normalising makes the dictionary keys match however the path was spelled. Refresh
            // and the scan can then hit the same entry.
            path = NormalizePath(path);
            var isFolder = Directory.Exists(path);
            if (!TryReadManifest(path, isFolder, out var manifest))
                return null;

            // Three outcomes for a taken id. The same path returns the existing entry unchanged. A
            // stale entry whose path has vanished is removed and replaced. Otherwise the new path
            // is rejected.
            if (entriesById.TryGetValue(manifest.id, out var existing))
            {
                if (existing.path == path) return existing;
                if (!(existing.isFolder ? Directory.Exists(existing.path) : File.Exists(existing.path)))
                    Remove(existing);  // 先に登録されたものが無くなっていた
            }
            // Looked up again because the Remove above may have freed the id.
            if (entriesById.TryGetValue(manifest.id, out existing))
            {
                Debug.LogWarning($"[CustomNode] 同じ ID の定義が2つあるので、後から見つけた方は使わない: {path}（先: {existing.path}）");
                return null;
            }

            // When the manifest has no name, the file or folder name without extension is used, so
            // "Adder.srnode" lists as "Adder".
            var entry = new Entry
            {
                id = manifest.id,
                name = string.IsNullOrEmpty(manifest.name) ? Path.GetFileNameWithoutExtension(path) : manifest.name,
                description = manifest.description,
                category = CategoryOf(path, root),
                path = path,
                isFolder = isFolder,
                writable = writable,
            };
            // Indexed before listing, so even an entry that NodeLibrary rejects still holds its id
            // and path.
            entriesById[entry.id] = entry;
            entriesByPath[path] = entry;

            // The preset is a GroupModule whose description falls back to "Custom Node". Its
            // NodeLibrary id is derived from the definition id, so Remove can unregister it later.
            var info = new NodeInfo(entry.name, typeof(GroupModule), string.IsNullOrEmpty(entry.description) ? "Custom Node" : entry.description, 999, NodeInfoIdOf(entry.id))
            {
                IsPreset = true,
                CustomNodeId = entry.id,
                IsUserInstalled = writable,
            };
            // A false result is reported by the warning below as a name already shown in that
            // category. The entry stays indexed with listed false.
            entry.listed = NodeLibrary.RegisterGroupPreset(entry.category, info);
            if (!entry.listed)
                Debug.LogWarning($"[CustomNode] 同じ名前のものが一覧に既にある: {entry.category}/{entry.name}");
            return entry;
        }

        /// <summary>
        /// For example, id "abc" becomes "customnode.abc". Load and Remove must build the key the
        /// same way.
        /// </summary>
        static string NodeInfoIdOf(string id) => $"customnode.{id}";

        /// <summary>
        /// Null or empty is returned as is, because Path.GetFullPath throws on both.
        /// </summary>
        static string NormalizePath(string path) => string.IsNullOrEmpty(path) ? path : Path.GetFullPath(path);

        /// <summary>
        /// Clears both indexes and the cached thumbnail. NodeLibrary is touched only if the entry
        /// was actually listed there.
        /// </summary>
        static void Remove(Entry entry)
        {
            entriesById.Remove(entry.id);
            entriesByPath.Remove(entry.path);
            InvalidateThumbnail(entry.id);
            if (entry.listed)
                NodeLibrary.UnregisterGroupPreset(NodeInfoIdOf(entry.id));
        }

        /// <summary>
        /// パスが無くなった定義を一覧から外す（ファイルを消したとき用）。
        /// 外した定義の ID を返す。
        /// </summary>
        public static List<string> PruneMissing()
        {
            // Entries are collected first and removed afterwards, because Remove changes
            // entriesByPath and would break the enumeration.
            List<Entry> gone = null;
            foreach (var entry in entriesByPath.Values)
            {
                // A folder-type entry counts as gone once its node.json is missing, even if the
                // folder itself remains.
                if (entry.isFolder ? File.Exists(Path.Combine(entry.path, ManifestFile)) : File.Exists(entry.path))
                    continue;
                (gone ?? (gone = new List<Entry>())).Add(entry);
            }

            var removed = new List<string>();
            // Returns an empty list rather than null when nothing was removed.
            if (gone == null) return removed;
            foreach (var entry in gone)
            {
                Remove(entry);
                removed.Add(entry.id);
                Debug.Log($"[CustomNode] 定義が無くなったので一覧から外した: {entry.name}");
            }
            return removed;
        }

        static void InvalidateThumbnail(string id)
        {
            if (!thumbnails.TryGetValue(id, out var cache))
                return;
            // The texture is destroyed before the cache slot is dropped, so it is not left
            // unreferenced.
            if (cache.texture != null) UnityEngine.Object.Destroy(cache.texture);
            thumbnails.Remove(id);
        }

        /// <summary>定義のフォルダが Root 直下のどのフォルダにあるかを分類にする</summary>
        static string CategoryOf(string path, string root)
        {
            // Example: root "/u" and path "/u/Math/Vec/Add.srnode" give dir "/u/Math/Vec",
            // relative "Math/Vec", and category "Math". A definition directly in the root gets
            // DefaultCategory.
            var dir = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(dir))
                return DefaultCategory;
            var rootTrimmed = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            var dirTrimmed = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
            if (dirTrimmed.Length <= rootTrimmed.Length)
                return DefaultCategory;
            // The +1 skips the separator after the root. This relies on dir lying under root,
            // which holds for paths found by scanning it.
            var relative = dirTrimmed.Substring(rootTrimmed.Length + 1);
            var sep = relative.IndexOf(Path.DirectorySeparatorChar);
            return sep < 0 ? relative : relative.Substring(0, sep);
        }

        /// <summary>ID から登録済みの定義を探す。無ければ null</summary>
        public static Entry Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (!entriesById.TryGetValue(id, out var entry)) return null;
            // The entry is returned only while its file or folder still exists. The index itself
            // is left untouched.
            return entry.isFolder ? Directory.Exists(entry.path) ? entry : null : File.Exists(entry.path) ? entry : null;
        }

        /// <summary>
        /// パスが変わった1件を読み直す。<paramref name="changedPath"/> はファイルかフォルダ。
        /// 同じパスで ID が変わっていたものは一旦外して入れ直す（入れ直した側の名前が
        /// 既に使われていれば一覧から消えることがある）。
        /// 読み直せた定義（一覧へ出せなかったものを含む）を返す。
        /// </summary>
        public static List<Entry> Refresh(string changedPath, List<string> removedIds)
        {
            var refreshed = new List<Entry>();
            // Refresh always works against the user folder, so every re-added entry is writable
            // and categorised relative to that folder.
            var root = UserFolder;
            if (string.IsNullOrEmpty(changedPath) || string.IsNullOrEmpty(root))
                return refreshed;

            // If the folder is itself a definition, only that one is reloaded. Otherwise every
            // definition found under it is. Definitions collected before an I/O error are still
            // processed.
            if (Directory.Exists(changedPath))
            {
                // フォルダで来たら、中の定義を片っ端から読み直す
                var bundles = new List<string>();
                try
                {
                    if (File.Exists(Path.Combine(changedPath, ManifestFile)))
                        bundles.Add(changedPath);
                    else
                        CollectBundles(changedPath, bundles);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Debug.LogError($"[CustomNode] フォルダを読めない: {changedPath}\n{ex}");
                }

                foreach (var bundle in bundles)
                    RefreshBundle(bundle, root, refreshed, removedIds);
                return refreshed;
            }

            // A changed file is either a .srnode or a file inside a folder-type definition.
            // BundlePathOf finds which, and returns null for deleted .srnode files, which
            // PruneMissing handles.
            var path = BundlePathOf(changedPath, root);
            if (path == null)
                return refreshed;
            RefreshBundle(path, root, refreshed, removedIds);
            return refreshed;
        }

        /// <summary>1件の定義を読み直す。同じパスで ID か名前が変わっていれば一旦外して入れ直す</summary>
        static void RefreshBundle(string bundle, string root, List<Entry> result, List<string> removedIds)
        {
            bundle = NormalizePath(bundle);
            // For a known path the thumbnail is dropped first, because the contents may have
            // changed even when the id and name did not.
            if (entriesByPath.TryGetValue(bundle, out var prev))
            {
                InvalidateThumbnail(prev.id);
                // If the manifest cannot be read now, the previous entry and its listing are kept
                // as they were.
                if (!TryReadManifest(bundle, Directory.Exists(bundle), out var manifest))
                    return;
                var name = string.IsNullOrEmpty(manifest.name) ? Path.GetFileNameWithoutExtension(bundle) : manifest.name;
                // With the same id and name, the existing entry and its NodeLibrary listing are
                // reused.
                if (manifest.id == prev.id && name == prev.name)
                {
                    result.Add(prev);
                    return;
                }
                // Only an id change is reported to the caller. A change of name alone is removed
                // and re-added silently so the list shows the new name.
                if (manifest.id != prev.id)
                    removedIds.Add(prev.id);
                Remove(prev);
            }

            // Load can still return null here, for example when the new id is already held by
            // another definition.
            var entry = Load(bundle, root, true);
            if (entry != null)
                result.Add(entry);
        }

        /// <summary>変更されたパスから、含んでいる定義の path を逆算する（UserFolder の中だけ）</summary>
        static string BundlePathOf(string changedPath, string root)
        {
            if (string.IsNullOrEmpty(changedPath) || string.IsNullOrEmpty(root))
                return null;
            // A .srnode path is returned only if the file exists. RefreshBundle normalises it
            // afterwards.
            if (changedPath.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
                return File.Exists(changedPath) ? changedPath : null;

            // フォルダ型: 変わったファイルの親へ登って node.json を探す
            var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            var dir = Path.GetDirectoryName(Path.GetFullPath(changedPath));
            while (!string.IsNullOrEmpty(dir) && dir.Length > rootFull.Length)
            {
                if (File.Exists(Path.Combine(dir, ManifestFile)))
                    return dir;
                dir = Path.GetDirectoryName(dir);
            }
            return null;
        }

        /// <summary>読み込まれている定義について、展開する中身を取り出す。
        /// 本体がグループとして読めないときは false。</summary>
        public static bool TryReadGraph(Entry entry, out string text, out NodeProjectInformation tree)
        {
            text = null;
            tree = null;
            if (entry == null)
                return false;

            // The manifest is read from disk again rather than taken from the Entry, so the graph
            // file name always matches the current manifest.
            if (!TryReadManifest(entry.path, entry.isFolder, out var manifest))
                return false;
            // TryReadBytes returns true with null bytes when the graph file or zip entry is
            // absent. That case is treated as missing here.
            if (!TryReadBytes(entry.path, entry.isFolder, manifest.graph, out var bytes) || bytes == null)
            {
                Debug.LogError($"[CustomNode] 本体（{manifest.graph}）が入っていない: {entry.path}");
                return false;
            }

            text = Encoding.UTF8.GetString(bytes);
            try
            {
                // JsonUtility throws ArgumentException on malformed JSON.
                tree = JsonUtility.FromJson<NodeProjectInformation>(text);
            }
            catch (ArgumentException ex)
            {
                Debug.LogError($"[CustomNode] 本体が JSON として読めない: {entry.path}\n{ex}");
                return false;
            }
            // A null ProjectName is taken to mean the JSON is not group contents. In that case
            // text keeps the decoded string while tree is reset to null.
            if (tree == null || tree.ProjectName == null)
            {
                Debug.LogError($"[CustomNode] 本体がグループの中身ではない: {entry.path}");
                tree = null;
                return false;
            }
            return true;
        }

        /// <summary>node.json を、フォルダ型でも zip 型でも読む</summary>
        static bool TryReadManifest(string path, bool isFolder, out Manifest manifest)
        {
            manifest = null;
            // False means a read error that has already been logged. True with null bytes means
            // node.json is absent.
            if (!TryReadBytes(path, isFolder, ManifestFile, out var bytes))
                return false;
            if (bytes == null)
            {
                Debug.LogError($"[CustomNode] {ManifestFile} が入っていない: {path}");
                return false;
            }

            Manifest read;
            try
            {
                read = JsonUtility.FromJson<Manifest>(Encoding.UTF8.GetString(bytes));
            }
            catch (ArgumentException ex)
            {
                Debug.LogError($"[CustomNode] {ManifestFile} が JSON として読めない: {path}\n{ex}");
                return false;
            }
            // The id is required because it keys entriesById and the NodeLibrary registration.
            if (read == null || string.IsNullOrEmpty(read.id))
            {
                Debug.LogError($"[CustomNode] {ManifestFile} に id が無い: {path}");
                return false;
            }
            // 読める版を制限するのは schema_version だけ
            if (!IsSupportedSchema(read.schema_version))
            {
                Debug.LogError($"[CustomNode] 読めない版の定義（schema_version {read.schema_version}、" +
                               $"このアプリが読めるのは {SupportedSchemaMajor}.x）: {path}");
                return false;
            }

            // Once this default is filled in, callers always have a graph name. The thumbnail name
            // may still be empty, which TryReadBytes treats as nothing to read.
            if (string.IsNullOrEmpty(read.graph))
                read.graph = DefaultGraphFile;
            manifest = read;
            return true;
        }

        /// <summary>"1.0" を通して "4.2" を飛ばすための版の判定。major が 1 ならそのまま読む</summary>
        static bool IsSupportedSchema(string version)
        {
            // Only the integer before the first dot is compared. "1.0" and "1" pass, "4.2" gives 4
            // and fails, and null, empty or "x.1" fail.
            if (string.IsNullOrEmpty(version))
                return false;
            var dot = version.IndexOf('.');
            return int.TryParse(dot < 0 ? version : version.Substring(0, dot), out var major) && major == SupportedSchemaMajor;
        }

        /// <summary>定義の構造（フォルダ型かzip型か）を隠して、同梱ファイルを読む</summary>
        static bool TryReadBytes(string path, bool isFolder, string name, out byte[] bytes)
        {
            bytes = null;
            // An empty name means nothing to read. It returns true with null bytes, the same as a
            // missing file.
            if (string.IsNullOrEmpty(name))
                return true;

            try
            {
                if (isFolder)
                {
                    // Names that resolve outside the definition folder, such as "../x", are
                    // refused.
                    if (!TryResolveInFolder(path, name, out var file))
                    {
                        Debug.LogError($"[CustomNode] 定義のフォルダの外を指している: {path}（{name}）");
                        return false;
                    }
                    // A missing file is not an error here. Callers decide what a null result
                    // means.
                    if (File.Exists(file))
                        bytes = File.ReadAllBytes(file);
                    return true;
                }

                // For zip-type definitions the entry is looked up by its exact stored name.
                using var zip = ZipFile.OpenRead(path);
                var entry = zip.GetEntry(name);
                if (entry == null)
                    return true;
                using var stream = entry.Open();
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                bytes = memory.ToArray();
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Debug.LogError($"[CustomNode] 定義を読めない: {path}\n{ex}");
                return false;
            }
            catch (InvalidDataException ex)
            {
                Debug.LogError($"[CustomNode] 定義が zip として壊れている: {path}\n{ex}");
                return false;
            }
        }

        /// <summary>フォルダ型の定義の中にあるファイルのパスを作る。フォルダの外を指していれば false</summary>
        static bool TryResolveInFolder(string folder, string name, out string file)
        {
            // The trailing separator stops "/u/Adder" from accepting "/u/Adder2/x". The comparison
            // is ordinal, so it is case-sensitive.
            var baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            file = Path.GetFullPath(Path.Combine(folder, name));
            return file.StartsWith(baseFull, StringComparison.Ordinal);
        }

        /// <summary>
        /// 手元の作業から定義を作って一覧へ出す（「別名で保存」用）。
        /// 書く先は <see cref="UserFolder"/>。同名があれば後ろへ番号を足して置く。
        /// </summary>
        /// <param name="fileName">書き込むファイル名だけに使う</param>
        /// <param name="displayName">一覧に出る名前</param>
        public static Entry Create(string fileName, string displayName, string graphJson, byte[] thumbnailPng)
        {
            var folder = UserFolder;
            // Names that are taken, as a file or a folder, are bumped: "Adder.srnode", then "Adder
            // 2.srnode", "Adder 3.srnode" and so on.
            var path = Path.Combine(folder, fileName + Extension);
            for (int index = 2; File.Exists(path) || Directory.Exists(path); index++)
                path = Path.Combine(folder, $"{fileName} {index}{Extension}");

            // Each created definition gets a fresh id of 32 hex digits from the "N" format. The
            // thumbnail name stays empty when no PNG is given.
            var manifest = new Manifest
            {
                schema_version = CurrentSchemaVersion,
                id = Guid.NewGuid().ToString("N"),
                name = displayName,
                author = "",
                description = "",
                graph = DefaultGraphFile,
                thumbnail = thumbnailPng != null ? DefaultThumbnailFile : "",
            };

            // Created definitions are always zip type.
            if (!Write(path, isFolder: false, manifest, graphJson, thumbnailPng))
                return null;
            // 一覧には Load で入れる
            return Load(path, folder, true);
        }

        /// <summary>
        /// 読んである定義を、作業していた中身へ置き換える（「保存」用）。
        /// 書き込めない定義は false。
        /// </summary>
        public static bool Update(Entry entry, string graphJson, byte[] thumbnailPng)
        {
            // Built-in entries are loaded with writable false, so they can never be overwritten
            // here.
            if (entry == null || !entry.writable)
                return false;
            // Re-reading the manifest keeps its id, name, description and graph file name as they
            // are on disk.
            if (!TryReadManifest(entry.path, entry.isFolder, out var manifest))
                return false;

            // An existing thumbnail name is kept, DefaultThumbnailFile is used if there was none,
            // and the name is cleared when no PNG is given.
            manifest.thumbnail = thumbnailPng != null
                ? string.IsNullOrEmpty(manifest.thumbnail) ? DefaultThumbnailFile : manifest.thumbnail
                : "";

            // Invalidated so the next GetThumbnail reloads from the rewritten file.
            InvalidateThumbnail(entry.id);
            return Write(entry.path, entry.isFolder, manifest, graphJson, thumbnailPng);
        }

        static bool Write(string path, bool isFolder, Manifest manifest, string graphJson, byte[] thumbnailPng)
        {
            var manifestJson = JsonUtility.ToJson(manifest, true);
            try
            {
                if (isFolder)
                {
                    // Every target path is resolved before anything is written, so a bad graph or
                    // thumbnail name leaves the folder untouched.
                    string thumbnailFile = null;
                    if (!TryResolveInFolder(path, manifest.graph, out var graphFile)
                        || (thumbnailPng != null && !TryResolveInFolder(path, manifest.thumbnail, out thumbnailFile)))
                    {
                        Debug.LogError($"[CustomNode] 定義のフォルダの外を指している: {path}");
                        return false;
                    }
                    File.WriteAllText(Path.Combine(path, ManifestFile), manifestJson);
                    File.WriteAllText(graphFile, graphJson);
                    if (thumbnailPng != null)
                        File.WriteAllBytes(thumbnailFile, thumbnailPng);
                    return true;
                }

                // The zip branch builds the whole archive in a temporary file and then moves it
                // into place.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // 書いている途中でフォルダ監視が届いても、不完全な zip を読ませない
                var temp = path + ".tmp";
                // A leftover temp file is removed because ZipFile.Open in Create mode does not
                // accept an existing file.
                if (File.Exists(temp))
                    File.Delete(temp);
                // The using block closes the archive, so it is complete on disk before the move.
                using (var zip = ZipFile.Open(temp, ZipArchiveMode.Create))
                {
                    WriteZipEntry(zip, ManifestFile, Encoding.UTF8.GetBytes(manifestJson));
                    WriteZipEntry(zip, manifest.graph, Encoding.UTF8.GetBytes(graphJson));
                    if (thumbnailPng != null)
                        WriteZipEntry(zip, manifest.thumbnail, thumbnailPng);
                }
                // This File.Move overload does not overwrite, so the old file is deleted first and
                // the path is briefly absent.
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(temp, path);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Debug.LogError($"[CustomNode] 定義を書けない: {path}\n{ex}");
                return false;
            }
        }

        static void WriteZipEntry(ZipArchive zip, string name, byte[] bytes)
        {
            // Disposing the entry stream finishes that entry in the archive.
            using var stream = zip.CreateEntry(name).Open();
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>定義を保存先へ出す（共有のための書き出し）。フォルダ型は zip にする</summary>
        public static bool Export(Entry entry, string destinationPath)
        {
            if (entry == null || string.IsNullOrEmpty(destinationPath))
                return false;

            try
            {
                if (!entry.isFolder)
                {
                    // Exporting onto itself needs no copy, so it succeeds without touching the
                    // file.
                    if (Path.GetFullPath(destinationPath) == Path.GetFullPath(entry.path))
                        return true;
                    File.Copy(entry.path, destinationPath, true);
                    return true;
                }

                // ZipFile.CreateFromDirectory will not overwrite an existing file. The folder's
                // contents go in at the zip root, so node.json sits at the top like a zip-type
                // definition.
                if (File.Exists(destinationPath))
                    File.Delete(destinationPath);
                ZipFile.CreateFromDirectory(entry.path, destinationPath);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Debug.LogError($"[CustomNode] 共有先へ書けない: {destinationPath}\n{ex}");
                return false;
            }
        }

        /// <summary>
        /// 定義のサムネイル。定義ファイル（フォルダ型は node.json）の更新時刻が変わっていれば読み直す。
        /// </summary>
        public static Texture2D GetThumbnail(string id)
        {
            // Find returns null for unknown ids and for definitions whose path has vanished.
            var entry = Find(id);
            if (entry == null)
                return null;

            thumbnails.TryGetValue(id, out var cache);
            DateTime stamp;
            try
            {
                // For folder types only node.json's write time is checked, so the thumbnail
                // reloads when node.json changes.
                stamp = entry.isFolder
                    ? File.GetLastWriteTimeUtc(Path.Combine(entry.path, ManifestFile))
                    : File.GetLastWriteTimeUtc(entry.path);
            }
            catch (IOException ex)
            {
                Debug.LogError($"[CustomNode] サムネの更新時刻を読めない: {entry.path}\n{ex}");
                // On error the cached texture is returned if there is one. It may be null.
                return cache != null ? cache.texture : null;
            }
            catch (UnauthorizedAccessException ex)
            {
                Debug.LogError($"[CustomNode] サムネの更新時刻を読めない: {entry.path}\n{ex}");
                return cache != null ? cache.texture : null;
            }

            if (cache != null && cache.stampUtc == stamp)
                return cache.texture;

            Texture2D texture = null;
            // The texture stays null when the manifest has no thumbnail name, the image is
            // missing, or the bytes are not a loadable image.
            if (TryReadManifest(entry.path, entry.isFolder, out var manifest)
                && TryReadBytes(entry.path, entry.isFolder, manifest.thumbnail, out var bytes) && bytes != null)
            {
                // The 2x2 size is only a starting point. LoadImage resizes the texture to the
                // decoded image.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!texture.LoadImage(bytes))
                {
                    UnityEngine.Object.Destroy(texture);
                    texture = null;
                }
            }

            // The old texture is destroyed only after the new result is ready.
            if (cache != null && cache.texture != null)
                UnityEngine.Object.Destroy(cache.texture);
            // A null texture is cached too, so a definition without a thumbnail is not read again
            // until its time stamp changes.
            thumbnails[id] = new ThumbnailCache { texture = texture, stampUtc = stamp };
            return texture;
        }

        /// <summary>
        /// Pairs a texture with the UTC write time it was loaded at. GetThumbnail compares that
        /// time with the file's current one.
        /// </summary>
        sealed class ThumbnailCache
        {
            public Texture2D texture;
            public DateTime stampUtc;
        }
    }
}
