using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Cysharp.Threading.Tasks;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Keeps Custom Node instances (Groups bound to a .srnode definition) in step with their files.
    ///
    /// GUIDs: an instance's inner GUIDs are the definition's GUIDs XOR the instance Group's GUID, so
    /// the same mapping turns a definition into an instance (Remap) and an instance back into the
    /// definition (ToDefinitionJson), and re-following a changed file keeps the modules that did
    /// not change (their GUIDs match).
    ///
    /// Files: StartWatching watches the user folder; Tick (main thread, each frame) reloads changed
    /// definitions, rechecks every instance and follows the definitions that changed. Inside an
    /// instance that follows its definition the graph is read-only.
    /// </summary>
    public static class CustomNodeSync
    {
        public static event Action StateChanged;

        private static readonly HashSet<GroupModule> instances = new HashSet<GroupModule>();
        private static readonly HashSet<GroupModule> pendingFollow = new HashSet<GroupModule>();
        private static readonly HashSet<GroupModule> following = new HashSet<GroupModule>();
        private static readonly ConcurrentQueue<string> changedPaths = new ConcurrentQueue<string>();
        private static FileSystemWatcher watcher;

        // ── Instances ─────────────────────────────

        public static void Register(GroupModule group)
        {
            if (group != null) instances.Add(group);
        }

        public static void Unregister(GroupModule group)
        {
            instances.Remove(group);
            pendingFollow.Remove(group);
            NotifyStateChanged();
        }

        public static int CountInstances(string definitionId)
        {
            return Live().Count(g => g.IsCustomNode && g.DefinitionId == definitionId);
        }

        /// <summary>The nearest following Custom Node whose inner graph holds <paramref name="project"/>, or null.</summary>
        public static GroupModule FindCustomNodeOwner(NodeProject project)
        {
            for (var p = project; p != null; p = p.parentProject)
            {
                var owner = Live().FirstOrDefault(g => g.IsCustomNode && g.GetChildProject() == p);
                if (owner != null) return owner;
            }
            return null;
        }

        public static bool IsReadOnly(NodeProject project) => FindCustomNodeOwner(project) != null;

        public static void NotifyStateChanged() => StateChanged?.Invoke();

        /// <summary>Asks for the instance to be brought in line with its definition on the next Tick.</summary>
        public static void RequestFollow(GroupModule group)
        {
            if (group != null) pendingFollow.Add(group);
        }

        /// <summary>
        /// Checks every instance against its file: marks missing definitions, queues following
        /// instances for a follow, and marks groups taken out of a definition whose file changed since.
        /// </summary>
        public static void RecheckAll()
        {
            var stamps = new Dictionary<string, string>();
            foreach (var group in Live().ToList())
            {
                if (!group.HasDefinition) continue;
                var entry = CustomNodeLibrary.Find(group.DefinitionId);
                group.SetDefinitionMissing(entry == null);
                if (entry == null) continue;
                if (group.IsCustomNode)
                {
                    RequestFollow(group);
                    continue;
                }
                if (!stamps.TryGetValue(entry.id, out var stamp))
                {
                    stamp = CustomNodeLibrary.TryReadGraph(entry, out var text, out _) ? Stamp(text) : null;
                    stamps[entry.id] = stamp;
                }
                group.SetDefinitionNewer(stamp != null && !string.IsNullOrEmpty(group.DefinitionStamp) && stamp != group.DefinitionStamp);
            }
            NotifyStateChanged();
        }

        // ── Watching ──────────────────────────────

        public static void StartWatching()
        {
            StopWatching();
            var root = CustomNodeLibrary.UserFolder;
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                Debug.Log("[CustomNode] 監視するフォルダが無い: " + root);
                return;
            }
            watcher = new FileSystemWatcher(root) { IncludeSubdirectories = true };
            watcher.Changed += (_, e) => changedPaths.Enqueue(e.FullPath);
            watcher.Created += (_, e) => changedPaths.Enqueue(e.FullPath);
            watcher.Deleted += (_, e) => changedPaths.Enqueue(e.FullPath);
            watcher.Renamed += (_, e) => { changedPaths.Enqueue(e.OldFullPath); changedPaths.Enqueue(e.FullPath); };
            watcher.EnableRaisingEvents = true;
        }

        public static void StopWatching()
        {
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
                watcher = null;
            }
            while (changedPaths.TryDequeue(out _)) { }
        }

        /// <summary>Main-thread step: reloads changed files, then runs the queued follows.</summary>
        public static void Tick()
        {
            if (!changedPaths.IsEmpty)
            {
                var paths = new HashSet<string>();
                while (changedPaths.TryDequeue(out var path)) paths.Add(path);
                var removedIds = new List<string>();
                foreach (var path in paths) CustomNodeLibrary.Refresh(path, removedIds);
                CustomNodeLibrary.PruneMissing();
                RecheckAll();
            }

            if (pendingFollow.Count == 0) return;
            var queued = pendingFollow.ToList();
            pendingFollow.Clear();
            foreach (var group in queued)
            {
                if (group != null && !following.Contains(group)) FollowAsync(group).Forget();
            }
        }

        private static async UniTaskVoid FollowAsync(GroupModule group)
        {
            if (!group.IsCustomNode) return;
            var entry = CustomNodeLibrary.Find(group.DefinitionId);
            group.SetDefinitionMissing(entry == null);
            if (entry == null || !CustomNodeLibrary.TryReadGraph(entry, out var text, out var tree)) return;
            var stamp = Stamp(text);
            if (stamp == group.DefinitionStamp) return;

            var edgeManager = EdgeManager.instance;
            if (edgeManager == null) return;
            following.Add(group);
            // The follow replaces a graph, so it waits for undo and other group edits to finish.
            while ((GraphHistory.instance != null && GraphHistory.instance.IsBusy) || !GroupSelectionCommand.TryBeginExclusive())
                await UniTask.Yield();
            try
            {
                if (group == null) return;
                var instanceTree = Remap(tree, group.moduleData.guidStr);
                var child = group.GetChildProject();
                if (child != null)
                {
                    await ProjectReconciler.Apply(edgeManager, child, instanceTree, ProjectReconcileOptions.DefinitionFollow, group.GetCancellationTokenOnDestroy());
                    if (group == null) return;
                    group.SyncBoundaryPorts();
                }
                else
                {
                    await edgeManager.NodeProjectSerializer.RestoreGroupChild(group, edgeManager.FindOwningProject(group), instanceTree);
                    if (group == null) return;
                }
                group.MarkFollowed(stamp);
                Debug.Log("[CustomNode] 定義に追従した: " + group.DefinitionName);
            }
            finally
            {
                GroupSelectionCommand.EndExclusive();
                following.Remove(group);
            }
        }

        private static IEnumerable<GroupModule> Live()
        {
            // Destroyed groups compare equal to null (Unity) and are dropped here.
            instances.RemoveWhere(g => g == null);
            return instances;
        }

        // ── Stamps and GUIDs ──────────────────────

        /// <summary>Content stamp of a definition graph text (line endings ignored).</summary>
        public static string Stamp(string json)
        {
            var normalized = (json ?? "").Replace("\r\n", "\n").Trim();
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
                return BitConverter.ToString(hash, 0, 16).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>Maps every GUID of the tree (modules, edge ends, owning groups, nested levels) by <paramref name="salt"/>.</summary>
        public static Dictionary<string, string> BuildGuidMap(NodeProjectInformation tree, string salt)
        {
            var map = new Dictionary<string, string>();
            foreach (var guid in NodeProjectSerializer.CollectTreeGuids(tree))
                map[guid] = Mix(guid, salt);
            return map;
        }

        /// <summary>
        /// The salt that moves a copied instance's inner GUIDs from the source Group's space
        /// (<paramref name="originalGuid"/>) into the pasted Group's (<paramref name="newGuid"/>).
        /// </summary>
        public static string ToInstanceGuid(string originalGuid, string newGuid) => Mix(originalGuid, newGuid);

        /// <summary>Definition tree → the inner tree of the instance Group <paramref name="groupGuid"/>.</summary>
        public static NodeProjectInformation Remap(NodeProjectInformation tree, string groupGuid)
        {
            if (tree == null) return null;
            var json = JsonUtility.ToJson(tree);
            return JsonUtility.FromJson<NodeProjectInformation>(NodeProjectSerializer.ApplyGuidMap(json, BuildGuidMap(tree, groupGuid)));
        }

        /// <summary>Inner tree JSON of the instance Group <paramref name="groupGuid"/> → definition graph JSON.</summary>
        public static string ToDefinitionJson(string groupJson, string groupGuid)
        {
            if (string.IsNullOrEmpty(groupJson)) return groupJson;
            var tree = JsonUtility.FromJson<NodeProjectInformation>(groupJson);
            return NodeProjectSerializer.ApplyGuidMap(groupJson, BuildGuidMap(tree, groupGuid));
        }

        /// <summary>
        /// XOR of two GUIDs, written in "N" form; self-inverse, so Mix(Mix(a, s), s) == a. A value
        /// that is not a GUID gets a stable hashed GUID instead.
        /// </summary>
        private static string Mix(string guid, string salt)
        {
            if (Guid.TryParse(guid, out var a) && Guid.TryParse(salt, out var b))
            {
                var x = a.ToByteArray();
                var y = b.ToByteArray();
                for (int i = 0; i < x.Length; i++) x[i] ^= y[i];
                return new Guid(x).ToString("N");
            }
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(salt + ":" + guid))).ToString("N");
        }
    }
}
