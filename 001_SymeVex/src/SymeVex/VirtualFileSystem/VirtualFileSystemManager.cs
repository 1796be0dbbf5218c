/*
 * Keeps a persistent library of content records sorted into named folders, backed by a JSON save
 * file and by a per-content cache folder. On Start it loads the save file and reconciles it with
 * the lists held by the cache loader; when no usable save exists, it builds the folders from
 * scratch out of each content's group name. Contents live in one dictionary keyed by uniqueName,
 * and folders hold only those keys, so one item can appear in several folders. Deleting content
 * also removes its cache JSON, its thumbnail and its entry in the memory storage. Each mutating
 * operation ends in MarkDirty, which restarts a delayed save coroutine; pending changes are also
 * written on application quit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SymeVex.Content;
using UnityEngine;

namespace SymeVex.VirtualFileSystem
{
    /// <summary>
    /// Folders never own content objects: they list uniqueName keys into
    /// virtualFileSystem.contents. Several operations re-file a content that is left in no folder
    /// into its group folder or into Uncategorized.
    /// </summary>
    public class VirtualFileSystemManager : MonoBehaviour
    {
        // 自動保存設定
        [Header("Auto Save")]
        [SerializeField] private bool enableAutoSave = true;
        /// <summary>
        /// Seconds passed to WaitForSeconds; each MarkDirty restarts this wait, so a burst of edits
        /// produces one save about 0.5 s after the last edit.
        /// </summary>
        [SerializeField] private float autoSaveDelay = 0.5f;
        [SerializeField] private string saveFileName = "VirtualFileSystem.json";
        /// <summary>
        /// Dereferenced without a null check by LoadContents and ReloadContents, so it must be
        /// assigned before Start runs.
        /// </summary>
        [SerializeField] private ContentCacheLoader contentCacheLoader;
        /// <summary>
        /// May be null: DeleteContent then only logs a warning and still deletes the files and the
        /// VFS entries.
        /// </summary>
        [SerializeField] private ContentDataStorage contentDataStorage; // 削除時のメモリ台帳クリーンアップ用（シーンで配線必須）

        [Space]
        [Header("Virtual File System")]
        [SerializeField] private VirtualFileSystemData virtualFileSystem;

        // どのフォルダにも属さなくなったコンテンツの退避先フォルダ名。
        public const string UncategorizedFolderName = "Uncategorized";

        /// <summary>
        /// Set only inside MarkDirty after the enableAutoSave check, so with auto save off neither
        /// the coroutine nor OnApplicationQuit ever writes; SaveVFS must then be called by hand.
        /// </summary>
        private bool isDirty = false;
        /// <summary>
        /// Handle of the pending save so MarkDirty can stop it and start a fresh delay.
        /// </summary>
        private Coroutine autoSaveCoroutine;

        private string SaveFilePath => Path.Combine(ContentPathManager.vfsFolder, saveFileName);
        /// <summary>
        /// Returns the live data object, so callers that change it directly bypass MarkDirty and
        /// nothing schedules a save.
        /// </summary>
        public VirtualFileSystemData VFS => virtualFileSystem;

        private void Start()
        {
            // A successful load keeps the saved folder layout and only merges the cache into it;
            // otherwise LoadContents discards the folders and regroups everything by group name.
            if (!TryLoadVFS())
                LoadContents();
            else
                ReloadContents();
        }

        public void ReloadContents()
        {
            // Order matters: the cache lists must be refreshed before merging, and stale removal
            // runs after merging so that entries just merged from the cache are checked against
            // their JSON files too.
            contentCacheLoader.LoadAllCache();
            MergeNewContents();
            RemoveStaleContents();
            MarkDirty();
        }

        /// <summary>
        /// 外部から受け取ったコンテンツを VFS へ取り込む。
        /// 既存コンテンツはキャッシュJSONがあればそこから復元し、isMissing を解除する。
        /// どのフォルダからも参照されていないものと新規のものは、グループ名フォルダに配置される。
        /// </summary>
        public void MergeContentsIncremental(System.Collections.Generic.IEnumerable<PolymorphicContentData> contents)
        {
            // Unlike ReloadContents this does not reread the cache lists; only the passed items
            // are touched, and entries not in the sequence stay as they are.
            if (contents == null) return;
            InitializeVFS();
            int added = 0, updated = 0, refolded = 0;
            foreach (var src in contents)
            {
                if (src == null) continue;
                // This mutates the caller's object; a freshly generated id practically never
                // matches an existing key, so the item goes to the new-content branch.
                if (string.IsNullOrEmpty(src.uniqueName)) src.uniqueName = Guid.NewGuid().ToString();

                // For a known id the incoming object is not stored: it only supplies the key and
                // the group name, and the stored entry comes from the cache file or stays the
                // existing one.
                if (virtualFileSystem.contents.TryGetValue(src.uniqueName, out var existing))
                {
                    // キャッシュJSONがあれば、そこから実体を復元する。無ければ既存実体を維持する。
                    string itemPath = ContentPathManager.contentCacheFolder + src.uniqueName + ".json";
                    // Stays null when there is no cache file, so the else branch keeps the
                    // existing object and only clears its isMissing flag.
                    PolymorphicContentData rehydrated = null;
                    try
                    {
                        if (System.IO.File.Exists(itemPath))
                            rehydrated = PolymorphicContentData.FromCacheJson(System.IO.File.ReadAllText(itemPath));
                    }
                    catch (System.IO.IOException ioEx)
                    {
                        // Only IOException is caught here; the item then keeps its existing entry
                        // and the loop continues.
                        Debug.LogWarning($"[VFS] キャッシュJSON再読込に失敗（既存実体を維持）: {itemPath} {ioEx}");
                    }

                    if (rehydrated != null)
                    {
                        rehydrated.isMissing = false;
                        virtualFileSystem.contents[src.uniqueName] = rehydrated;
                    }
                    else
                    {
                        existing.isMissing = false;
                    }
                    // An item that was removed from every folder is re-filed under its group name;
                    // refolded counts these and is a subset of updated.
                    if (!IsReferencedByAnyFolder(src.uniqueName))
                    {
                        PlaceInGroupFolder(src.uniqueName, src.groupName); // 台帳から消えた分を再配置
                        refolded++;
                    }
                    updated++;
                }
                else
                {
                    virtualFileSystem.contents[src.uniqueName] = src;
                    PlaceInGroupFolder(src.uniqueName, src.groupName);
                    added++;
                }
            }
            MarkDirty();
            Debug.Log($"[VFS] Incremental merge: {added} added, {refolded} re-attached, {updated} synced");
        }

        /// <summary>どのフォルダからも参照されていないか（台帳から漏れていないか）。</summary>
        private bool IsReferencedByAnyFolder(string uniqueName)
        {
            // Linear scan over every folder's list, so callers pay folders × list length per id.
            foreach (var folder in virtualFileSystem.folders)
                if (folder.contentGuids.Contains(uniqueName)) return true;
            return false;
        }

        /// <summary>グループ名フォルダ（無ければ生成）へコンテンツを配置する。</summary>
        private void PlaceInGroupFolder(string uniqueName, string groupName)
        {
            // An empty or null group goes to Uncategorized; the name lookup ignores case, so
            // groups "Images" and "images" share one folder here.
            string folderName = string.IsNullOrEmpty(groupName) ? UncategorizedFolderName : groupName;
            var folder = FindFolderByName(folderName);
            if (folder == null)
            {
                folder = new VirtualFolder { guid = Guid.NewGuid().ToString(), name = folderName };
                // A new folder goes to the end of the folder list; it is added directly rather
                // than through CreateFolder, so no extra save is scheduled.
                virtualFileSystem.folders.Add(folder);
            }
            if (!folder.contentGuids.Contains(uniqueName))
                folder.contentGuids.Add(uniqueName);
        }

        /// <summary>指定のコンテンツを指定フォルダ（無ければ生成）へ必ず配置する。</summary>
        public void EnsureContentsInFolder(IEnumerable<string> uniqueNames, string folderName)
        {
            // Ids that are not registered in contents are skipped, so this cannot create dangling
            // references; MarkDirty runs even if nothing was added.
            if (uniqueNames == null || string.IsNullOrEmpty(folderName)) return;
            var folder = FindFolderByName(folderName) ?? CreateFolder(folderName);
            foreach (var uniqueName in uniqueNames)
            {
                if (string.IsNullOrEmpty(uniqueName) || !virtualFileSystem.contents.ContainsKey(uniqueName)) continue;
                if (!folder.contentGuids.Contains(uniqueName)) folder.contentGuids.Add(uniqueName);
            }
            MarkDirty();
        }

        private void RemoveStaleContents()
        {
            // cacheフォルダのJSONファイルが存在しないコンテンツを削除
            var toRemove = virtualFileSystem.contents.Keys
                .Where(key => !File.Exists(Path.Combine(ContentPathManager.contentCacheFolder, key + ".json")))
                .ToList();

            // Example: keys A and B with only A.json in the cache folder; B is removed from
            // contents and from every folder list.
            if (toRemove.Count == 0) return;

            foreach (var guid in toRemove)
            {
                virtualFileSystem.contents.Remove(guid);
                foreach (var folder in virtualFileSystem.folders)
                    folder.contentGuids.Remove(guid);
            }
        }

        // キャッシュのコンテンツを VFS へ取り込む。マッチングキーは uniqueName。
        private void MergeNewContents()
        {
            // The concatenation order decides which group folder is created first, and a later
            // list overwrites an earlier entry that has the same uniqueName.
            var allContents = new List<PolymorphicContentData>();
            allContents.AddRange(contentCacheLoader.TempContents);
            allContents.AddRange(contentCacheLoader.HapContents);
            allContents.AddRange(contentCacheLoader.VideoContents);
            allContents.AddRange(contentCacheLoader.ImageContents);
            allContents.AddRange(contentCacheLoader.ShaderContents);
            allContents.AddRange(contentCacheLoader.VLCContents);

            int added = 0;
            int refolded = 0;

            foreach (var content in allContents)
            {
                if (string.IsNullOrEmpty(content.uniqueName))
                    content.uniqueName = Guid.NewGuid().ToString();

                // Here the cached object always wins: it replaces the stored one, so edits held
                // only in memory, such as tags set through UpdateContentTags, are overwritten by
                // the cache data.
                if (virtualFileSystem.contents.TryGetValue(content.uniqueName, out _))
                {
                    // 登録済みコンテンツ → 更新
                    virtualFileSystem.contents[content.uniqueName] = content;
                    if (!IsReferencedByAnyFolder(content.uniqueName))
                    {
                        PlaceInGroupFolder(content.uniqueName, content.groupName); // 孤児を再配置
                        refolded++;
                    }
                }
                else
                {
                    // 新規コンテンツ → グループフォルダ/未分類へ
                    virtualFileSystem.contents[content.uniqueName] = content;
                    PlaceInGroupFolder(content.uniqueName, content.groupName);
                    added++;
                }
            }

            if (refolded > 0)
                Debug.Log($"[VFS] Merge: {added} added, 孤児 {refolded} 件をフォルダへ再配置");
        }

        private bool TryLoadVFS()
        {
            // A missing file is the normal first-run case and returns false without logging, which
            // sends Start to LoadContents.
            if (!File.Exists(SaveFilePath))
                return false;

            try
            {
                var json = File.ReadAllText(SaveFilePath);
                // If FromJson throws, the field keeps its previous value; if it returns null, the
                // field becomes null and LoadContents later recreates it through InitializeVFS.
                virtualFileSystem = JsonUtility.FromJson<VirtualFileSystemData>(json);
                if (virtualFileSystem == null)
                {
                    Debug.LogWarning("[VFS] Failed to deserialize save file");
                    return false;
                }

                // Called on the loaded data before use, mirroring the OnBeforeSerialize call in
                // SaveVFS.
                virtualFileSystem.OnAfterDeserialize();

                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[VFS] Error loading save file: {ex.Message}\n{ex.StackTrace}");
                // Any exception is logged and treated like a missing file, so a corrupt save leads
                // Start to rebuild the folders from the cache.
                return false;
            }
        }

        [ContextMenu("Load VFS")]
        public void LoadVFS()
        {
            // The result is ignored; a failed load leaves the current data and logs only.
            TryLoadVFS();
        }

        public void LoadContents()
        {
            contentCacheLoader.LoadAllCache();
            InitializeVFS();
            // This is destructive for the layout: PopulateVFSFromCache clears all folders and
            // contents before regrouping.
            PopulateVFSFromCache();
            MarkDirty();
        }

        private void InitializeVFS()
        {
            // Lazy creation lets the public folder operations work even when no save file was
            // loaded.
            if (virtualFileSystem == null)
                virtualFileSystem = new VirtualFileSystemData();
        }

        /// <summary>
        /// VFSにコンテンツ・トップフォルダを投入する。
        /// グループ名でフォルダを自動生成（なければ新規作成）する。
        /// </summary>
        private void PopulateVFSFromCache()
        {
            // Both collections are cleared, so user-made folders, ordering and extra references
            // are lost; only the group-based layout survives.
            virtualFileSystem.contents.Clear();
            virtualFileSystem.folders.Clear();

            var allContents = new List<PolymorphicContentData>();
            allContents.AddRange(contentCacheLoader.TempContents);
            allContents.AddRange(contentCacheLoader.HapContents);
            allContents.AddRange(contentCacheLoader.VideoContents);
            allContents.AddRange(contentCacheLoader.VLCContents);
            allContents.AddRange(contentCacheLoader.ImageContents);
            allContents.AddRange(contentCacheLoader.ShaderContents);

            // グループ名 → フォルダの対応表
            var folderMap = new Dictionary<string, VirtualFolder>();

            foreach (var content in allContents)
            {
                if (string.IsNullOrEmpty(content.uniqueName))
                    content.uniqueName = Guid.NewGuid().ToString();

                // コンテンツ自体をプールに格納
                virtualFileSystem.contents[content.uniqueName] = content;

                // グループフォルダ
                string groupName = string.IsNullOrEmpty(content.groupName) ? UncategorizedFolderName : content.groupName;
                // folderMap uses the default case-sensitive comparer, so group names that differ
                // only in case get separate folders here, unlike in PlaceInGroupFolder.
                if (!folderMap.TryGetValue(groupName, out var folder))
                {
                    folder = new VirtualFolder { guid = Guid.NewGuid().ToString(), name = groupName };
                    virtualFileSystem.folders.Add(folder);
                    folderMap[groupName] = folder;
                }
                if (!folder.contentGuids.Contains(content.uniqueName))
                    folder.contentGuids.Add(content.uniqueName);
            }

            Debug.Log($"[VFS] Loaded: {virtualFileSystem.folders.Count} folders, {virtualFileSystem.contents.Count} contents");
        }

        // フォルダ操作

        public VirtualFolder CreateFolder(string name)
        {
            // Duplicate names are allowed; FindFolderByName later returns only the first match,
            // ignoring case.
            InitializeVFS();
            var folder = new VirtualFolder
            {
                guid = Guid.NewGuid().ToString(),
                name = name
            };
            virtualFileSystem.folders.Add(folder);
            MarkDirty();
            Debug.Log($"[VFS] Created folder: {name}");
            return folder;
        }

        /// <summary>
        /// フォルダを削除する。
        /// 他フォルダからも参照されていないコンテンツは、使用中（usedContentIds に含まれる）なら
        /// 「Uncategorized」へ退避し、未使用なら完全削除する。
        /// 戻り値は（完全削除数、退避数）。
        /// </summary>
        public (int removedCount, int keptCount) DeleteFolder(VirtualFolder folder, HashSet<string> usedContentIds)
        {
            // The folder is removed first so IsReferencedByAnyFolder only sees the other folders,
            // and so DeleteContent, which removes ids from every listed folder, does not change
            // the list being enumerated below.
            virtualFileSystem.folders.Remove(folder);
            int removed = 0;
            int keptInUse = 0;
            foreach (var guid in folder.contentGuids)
            {
                if (virtualFileSystem.contents.ContainsKey(guid) && !IsReferencedByAnyFolder(guid))
                {
                    // A null set means nothing counts as in use, so every content found only in
                    // this folder is deleted from disk and memory.
                    if (usedContentIds != null && usedContentIds.Contains(guid))
                    {
                        // If the deleted folder was itself Uncategorized, the lookup no longer
                        // finds it and a new Uncategorized folder is created.
                        PlaceInGroupFolder(guid, UncategorizedFolderName); // 使用中：実体を残し「未整理」へ
                        keptInUse++;
                    }
                    else
                    {
                        DeleteContent(guid); // どこからも参照されず使用もされていないもの、完全削除
                        removed++;
                    }
                }
            }
            MarkDirty();
            Debug.Log($"[VFS] Deleted folder: {folder.name} (library-deleted {removed}, moved {keptInUse} in-use to {UncategorizedFolderName})");
            return (removed, keptInUse);
        }

        /// <summary>指定フォルダにしか参照されていないコンテンツ数。確認ダイアログ用。</summary>
        public int CountExclusiveContents(VirtualFolder folder)
        {
            // Counts registered ids that no other folder references; this equals removed plus kept
            // of a later DeleteFolder call on the same folder, not only the deletions.
            int count = 0;
            foreach (var guid in folder.contentGuids)
            {
                if (!virtualFileSystem.contents.ContainsKey(guid)) continue;
                bool elsewhere = false;
                foreach (var f in virtualFileSystem.folders)
                {
                    if (f == folder) continue;
                    if (f.contentGuids.Contains(guid)) { elsewhere = true; break; }
                }
                if (!elsewhere) count++;
            }
            return count;
        }

        public void RenameFolder(VirtualFolder folder, string newName)
        {
            folder.name = newName;
            MarkDirty();
            Debug.Log($"[VFS] Renamed folder to: {newName}");
        }

        public void MoveFolder(int fromIndex, int toIndex)
        {
            var folders = virtualFileSystem.folders;
            // Out-of-range indexes are ignored silently rather than throwing.
            if (fromIndex < 0 || toIndex < 0 || fromIndex >= folders.Count || toIndex >= folders.Count)
                return;
            if (fromIndex == toIndex) return;

            var folder = folders[fromIndex];
            // toIndex applies to the list after removal: moving 0 to 2 in [A,B,C,D] gives [B,C,D]
            // and then [B,C,A,D].
            folders.RemoveAt(fromIndex);
            folders.Insert(toIndex, folder);
            MarkDirty();
            Debug.Log($"[VFS] Moved folder from {fromIndex} to {toIndex}");
        }

        // フォルダ内アイテムの表示順

        /// <summary>表示順モードを保存する。</summary>
        public void SetFolderSortMode(VirtualFolder folder, FolderSortMode mode)
        {
            // Setting the current mode again does nothing and schedules no save.
            if (folder == null || folder.sortMode == mode) return;
            folder.sortMode = mode;
            MarkDirty();
            Debug.Log($"[VFS] Folder '{folder.name}' sortMode = {mode}");
        }

        /// <summary>
        /// フォルダ内ドラッグ並べ替え。<paramref name="beforeGuid"/> の直前へ1件以上をまとめて移し、
        /// 変更があれば Dirty。掴んだもの以外は相対順のままにする。
        /// </summary>
        public void MoveContentsWithinFolder(VirtualFolder folder, List<string> draggedGuids, string beforeGuid)
        {
            if (folder == null || draggedGuids == null || draggedGuids.Count == 0) return;

            // フォルダに実在するものだけを動かす
            var moving = draggedGuids.Where(g => folder.contentGuids.Contains(g)).ToList();
            if (moving.Count == 0) return;
            var movingSet = new HashSet<string>(moving);
            // Null, or an anchor that is not found in the remaining list, both mean append at the
            // end.
            if (beforeGuid != null && movingSet.Contains(beforeGuid)) beforeGuid = null; // 掴んだもの自身が指定された場合は末尾へ

            var list = folder.contentGuids.Where(g => !movingSet.Contains(g)).ToList();
            int insertIndex = beforeGuid == null ? list.Count() : list.IndexOf(beforeGuid);
            if (insertIndex < 0) insertIndex = list.Count();
            list.InsertRange(insertIndex, moving);

            // Dropping an item where it already is leaves the same sequence, so no save is
            // scheduled.
            if (list.SequenceEqual(folder.contentGuids)) return; // 無変化
            folder.contentGuids = list;
            MarkDirty();
            Debug.Log($"[VFS] Reordered {moving.Count} item(s) within folder '{folder.name}'");
        }

        /// <summary>
        /// フォルダ配列を指定順で再作成する。<paramref name="orderedGuids"/> の項目を先頭に並べる
        /// （<c>contentGuids</c> に無い参照は捨て、重複も除く）。残りは現在の相対順のまま末尾に付ける。
        /// </summary>
        public void FreezeFolderContentOrder(VirtualFolder folder, List<string> orderedGuids)
        {
            if (folder == null || orderedGuids == null) return;
            // Example: contents [A,B,C] with orderedGuids [C,X,C,A] gives [C,A], since the unknown
            // X and the second C are skipped, then B appended: [C,A,B].
            var existing = new HashSet<string>(folder.contentGuids);
            var next = new List<string>(folder.contentGuids.Count);
            var seen = new HashSet<string>();
            foreach (var g in orderedGuids)
            {
                if (!existing.Contains(g) || !seen.Add(g)) continue;
                next.Add(g);
            }
            foreach (var g in folder.contentGuids)
            {
                // seen also removes duplicate ids that were already in the folder, keeping the
                // first.
                if (!seen.Add(g)) continue;
                next.Add(g);
            }
            folder.contentGuids = next;
            MarkDirty();
        }

        // アイテムの移動

        public void MoveContent(string contentGuid, VirtualFolder fromFolder, VirtualFolder toFolder)
        {
            // A null source makes this a plain add; if the source and target are the same folder,
            // the id is moved to the end.
            if (fromFolder != null)
                fromFolder.contentGuids.Remove(contentGuid);
            if (!toFolder.contentGuids.Contains(contentGuid))
                toFolder.contentGuids.Add(contentGuid);
            MarkDirty();
            Debug.Log($"[VFS] Moved content to {toFolder.name}");
        }

        // コンテンツ追加・更新・削除

        public void AddContentToFolder(PolymorphicContentData content, VirtualFolder folder)
        {
            if (string.IsNullOrEmpty(content.uniqueName))
                content.uniqueName = Guid.NewGuid().ToString();

            // An existing entry with the same uniqueName is replaced by the passed object.
            virtualFileSystem.contents[content.uniqueName] = content;

            if (!folder.contentGuids.Contains(content.uniqueName))
                folder.contentGuids.Add(content.uniqueName);

            MarkDirty();
            Debug.Log($"[VFS] Added content to folder {folder.name}");
        }

        /// <summary>
        /// 登録済みコンテンツの tags だけを、渡されたコンテンツの tags で置き換える。
        /// </summary>
        public void UpdateContentTags(PolymorphicContentData content)
        {
            if (content == null || string.IsNullOrEmpty(content.uniqueName)) return;

            if (virtualFileSystem.contents.TryGetValue(content.uniqueName, out var cached))
            {
                // A copy is stored so later edits to the caller's list do not change the stored
                // tags; a null list stays null.
                cached.tags = content.tags != null ? new System.Collections.Generic.List<string>(content.tags) : null;
                MarkDirty();
            }
        }

        /// <summary>
        /// 既存コンテンツへの参照を別フォルダに追加する。
        /// </summary>
        public bool AddContentReference(string contentGuid, VirtualFolder folder)
        {
            // Returns false for a null folder, an empty id, an unregistered id or an id already in
            // the folder, so true means a reference was actually added.
            if (folder == null || string.IsNullOrEmpty(contentGuid))
                return false;

            if (!virtualFileSystem.contents.ContainsKey(contentGuid))
                return false;

            if (folder.contentGuids.Contains(contentGuid))
                return false;

            folder.contentGuids.Add(contentGuid);
            MarkDirty();
            Debug.Log($"[VFS] Added content reference to folder {folder.name}");
            return true;
        }

        public void RemoveContentFromFolder(string contentGuid, VirtualFolder folder)
        {
            // Unlike RemoveContentReference this can leave a content in no folder; such items are
            // re-filed by group at the next reload or incremental merge.
            folder.contentGuids.Remove(contentGuid);
            MarkDirty();
            Debug.Log($"[VFS] Removed content from folder {folder.name}");
        }

        /// <summary>
        /// 指定フォルダからの参照を外す。どのフォルダからも参照されなくなったら
        /// 「未整理」へ退避して孤児を作らせない。
        /// </summary>
        public void RemoveContentReference(string contentGuid, VirtualFolder folder)
        {
            if (folder == null) return;
            folder.contentGuids.Remove(contentGuid);
            bool anyLeft = virtualFileSystem.folders.Any(f => f.contentGuids.Contains(contentGuid));
            if (!anyLeft && virtualFileSystem.contents.ContainsKey(contentGuid))
            {
                // If the reference was just removed from Uncategorized itself, the same folder is
                // found and the id is added back at its end.
                var uncat = FindFolderByName(UncategorizedFolderName) ?? CreateFolder(UncategorizedFolderName);
                if (!uncat.contentGuids.Contains(contentGuid))
                    uncat.contentGuids.Add(contentGuid);
                Debug.Log($"[VFS] Last reference removed; moved {contentGuid} to {UncategorizedFolderName}");
            }
            MarkDirty();
            Debug.Log($"[VFS] Removed content reference from folder {folder.name}");
        }

        public void DeleteContent(string contentGuid)
        {
            if (string.IsNullOrEmpty(contentGuid))
                return;

            // The entry is read before removal because its thumbnailPath is needed to find the
            // file; an unknown id still has its default cache and thumbnail file names tried.
            virtualFileSystem.contents.TryGetValue(contentGuid, out var content);
            DeleteContentCacheFiles(contentGuid, content);

            // メモリ台帳からも除去し、削除したコンテンツのデータが残らないようにする。
            if (contentDataStorage != null)
                contentDataStorage.RemoveByUniqueName(contentGuid);
            else
                Debug.LogWarning("[VFS] contentDataStorage 未配線のためメモリ台帳の除去をスキップしました（シーン配線が必要）");

            // Every folder is cleaned so no dangling ids remain before the entry itself is
            // dropped.
            foreach (var folder in virtualFileSystem.folders)
                folder.contentGuids.Remove(contentGuid);

            virtualFileSystem.contents.Remove(contentGuid);
            MarkDirty();
            Debug.Log($"[VFS] Deleted content {contentGuid}");
        }

        /// <summary>
        /// コンテンツのキャッシュJSONとサムネイルを削除する。
        /// </summary>
        private void DeleteContentCacheFiles(string contentGuid, PolymorphicContentData content)
        {
            string contentJsonPath = Path.Combine(ContentPathManager.contentCacheFolder, $"{contentGuid}.json");
            TryDeleteFile(contentJsonPath, "content cache");

            // Without a stored path, the thumbnail is assumed to be "<id>.jpg" in the thumbnail
            // folder.
            string thumbnailPath = content != null ? content.thumbnailPath : null;
            if (string.IsNullOrEmpty(thumbnailPath))
                thumbnailPath = $"{contentGuid}.jpg";

            string resolvedThumbnailPath = ResolveOwnedThumbnailPath(thumbnailPath);
            if (!string.IsNullOrEmpty(resolvedThumbnailPath))
                TryDeleteFile(resolvedThumbnailPath, "thumbnail cache");
        }

        // サムネイルフォルダ配下に解決されるパスだけを削除対象として返す。
        // 外部のファイルを誤って消さないため、フォルダ外へ出るパスは null を返す。
        private string ResolveOwnedThumbnailPath(string thumbnailPath)
        {
            if (string.IsNullOrEmpty(thumbnailPath))
                return null;

            // GetFullPath collapses ".." segments, so "../x.jpg" resolves to the parent of the
            // thumbnail folder and is rejected below; rooted paths are checked the same way.
            string thumbnailRoot = Path.GetFullPath(ContentPathManager.thumbnailFolder);
            string resolvedPath = Path.IsPathRooted(thumbnailPath)
                ? Path.GetFullPath(thumbnailPath)
                : Path.GetFullPath(Path.Combine(ContentPathManager.thumbnailFolder, thumbnailPath));

            if (!IsPathInsideDirectory(resolvedPath, thumbnailRoot))
                return null;

            return resolvedPath;
        }

        private bool IsPathInsideDirectory(string filePath, string directoryPath)
        {
            // The trailing separator keeps a sibling such as "thumbs2/a.jpg" from matching the
            // root "thumbs"; the comparison ignores case.
            string normalizedDirectory = directoryPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                       + Path.DirectorySeparatorChar;
            return filePath.StartsWith(normalizedDirectory, StringComparison.OrdinalIgnoreCase);
        }

        private void TryDeleteFile(string filePath, string label)
        {
            // Failures are logged and swallowed, so DeleteContent still removes the entry even
            // when a file cannot be deleted.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return;

            try { File.Delete(filePath); }
            catch (Exception ex) { Debug.LogWarning($"[VFS] Failed to delete {label}: {filePath}\n{ex.Message}"); }
        }

        // エディタ用ヘルパー

        public PolymorphicContentData GetContent(string guid)
            => virtualFileSystem.contents.TryGetValue(guid, out var content) ? content : null;

        /// <summary>
        /// Ids with no registered content are dropped, so the result can be shorter than
        /// contentGuids.
        /// </summary>
        public List<PolymorphicContentData> GetFolderContents(VirtualFolder folder)
            => folder.contentGuids
                .Select(guid => GetContent(guid))
                .Where(c => c != null)
                .ToList();

        public VirtualFolder FindFolderByName(string name)
            => virtualFileSystem.folders
                .FirstOrDefault(f => string.Equals(f.name, name, StringComparison.OrdinalIgnoreCase));

        // 自動保存

        private void MarkDirty()
        {
            // With auto save off, nothing is marked, so OnApplicationQuit will not save either.
            if (!enableAutoSave) return;
            isDirty = true;

            // メインスレッド（Unity API）以外からの呼び出しでは
            // コルーチンを起動しない。UnityException を避ける。
            // 保存は OnApplicationQuit とメインスレッドからの手動呼び出しで担保される。
            if (System.Threading.Thread.CurrentThread.ManagedThreadId != 1)
                return;

            // Stopping the previous coroutine turns repeated calls into a debounce: only the last
            // one's delay leads to a save.
            if (autoSaveCoroutine != null)
                StopCoroutine(autoSaveCoroutine);

            autoSaveCoroutine = StartCoroutine(AutoSaveCoroutine());
        }

        private IEnumerator AutoSaveCoroutine()
        {
            yield return new WaitForSeconds(autoSaveDelay);
            if (isDirty)
            {
                SaveVFS();
                // The flag is cleared only after SaveVFS returns; if it throws, isDirty stays set
                // and OnApplicationQuit tries again.
                isDirty = false;
            }
        }

        [ContextMenu("Save VFS")]
        public void SaveVFS()
        {
            // Can happen when a load deserialized to null and nothing called InitializeVFS
            // afterwards.
            if (virtualFileSystem == null)
            {
                Debug.LogWarning("[VFS] Nothing to save");
                return;
            }

            // シリアライズ前に OnBeforeSerialize でキャッシュを同期する
            virtualFileSystem.OnBeforeSerialize();

            // Pretty-printed output; the file at SaveFilePath is overwritten as a whole.
            var json = JsonUtility.ToJson(virtualFileSystem, true);
            File.WriteAllText(SaveFilePath, json);
            Debug.Log($"[VFS] Saved to: {SaveFilePath}");
        }

        private void OnApplicationQuit()
        {
            // Writes changes still waiting in the delay window or marked off the main thread.
            if (isDirty)
                SaveVFS();
        }

        // デバッグ用

        [ContextMenu("Print VFS State")]
        private void PrintVFSState()
        {
            if (virtualFileSystem == null) { Debug.Log("VFS is null"); return; }
            Debug.Log("=== VFS State ===");
            Debug.Log($"Contents: {virtualFileSystem.contents.Count}");
            Debug.Log($"Folders: {virtualFileSystem.folders.Count}");
            foreach (var folder in virtualFileSystem.folders)
                Debug.Log($"  ?? {folder.name} ({folder.contentGuids.Count} items)");
        }
    }
}
