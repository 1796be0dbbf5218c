using System.Collections.Generic;
using System.IO;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    // Folder-scanning ShaderFx node loader. A bundle is a directory holding a binding.json; every bundle
    // found is registered as a "Custom FX" node.
    // binding.json.name is the author-supplied node display name, NOT the directory name.
    public sealed class ShaderNodeLibrary : System.IDisposable
    {
        // Runtime node-id scheme: "shaderfx.<relative-path>" where relative-path is the path from the
        // scan root to the bundle dir, using '/' separators.
        public const string NodeIdPrefix = "shaderfx.";

        // Ids and bundle directories this instance has registered.
        private readonly HashSet<string> registeredIds = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> registeredBundleDirs = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private readonly object registeredDirsLock = new object();

        // A single save can raise several change events: a bundle is reported for reload only once it
        // has been quiet for ReloadDebounceSeconds.
        private const double ReloadDebounceSeconds = 0.4;
        private readonly Dictionary<string, System.DateTime> pendingReloads = new Dictionary<string, System.DateTime>(System.StringComparer.OrdinalIgnoreCase);
        private readonly object pendingReloadsLock = new object();
        private volatile bool hasPendingReloads;

        public static string ShaderNodesFolder { get { return SymeVex.Content.ContentPathManager.shaderNodesFolder; } }

        private System.IO.FileSystemWatcher watcher;
        private volatile bool rescanRequested;
        private bool disposed;

        // Hidden dot-folder under a *.srfx scan root where each archive is unpacked on demand. ScanRoot
        // walks this subtree like any other, so extracted bundles register exactly like loose ones.
        private const string UnpackedCacheName = ".unpacked";

        // Per-extracted-bundle stamp recording the source .srfx's last-write time, so a re-export re-unpacks.
        private const string SrfxStampFile = ".srfxsrc";

        /// <summary>
        /// Scans every bundle root, registers each bundle found, then starts watching the ShaderNodes
        /// folder for changes.
        /// </summary>
        public void Initialize()
        {
            Rescan();
            StartWatching();
        }

        /// <summary>Resolves a ShaderFX node id to its on-disk bundle directory. False if unknown.</summary>
        public static bool TryGetBundleDirectory(string bundleId, out string directory)
        {
            directory = null;
            if (string.IsNullOrEmpty(bundleId)) return false;
            NodeInfo info = NodeLibrary.GetNodeInfoByID(NodeIdPrefix + bundleId);
            if (info == null || string.IsNullOrEmpty(info.ShaderFxBundleDirectory)) return false;
            directory = info.ShaderFxBundleDirectory;
            return true;
        }

        /// <summary>
        /// Reverse lookup: bundle directory -> bundle id. Iterates the registered ShaderFX NodeInfos for
        /// one whose ShaderFxBundleDirectory matches (normalized, case-insensitive). Returns null if no match.
        /// </summary>
        public static string FindBundleId(string bundleDirectory)
        {
            if (string.IsNullOrEmpty(bundleDirectory)) return null;
            foreach (KeyValuePair<string, List<NodeInfo>> cat in NodeLibrary.Categories)
            {
                foreach (NodeInfo info in cat.Value)
                {
                    if (string.IsNullOrEmpty(info.ShaderFxBundleDirectory) || string.IsNullOrEmpty(info.ID)) continue;
                    if (!info.ID.StartsWith(NodeIdPrefix, System.StringComparison.Ordinal)) continue;
                    if (SameDirectory(info.ShaderFxBundleDirectory, bundleDirectory))
                        return info.ID.Substring(NodeIdPrefix.Length);
                }
            }
            return null;
        }

        /// <summary>Normalized, trailing-separator-insensitive directory comparison (ordinal-ignore-case).</summary>
        public static bool SameDirectory(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            return string.Equals(Path.GetFullPath(a).TrimEnd('/', '\\'), Path.GetFullPath(b).TrimEnd('/', '\\'), System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Scans the ShaderNodes folder, then each package's CustomFx folder, registering every bundle
        /// not registered yet. `.srfx` archives in each root are first unpacked into a hidden `.unpacked`
        /// cache (see <see cref="SyncBundleCache"/>), which is then walked recursively.
        /// </summary>
        public void Rescan()
        {
            ScanRoot(ShaderNodesFolder, string.Empty);
            foreach (var package in SymeVex.Content.SynapsePackageLibrary.Packages)
                ScanRoot(package.DirectoryOf("CustomFx"), package.Reference(string.Empty));
        }

        private void ScanRoot(string root, string idPrefix)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return;
            string unpackedRoot = Path.Combine(root, UnpackedCacheName);
            SyncBundleCache(root, unpackedRoot);
            // Unpacked archives first, then loose bundles outside the cache; the first registration of an
            // id wins.
            foreach (string dir in FindBundleDirs(unpackedRoot)) TryRegister(dir, idPrefix + RelId(unpackedRoot, dir));
            foreach (string dir in FindBundleDirs(root))
                if (!IsUnder(dir, unpackedRoot)) TryRegister(dir, idPrefix + RelId(root, dir));
        }

        // Every directory under scanRoot (recursively) holding a "binding.json" — this library's bundle
        // discriminator. Enumerate defensively (a bad subtree must not sink the whole scan).
        private static IEnumerable<string> FindBundleDirs(string scanRoot)
        {
            // No root => nothing to scan.
            if (!Directory.Exists(scanRoot)) return System.Array.Empty<string>();
            try
            {
                string[] anchors = Directory.GetFiles(scanRoot, "binding.json", SearchOption.AllDirectories);
                var dirs = new List<string>(anchors.Length);
                foreach (string a in anchors) dirs.Add(Path.GetDirectoryName(a));
                return dirs;
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogWarning("[ShaderNodeLibrary] Could not enumerate bundles under '" + scanRoot + "': " + ex.Message);
                return System.Array.Empty<string>();
            }
        }

        // Native-separator path of dir relative to baseRoot, normalized to '/'.
        private static string RelId(string baseRoot, string dir)
        {
            return RelativeNative(baseRoot, dir).Replace('\\', '/');
        }

        private static string RelativeNative(string baseRoot, string full)
        {
            string baseFull = Path.GetFullPath(baseRoot).TrimEnd('/', '\\');
            string p = Path.GetFullPath(full).TrimEnd('/', '\\');
            if (p.Length > baseFull.Length && p.StartsWith(baseFull, System.StringComparison.OrdinalIgnoreCase))
                return p.Substring(baseFull.Length).TrimStart('/', '\\');
            return Path.GetFileName(p);
        }

        private static bool IsUnder(string path, string ancestor)
        {
            string a = Path.GetFullPath(ancestor).TrimEnd('/', '\\');
            string p = Path.GetFullPath(path).TrimEnd('/', '\\');
            return p.Equals(a, System.StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(a + Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(a + Path.AltDirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase);
        }

        // Reconcile the hidden unpack cache with the .srfx archives under root. Each archive maps to
        // <cacheRoot>/<archive path minus .srfx>, re-extracted only when the archive's write time has
        // changed since the extraction stamp. Cache entries without a live archive are swept. Extraction
        // is per-archive fault-isolated like bundle registration.
        private static void SyncBundleCache(string root, string cacheRoot)
        {
            string[] archives;
            try { archives = Directory.GetFiles(root, "*.srfx", SearchOption.AllDirectories); }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogWarning("[ShaderNodeLibrary] Could not enumerate .srfx bundles in '" + root + "': " + ex.Message);
                return;
            }

            // Normalized extraction dirs of every live archive; ReapStaleCache keeps exactly these.
            var liveTargets = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            foreach (string srfx in archives)
            {
                // Never unpack archives that sit inside the cache itself.
                if (IsUnder(srfx, cacheRoot)) continue;

                // Mapping is "just drop the .srfx": data/Opensourceshader.srfx <-> data/Opensourceshader/.
                string rel = RelativeNative(root, srfx);
                // RelativeNative returns a path ending in ".srfx" here because GetFiles matched
                // that pattern, so trimming five characters is safe. For example "data/Fx.srfx"
                // becomes "data/Fx", extracted to "<cacheRoot>/data/Fx".
                rel = rel.Substring(0, rel.Length - ".srfx".Length);
                string target = Path.Combine(cacheRoot, rel);
                // Record the expected extraction dir (normalized like ReapStaleCache's discovered form)
                // even when this archive's cache is already fresh and we `continue` below.
                liveTargets.Add(Path.GetFullPath(target).TrimEnd('/', '\\'));

                // The stamp is the write time in UTC ticks as a decimal string. Any change to the
                // archive's write time, forward or back, makes it differ from the stored text and
                // forces a re-extract.
                string stamp = File.GetLastWriteTimeUtc(srfx).Ticks.ToString();
                try
                {
                    // A directory that exists but has no stamp (an interrupted extraction) reads
                    // as null. It never equals a tick string, so it is rebuilt.
                    if (Directory.Exists(target) && ReadStamp(target) == stamp) continue; // cache is fresh

                    // Stale or missing: delete and extract afresh; the stamp is written last.
                    if (Directory.Exists(target)) Directory.Delete(target, true);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    SymeVex.Content.SrfxArchive.ExtractToDirectory(srfx, target);
                    // The stamp is written only after extraction succeeds. If extraction throws,
                    // the stamp is never written and the next sync treats the directory as stale.
                    File.WriteAllText(Path.Combine(target, SrfxStampFile), stamp);
                }
                catch (System.Exception ex)
                {
                    // Leave no half-extracted dir behind.
                    try { if (Directory.Exists(target)) Directory.Delete(target, true); }
                    catch { /* best-effort - a later Rescan's sync pass re-reconciles */ }
                    UnityEngine.Debug.LogWarning("[ShaderNodeLibrary] Could not unpack '" + srfx + "': " + ex.Message);
                }
            }

            // Sweep extracted bundles whose source archive is gone.
            ReapStaleCache(cacheRoot, liveTargets);
        }

        // Deletes every stamped extraction dir that is not in liveTargets, then prunes empty folders.
        private static void ReapStaleCache(string cacheRoot, HashSet<string> liveTargets)
        {
            if (!Directory.Exists(cacheRoot)) return;
            string[] stamped;
            try { stamped = Directory.GetFiles(cacheRoot, SrfxStampFile, SearchOption.AllDirectories); }
            catch (System.Exception ex)
            {
                // Aborting here is the safe side — deleting unknown subtrees is not.
                UnityEngine.Debug.LogWarning("[ShaderNodeLibrary] Could not enumerate unpack cache '" + cacheRoot + "': " + ex.Message);
                return;
            }
            foreach (string markerPath in stamped)
            {
                string extractDir = Path.GetDirectoryName(markerPath);
                if (extractDir == null) continue;
                // The key is normalized the same way as liveTargets, full path with no trailing
                // separator, so a live archive's directory is never reaped because of a formatting
                // difference.
                if (liveTargets.Contains(Path.GetFullPath(extractDir).TrimEnd('/', '\\'))) continue;
                try { Directory.Delete(extractDir, true); }
                catch (System.Exception ex)
                {
                    UnityEngine.Debug.LogWarning("[ShaderNodeLibrary] Could not reap stale bundle cache '" + extractDir + "': " + ex.Message);
                }
            }
            // PruneEmptyDirs deletes only empty subfolders and never cacheRoot itself.
            PruneEmptyDirs(cacheRoot); // the package labels + archive path segments above each bundle
        }

        private static void PruneEmptyDirs(string dir)
        {
            try
            {
                foreach (string sub in Directory.GetDirectories(dir))
                {
                    PruneEmptyDirs(sub);
                    // Children are pruned before the emptiness check, so a chain of folders that
                    // are empty only because they hold empty folders is removed in one pass.
                    if (Directory.GetFileSystemEntries(sub).Length == 0) Directory.Delete(sub, false);
                }
            }
            catch { /* best-effort */ }
        }

        private static string ReadStamp(string bundleDir)
        {
            try
            {
                string p = Path.Combine(bundleDir, SrfxStampFile);
                return File.Exists(p) ? File.ReadAllText(p) : null;
            }
            catch { return null; }
        }

        private void TryRegister(string bundleDirectory, string idPath)
        {
            GaltaLia.FxEffect.BindingJson manifest;
            string anchor = Path.Combine(bundleDirectory, "binding.json");
            if (!File.Exists(anchor)) return; // discriminator: not a bundle (resources-only folder)
            string folderName = Path.GetFileName(bundleDirectory.TrimEnd('/', '\\'));

            string id = NodeIdPrefix + idPath;
            // Build is only called after manifest has been assigned below. Any path that leaves
            // manifest unset has already returned.
            NodeInfo Build(string label) => new NodeInfo(label, typeof(ShaderFxModule),
                "ShaderFx bundle (Preview): " + idPath, 0, id) { ShaderFxBundleDirectory = bundleDirectory, DynamicPortWrapperTypes = SymeVex.ModularSystemV2.ShaderFxModule.PortWrapperTypesForBinding(manifest) };

            // The first registration of an id wins.
            if (registeredIds.Contains(id) || NodeLibrary.GetNodeInfoByID(id) != null) return;

            // Minimal header read: the manifest name drives the node's display label and port wrappers.
            try { manifest = UnityEngine.JsonUtility.FromJson<GaltaLia.FxEffect.BindingJson>(File.ReadAllText(anchor)); }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogWarning("[ShaderNodeLibrary] Skipping bundle with an unreadable binding.json '" + bundleDirectory + "': " + ex.Message);
                return; // garbage binding.json => not registered this scan
            }
            string displayName = !string.IsNullOrEmpty(manifest?.name) ? manifest.name : folderName;
            // lastSlash > 0 means a nested bundle. For "pkg/fx/Glow" the location is "pkg/fx". A
            // top-level bundle falls back to its own folder name.
            int lastSlash = idPath.LastIndexOf('/');
            string location = lastSlash > 0 ? idPath.Substring(0, lastSlash) : folderName;

            // Only registered directories feed the watcher's reload lookup. A bundle whose
            // binding.json failed to parse never triggers reload events.
            lock (registeredDirsLock) { registeredBundleDirs.Add(Path.GetFullPath(bundleDirectory).TrimEnd('/', '\\')); }
            var candidates = new List<string> { displayName };
            // The suffixed candidate is skipped when it would read "Name (Name)".
            if (!string.Equals(location, displayName, System.StringComparison.OrdinalIgnoreCase))
                candidates.Add(displayName + " (" + location + ")");

            // Disambiguate with the relative path when two bundles share a name (e.g. a loose folder and an
            // unpacked archive): a " (path)" suffix, falling back to "(n)" if that collides.
            foreach (string candidate in candidates)
            {
                // RegisterPluginNode returning false is taken as a label collision, so the next
                // candidate is tried.
                if (NodeLibrary.RegisterPluginNode("Custom FX", Build(candidate)))
                {
                    registeredIds.Add(id);
                    return;
                }
            }
            // Numbering builds on the last candidate tried, e.g. "Glow (pkg/fx) (2)". At most 99
            // numbered labels are attempted before giving up.
            string baseName = candidates[candidates.Count - 1];
            for (int n = 2; n <= 100; n++)
            {
                if (NodeLibrary.RegisterPluginNode("Custom FX", Build(string.Format("{0} ({1})", baseName, n))))
                {
                    registeredIds.Add(id);
                    return;
                }
            }
            UnityEngine.Debug.LogWarning("[ShaderNodeLibrary] Could not register bundle '" + idPath + "': display name '" + displayName + "' collides and disambiguation was exhausted.");
        }

        private void StartWatching()
        {
            string folder = ShaderNodesFolder;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
            // Only the ShaderNodes folder is watched. Package CustomFx roots are picked up only by
            // an explicit Rescan.
            watcher = new FileSystemWatcher(folder)
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName,
                IncludeSubdirectories = true,
            };
            watcher.Created += OnWatcherEvent;
            watcher.Changed += OnWatcherEvent;
            watcher.Deleted += OnWatcherEvent;
            watcher.Renamed += OnWatcherRenamed;
            watcher.Error += OnWatcherError;
            watcher.EnableRaisingEvents = true;
        }

        // FileSystemWatcher events fire on the .NET threadpool, not Unity's main thread, so this only
        // sets plain fields with no Unity API calls.
        private void OnWatcherEvent(object sender, FileSystemEventArgs e)
        {
            rescanRequested = true;
            StampReload(e.FullPath);
        }

        private void OnWatcherRenamed(object sender, RenamedEventArgs e)
        {
            rescanRequested = true;
            // Only the new path is resolved. A rename that moves a file out of a bundle stamps
            // nothing for the old location, but it still requests a rescan.
            StampReload(e.FullPath); // new path
        }

        private void OnWatcherError(object sender, ErrorEventArgs e)
        {
            // Buffer overflow or similar: reload state may be incomplete, so escalate to a full rescan.
            rescanRequested = true;
        }

        private void StampReload(string fullPath)
        {
            string bundleRoot = ResolveBundleRoot(fullPath);
            if (bundleRoot == null) return;

            // Every event stamps its own arrival time, so a later event restarts the bundle's quiet window.
            lock (pendingReloadsLock)
            {
                pendingReloads[bundleRoot] = System.DateTime.UtcNow;
                hasPendingReloads = true;
            }
        }

        // Walk fullPath up to (but not including) the watched ShaderNodes root, returning the first
        // ancestor that is a registered bundle directory. Returns null for any path outside the root or
        // with no registered bundle ancestor.
        private string ResolveBundleRoot(string fullPath)
        {
            string folder = ShaderNodesFolder;
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(fullPath)) return null;

            string rootFull = Path.GetFullPath(folder).TrimEnd('/', '\\');
            string path = Path.GetFullPath(fullPath).TrimEnd('/', '\\');
            if (!IsUnder(path, rootFull)) return null;

            // The loop stops at the watched root, so the root itself is never reported as a bundle
            // even if it is registered.
            while (!string.IsNullOrEmpty(path) && !path.Equals(rootFull, System.StringComparison.OrdinalIgnoreCase))
            {
                lock (registeredDirsLock)
                {
                    if (registeredBundleDirs.Contains(path)) return path;
                }
                // When the path runs out of ancestors, GetDirectoryName returns null and the loop
                // ends.
                path = Path.GetDirectoryName(path)?.TrimEnd('/', '\\');
            }
            return null;
        }

        public bool ConsumePendingRescan()
        {
            // Reading and then clearing the flag is not atomic. An event landing between the two
            // lines is absorbed into this consume rather than lost, because a rescan is still
            // returned.
            if (!rescanRequested) return false;
            rescanRequested = false;
            return true;
        }

        // Returns null when nothing is queued. Otherwise returns the bundle directories whose events have
        // been quiet for at least ReloadDebounceSeconds, removing them from the pending set; entries still
        // inside the window stay queued for a later call.
        //
        // The ready list is collected before removing, so the dictionary is never modified while
        // enumerating.
        public List<string> ConsumePendingReloads()
        {
            // This is a fast path without the lock. The volatile flag may be briefly stale, but a
            // pending entry is only delayed to a later call, never dropped.
            if (!hasPendingReloads) return null;

            List<string> ready = null;
            System.DateTime now = System.DateTime.UtcNow;
            lock (pendingReloadsLock)
            {
                if (pendingReloads.Count == 0)
                {
                    hasPendingReloads = false;
                    return null;
                }

                foreach (var kvp in pendingReloads)
                {
                    // With a 0.4 s window, an entry stamped at t=1.0 becomes ready on the first
                    // call at or after t=1.4. Another event at t=1.3 pushes that to t=1.7.
                    if ((now - kvp.Value).TotalSeconds >= ReloadDebounceSeconds)
                        (ready ?? (ready = new List<string>())).Add(kvp.Key);
                }
                if (ready != null)
                {
                    foreach (string ripe in ready) pendingReloads.Remove(ripe);
                }
                if (pendingReloads.Count == 0) hasPendingReloads = false;
            }
            return ready;
        }

        public void Dispose()
        {
            // A second Dispose call does nothing. Without this guard the unsubscribe and dispose
            // steps would run on a null watcher.
            if (disposed) return;
            disposed = true;
            if (watcher != null)
            {
                // Raising is disabled before unsubscribing, so that threadpool callbacks stop
                // arriving while the watcher is torn down.
                watcher.EnableRaisingEvents = false;
                watcher.Created -= OnWatcherEvent;
                watcher.Changed -= OnWatcherEvent;
                watcher.Renamed -= OnWatcherRenamed;
                watcher.Error -= OnWatcherError;
                watcher.Dispose();
                watcher = null;
            }
        }
    }
}
