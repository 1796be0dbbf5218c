using System;
using System.Collections.Generic;
using System.IO;
using SymeVex.Content;
using UnityEngine;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// The Apps tab's view of Synapse Apps: installed app folders under the
    /// configured Apps folder plus dev links (folder paths that live elsewhere
    /// on disk, such as a source checkout) with a live filesystem watcher that
    /// rescans the tab while it is open.
    ///
    /// All filesystem work is synchronous on the calling (main) thread.
    /// </summary>
    public sealed class AppLibrary : IDisposable
    {
        /// <summary>
        /// Absolute path of the dev-link store. Lives in the app's persistent
        /// data folder, never in the Apps folder: dev links are per-machine
        /// absolute paths and must not leak into user library exports.
        /// </summary>
        public static string DevLinksFilePath =>
            Path.Combine(Application.persistentDataPath, "SynapseApps", "dev-links.json");

        /// <summary>Configured Apps folder (ContentPathManager.appsFolder).</summary>
        public static string AppsFolder => ContentPathManager.appsFolder;

        /// <summary>
        /// Holds normalized paths (full, no trailing separator, forward slashes) and compares them
        /// case-insensitively, so "C:\Dev\App\" and "c:/dev/app" are one entry.
        /// </summary>
        private readonly HashSet<string> devLinkFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private FileSystemWatcher watcher;

        // FileSystemWatcher raises events on background threads; the flag is
        // consumed on the main thread by ConsumePendingRescan.
        private volatile bool rescanRequested;
        /// <summary>
        /// Makes Dispose idempotent; a second call returns without touching the already-released
        /// watcher.
        /// </summary>
        private bool disposed;

        /// <summary>True when the folder is a dev link (scanned as an
        /// additional project rather than an installed app).</summary>
        public bool IsDevLink(string folderPath)
        {
            // Normalizes before the lookup because the set only ever stores normalized forms.
            return !string.IsNullOrEmpty(folderPath) && devLinkFolders.Contains(NormalizePath(folderPath));
        }

        /// <summary>Loads dev links and starts watching the Apps folder.</summary>
        public void Initialize()
        {
            // Dev links load before watching starts; a missing Apps folder skips the watcher but
            // dev links still load.
            LoadDevLinks();
            StartWatching();
        }

        /// <summary>
        /// Enumerates installed app subfolders plus dev links, returning only
        /// folders whose manifest loads. Unreadable folders are skipped (with a
        /// warning) rather than failing the whole scan.
        /// </summary>
        public List<SynapseAppProject> ScanProjects()
        {
            // Keyed by normalized path so an installed folder and a dev link naming the same place
            // yield one project, with the installed copy kept.
            Dictionary<string, SynapseAppProject> byPath = new Dictionary<string, SynapseAppProject>(StringComparer.OrdinalIgnoreCase);

            foreach (string folder in EnumerateInstalledAppFolders())
            {
                TryLoadInto(byPath, folder);
            }

            foreach (string folder in devLinkFolders)
            {
                // Skips a dev link already loaded as an installed app, which can still happen when
                // a dev link was stored before the Apps folder setting changed.
                if (!byPath.ContainsKey(NormalizePath(folder)))
                {
                    TryLoadInto(byPath, folder);
                }
            }

            // Order follows dictionary enumeration, so callers should not rely on it.
            return new List<SynapseAppProject>(byPath.Values);
        }

        private static void TryLoadInto(Dictionary<string, SynapseAppProject> byPath, string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return;
            }
            // Gate on the manifest file directly, not the Load() exception type,
            // so a genuinely unreadable manifest is still visible as a warning.
            if (!File.Exists(Path.Combine(folder, "synapse-app.json")))
            {
                return;
            }
            try
            {
                SynapseAppProject project = SynapseAppProject.Load(folder);
                // A later load for the same normalized path overwrites the earlier entry.
                byPath[NormalizePath(folder)] = project;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[AppLibrary] Skipping app folder with an unreadable manifest '{folder}': {ex.Message}");
            }
        }

        /// <summary>
        /// Yields nothing rather than throwing when the folder is unset, missing or unreadable, so
        /// a scan still returns dev links.
        /// </summary>
        private static IEnumerable<string> EnumerateInstalledAppFolders()
        {
            string appsFolder = AppsFolder;
            if (string.IsNullOrEmpty(appsFolder) || !Directory.Exists(appsFolder))
            {
                yield break;
            }

            string[] subfolders;
            try
            {
                // Read eagerly inside the try because a yield return cannot sit inside a try block
                // with a catch clause.
                subfolders = Directory.GetDirectories(appsFolder);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[AppLibrary] Could not enumerate Apps folder '{appsFolder}': {ex.Message}");
                yield break;
            }

            foreach (string folder in subfolders)
            {
                yield return folder;
            }
        }

        /// <summary>
        /// Registers a folder as a dev link and persists the change. Dev links
        /// inside the Apps folder are rejected (returns false): such a folder is
        /// already enumerated as an installed app, and registering it would scan
        /// it twice. Returns false when the folder is already a dev link.
        /// </summary>
        public bool AddDevLink(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath))
            {
                return false;
            }
            string normalized = NormalizePath(folderPath);
            // Only rejects direct children of the Apps folder; deeper descendants and the Apps
            // folder itself are still accepted.
            if (IsInsideAppsFolder(normalized))
            {
                return false;
            }
            // A duplicate returns false without rewriting the store.
            if (!devLinkFolders.Add(normalized))
            {
                return false;
            }
            SaveDevLinks();
            return true;
        }

        /// <summary>Removes a dev link and persists the change. Returns false
        /// when the folder is not a dev link.</summary>
        public bool RemoveDevLink(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath))
            {
                return false;
            }
            if (!devLinkFolders.Remove(NormalizePath(folderPath)))
            {
                return false;
            }
            SaveDevLinks();
            return true;
        }

        private void LoadDevLinks()
        {
            // Clearing first makes a reload replace the set rather than merge with it; an
            // unreadable file leaves it empty.
            devLinkFolders.Clear();

            string path = DevLinksFilePath;
            if (!File.Exists(path))
            {
                return;
            }
            DevLinks links;
            try
            {
                links = JsonUtility.FromJson<DevLinks>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[AppLibrary] dev-links.json is unreadable and was ignored ('{path}'): {ex.Message}");
                return;
            }
            // JsonUtility may produce an object whose list is null for JSON that lacks the field.
            if (links?.folders == null)
            {
                return;
            }
            foreach (string folder in links.folders)
            {
                if (!string.IsNullOrEmpty(folder))
                {
                    // Paths are normalized on load too, so hand-edited entries with backslashes or
                    // trailing separators still match IsDevLink.
                    devLinkFolders.Add(NormalizePath(folder));
                }
            }
        }

        private void SaveDevLinks()
        {
            string path = DevLinksFilePath;
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                // The persistent data subfolder may not exist before the first dev link is saved.
                Directory.CreateDirectory(directory);
            }

            DevLinks links = new DevLinks { folders = new List<string>(devLinkFolders) };
            // Exceptions from the write are not caught and reach AddDevLink or RemoveDevLink
            // callers after the in-memory set has already changed.
            File.WriteAllText(path, JsonUtility.ToJson(links, true));
        }

        private void StartWatching()
        {
            string appsFolder = AppsFolder;
            if (string.IsNullOrEmpty(appsFolder) || !Directory.Exists(appsFolder))
            {
                return;
            }

            // Only top-level directory names are watched: app folders being added, removed or
            // renamed. Edits inside an app do not trigger a rescan.
            FileSystemWatcher newWatcher = new FileSystemWatcher(appsFolder)
            {
                NotifyFilter = NotifyFilters.DirectoryName,
                IncludeSubdirectories = false
            };
            newWatcher.Created += OnWatcherEvent;
            newWatcher.Deleted += OnWatcherEvent;
            newWatcher.Renamed += OnWatcherRenamed;
            newWatcher.Error += OnWatcherError;
            newWatcher.EnableRaisingEvents = true;
            watcher = newWatcher;
        }

        private void OnWatcherEvent(object sender, FileSystemEventArgs e)
        {
            rescanRequested = true;
        }

        private void OnWatcherRenamed(object sender, RenamedEventArgs e)
        {
            rescanRequested = true;
        }

        private void OnWatcherError(object sender, ErrorEventArgs e)
        {
            // A dropped buffer can silently miss folders: rescan to recover.
            rescanRequested = true;
        }

        /// <summary>True (and resets the flag) when the watcher saw changes
        /// since the last rescan. Call on the main thread.</summary>
        public bool ConsumePendingRescan()
        {
            // The check and the reset are not one atomic step, but an event setting the flag
            // between them only costs one extra rescan.
            if (!rescanRequested)
            {
                return false;
            }
            rescanRequested = false;
            return true;
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            if (watcher != null)
            {
                // Events are stopped before handlers are detached so no callback runs on a
                // half-disposed watcher.
                watcher.EnableRaisingEvents = false;
                watcher.Created -= OnWatcherEvent;
                watcher.Deleted -= OnWatcherEvent;
                watcher.Renamed -= OnWatcherRenamed;
                watcher.Error -= OnWatcherError;
                watcher.Dispose();
                watcher = null;
            }
        }

        private static bool IsInsideAppsFolder(string normalizedFolder)
        {
            string appsFolder = AppsFolder;
            if (string.IsNullOrEmpty(appsFolder) || string.IsNullOrEmpty(normalizedFolder))
            {
                return false;
            }
            string normalizedAppsFolder = NormalizePath(appsFolder);
            // Compares the parent folder, so "Apps/foo" counts as inside while "Apps/foo/bar" and
            // "Apps" itself do not.
            return string.Equals(
                NormalizePath(Path.GetDirectoryName(normalizedFolder) ?? string.Empty),
                normalizedAppsFolder,
                StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            string full;
            try
            {
                // GetFullPath throws on invalid characters; the raw path is then kept so a bad
                // entry is still matched and removable.
                full = Path.GetFullPath(path);
            }
            catch (Exception)
            {
                full = path;
            }
            // Example: "C:\Apps\Foo\" becomes "C:/Apps/Foo".
            return full.TrimEnd('\\', '/').Replace('\\', '/');
        }

        // JsonUtility cannot serialize a bare JSON array at the root, so the
        // store wraps the folder list in an object.
        [Serializable]
        private sealed class DevLinks
        {
            public List<string> folders = new List<string>();
        }
    }
}
