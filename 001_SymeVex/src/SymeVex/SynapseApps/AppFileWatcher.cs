using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// Polls a project folder for source-file changes and triggers hot reload of any running
    /// instance that opted in. It scans the folder on a fixed interval, and only fires
    /// <see cref="SynapseAppRuntime.ReloadInstanceAsync"/> once a change has been quiet for the
    /// debounce interval — so a burst of saves (an editor writing several files at once)
    /// produces one reload, not several.
    /// </summary>
    public sealed class AppFileWatcher
    {
        /// <summary>
        /// Every poll that finds a running instance walks the whole folder tree, so this interval
        /// bounds how often disk is read.
        /// </summary>
        private const float PollIntervalSeconds = 0.75f;

        // Settle on saves before reloading.
        private const int DebounceMs = 300;

        /// <summary>
        /// Extensions are compared case-insensitively, so ".JS" counts as well.
        /// </summary>
        private static readonly string[] WatchedExtensions = { ".html", ".js", ".css", ".json" };
        private static readonly string[] SkippedDirectoryNames = { "node_modules", ".git" };

        private readonly SynapseAppRuntime runtime;
        private readonly string rootFolder;
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Keys are full paths as returned by the directory walk; values are UTC write times.
        /// </summary>
        private readonly Dictionary<string, DateTime> lastWriteTimes = new Dictionary<string, DateTime>();

        private bool stopped;
        private bool pendingReload;
        private DateTime lastChangeUtc;
        private string lastChangedFileName;

        private AppFileWatcher(SynapseAppRuntime runtime, string rootFolder)
        {
            this.runtime = runtime;
            this.rootFolder = rootFolder;
        }

        /// <summary>
        /// Starts watching <paramref name="folderPath"/>'s source files. The baseline is the
        /// folder's current state, so the first poll only acts on changes made after attachment
        /// — it never fires a spurious reload merely because the watcher was just created.
        /// </summary>
        public static AppFileWatcher AttachForFolder(SynapseAppRuntime runtime, string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath))
                return null;

            var watcher = new AppFileWatcher(runtime, folderPath);
            watcher.SeedBaseline();
            // Forget runs the loop detached; it ends only when Stop cancels the token.
            watcher.PollLoopAsync(watcher.cts.Token).Forget();
            return watcher;
        }

        public void Stop()
        {
            if (stopped) return;
            stopped = true;
            cts.Cancel();
            // Disposing right after Cancel means Stop must be the last use of the token; the
            // stopped flag makes a second Stop harmless.
            cts.Dispose();
        }

        private void SeedBaseline()
        {
            foreach (var (path, lastWrite) in EnumerateWatchedFiles())
                lastWriteTimes[path] = lastWrite;
        }

        private async UniTaskVoid PollLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                bool cancelled = await UniTask.Delay(TimeSpan.FromSeconds(PollIntervalSeconds), ignoreTimeScale: true, cancellationToken: token)
                    .SuppressCancellationThrow();
                // Also checked after the delay so a Stop racing the timer ends the loop without
                // one more scan.
                if (cancelled || token.IsCancellationRequested)
                    return;

                // Only scan when at least one instance is actually running — a watcher
                // attached to a folder with no running instance has nothing to reload.
                var instances = runtime.InstancesForFolder(rootFolder);
                bool anyRunning = false;
                foreach (var inst in instances)
                {
                    var s = inst.State.Value;
                    if (s == SynapseAppState.Running || s == SynapseAppState.Reloading)
                    {
                        anyRunning = true;
                        break;
                    }
                }
                if (!anyRunning)
                    continue;

                ScanForChanges();

                // With a 0.75 s poll and 300 ms debounce, a change seen in one poll usually
                // reloads on the next, about 0.75 to 1.5 s after the save.
                if (pendingReload && (DateTime.UtcNow - lastChangeUtc).TotalMilliseconds >= DebounceMs)
                {
                    pendingReload = false;
                    // Only the last changed file name is reported, even when a burst touched
                    // several files.
                    var changedFile = lastChangedFileName;
                    // Not awaited, so polling continues during a reload and a new change can start
                    // another reload while one is still running.
                    TriggerReloadAsync(changedFile).Forget();
                }
            }
        }

        private async UniTaskVoid TriggerReloadAsync(string changedFile)
        {
            var instances = runtime.InstancesForFolder(rootFolder);
            foreach (var inst in instances)
            {
                // Only reload instances that are running and opted in to hot reload.
                var state = inst.State.Value;
                if (state != SynapseAppState.Running && state != SynapseAppState.Reloading)
                    continue;
                if (!inst.HotReloadEnabled)
                    continue;

                inst.Log("log", "hot reload: " + changedFile + " changed");
                try
                {
                    // Instances reload one after another; one failure is logged and the rest still
                    // reload.
                    await runtime.ReloadInstanceAsync(inst.InstanceId);
                }
                catch (Exception error)
                {
                    Debug.LogWarning("[AppFileWatcher] Hot reload for '" + inst.InstanceId + "' failed: " + error.Message);
                }
            }
        }

        /// <summary>Detects new and changed watched files; deleted files are tracked too.</summary>
        private void ScanForChanges()
        {
            var currentFiles = new HashSet<string>();

            foreach (var (path, lastWrite) in EnumerateWatchedFiles())
            {
                currentFiles.Add(path);
                // Any difference in write time counts, including a time moving backwards when a
                // file is restored.
                if (!lastWriteTimes.TryGetValue(path, out DateTime previous) || previous != lastWrite)
                {
                    lastWriteTimes[path] = lastWrite;
                    MarkChanged(path);
                }
            }

            // Files that disappeared are removed from the baseline and count as a change too.
            if (currentFiles.Count < lastWriteTimes.Count)
            {
                var deleted = new List<string>();
                foreach (var trackedPath in lastWriteTimes.Keys)
                {
                    if (!currentFiles.Contains(trackedPath))
                        deleted.Add(trackedPath);
                }
                foreach (var path in deleted)
                {
                    lastWriteTimes.Remove(path);
                    MarkChanged(path);
                }
            }
        }

        private void MarkChanged(string path)
        {
            pendingReload = true;
            lastChangeUtc = DateTime.UtcNow;
            lastChangedFileName = Path.GetFileName(path);
        }

        private IEnumerable<(string path, DateTime lastWrite)> EnumerateWatchedFiles()
        {
            if (!Directory.Exists(rootFolder))
                yield break;

            foreach (var file in EnumerateFilesRecursive(rootFolder))
            {
                string ext = Path.GetExtension(file);
                bool watched = false;
                foreach (var e in WatchedExtensions)
                {
                    if (string.Equals(ext, e, StringComparison.OrdinalIgnoreCase))
                    {
                        watched = true;
                        break;
                    }
                }
                if (!watched)
                    continue;

                DateTime lastWrite;
                try
                {
                    lastWrite = File.GetLastWriteTimeUtc(file);
                }
                catch (IOException)
                {
                    // Only IOException is skipped; other errors, such as access denied, end the
                    // enumeration and surface from the poll loop.
                    continue; // file vanished between enumeration and stat — next poll handles it
                }
                yield return (file, lastWrite);
            }
        }

        /// <summary>
        /// Recursive file enumeration that skips the conventionally-generated/irrelevant
        /// directories (<c>node_modules</c>, <c>.git</c>) — an app project's source lives
        /// outside them, and walking a large <c>node_modules</c> tree every poll interval would
        /// be wasted work.
        /// </summary>
        private static IEnumerable<string> EnumerateFilesRecursive(string folder)
        {
            string[] files;
            try
            {
                files = Directory.GetFiles(folder);
            }
            catch (UnauthorizedAccessException)
            {
                yield break;
            }
            catch (IOException)
            {
                // An unreadable folder just contributes no files rather than stopping the scan of
                // its siblings.
                yield break;
            }
            foreach (var f in files)
                yield return f;

            string[] subdirs;
            try
            {
                subdirs = Directory.GetDirectories(folder);
            }
            catch (UnauthorizedAccessException)
            {
                yield break;
            }
            catch (IOException)
            {
                yield break;
            }

            foreach (var sub in subdirs)
            {
                string name = Path.GetFileName(sub);
                bool skip = false;
                foreach (var s in SkippedDirectoryNames)
                {
                    if (string.Equals(name, s, StringComparison.OrdinalIgnoreCase))
                    {
                        skip = true;
                        break;
                    }
                }
                if (skip)
                    continue;

                foreach (var nested in EnumerateFilesRecursive(sub))
                    yield return nested;
            }
        }
    }
}
