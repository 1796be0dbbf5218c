using System;
using System.IO;
using UnityEngine;

namespace SymeVex.Serialize
{
    /// <summary>
    /// Start-up project settings and the crash-recovery breadcrumb.
    ///
    /// What is loaded at launch is chosen here (mode + the stored paths). A
    /// sentinel is set for the duration of a project load, so a hard kill in the
    /// middle of that load leaves it behind as evidence that a crash happened
    /// during the load.
    ///
    /// Plain static with PlayerPrefs. Autosave files go to
    /// <see cref="Application.persistentDataPath"/>, never beside the shipped
    /// data: a player build is read-only there on macOS and Linux.
    /// </summary>
    public static class StartupConfig
    {
        const string ModeKey = "Startup_Mode";
        const string PinnedPathKey = "Startup_PinnedPath";
        const string LastOpenedPathKey = "Startup_LastOpenedPath";
        const string LoadingSentinelKey = "Startup_LoadingSentinel";
        const string SessionActiveKey = "Startup_SessionActive";

        const string AutosaveFilePrefix = "autosave_";
        const string AutosaveFileExtension = ".synapse";
        public const int MaxAutosaveGenerations = 5;

        /// <summary>
        /// Which project is loaded when the app starts. Default is
        /// <see cref="StartupMode.AutosaveLatest"/>.
        /// </summary>
        public static StartupMode Mode
        {
            // A stored integer that matches no StartupMode value falls through to the default case
            // in ResolveStartupPath and resolves to an empty path.
            get => (StartupMode)PlayerPrefs.GetInt(ModeKey, (int)StartupMode.AutosaveLatest);
            set
            {
                PlayerPrefs.SetInt(ModeKey, (int)value);
                // Every setter saves immediately, so the value survives a crash before quit.
                PlayerPrefs.Save();
            }
        }

        /// <summary>Path of the project pinned as the default. Empty = none.</summary>
        public static string PinnedPath
        {
            get => PlayerPrefs.GetString(PinnedPathKey, "");
            set
            {
                // null is stored as empty so the getter always returns a non-null string.
                PlayerPrefs.SetString(PinnedPathKey, value ?? "");
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Path of the last project the user explicitly saved or opened. Empty
        /// before that has ever happened. This is what "LastOpened" resolves to.
        /// </summary>
        public static string LastOpenedPath
        {
            get => PlayerPrefs.GetString(LastOpenedPathKey, "");
            set
            {
                PlayerPrefs.SetString(LastOpenedPathKey, value ?? "");
                PlayerPrefs.Save();
            }
        }

        /// <summary>Directory holding the rotating autosave generations.</summary>
        public static string AutosaveDir =>
            Path.Combine(Application.persistentDataPath, "autosave");

        /// <summary>
        /// The file an autosave write should go to: a fresh, timestamped name, so
        /// writing one does not destroy the previous generation until retention
        /// decides it should go.
        /// </summary>
        public static string NewAutosavePath(DateTime now)
        {
            return Path.Combine(
                AutosaveDir,
                AutosaveFilePrefix + now.ToString("yyyyMMdd_HHmmss_fff") + AutosaveFileExtension
            );
        }

        /// <summary>
        /// All autosave generations, newest first. Ordered by file write time
        /// rather than by name, so this never depends on the timestamp format
        /// keeping any particular lexical order.
        /// </summary>
        public static string[] GetAutosavePathsNewestFirst()
        {
            if (!Directory.Exists(AutosaveDir))
                return Array.Empty<string>();

            // Only files matching autosave_*.synapse are seen, so other files in the folder are
            // ignored by listing and pruning.
            var paths = Directory.GetFiles(AutosaveDir, AutosaveFilePrefix + "*" + AutosaveFileExtension);
            // Sorting is descending: b is compared to a.
            Array.Sort(paths, (a, b) => File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a)));
            return paths;
        }

        /// <summary>The newest autosave generation, or empty if there is none.</summary>
        public static string LatestAutosavePath()
        {
            var paths = GetAutosavePathsNewestFirst();
            return paths.Length > 0 ? paths[0] : "";
        }

        /// <summary>
        /// Delete autosave generations beyond the newest <paramref name="keep"/>.
        /// Retention only ever looks at this directory, so a project file saved by
        /// hand anywhere on the disk is untouched.
        /// </summary>
        public static void PruneAutosaves(int keep)
        {
            var paths = GetAutosavePathsNewestFirst();
            // With keep 5 and 7 files, indexes 5 and 6, the two oldest, are deleted; keep 0
            // deletes every generation.
            for (int i = keep; i < paths.Length; i++)
            {
                File.Delete(paths[i]);
            }
        }

        /// <summary>
        /// The project to load for the current mode. May be an empty string,
        /// meaning there is nothing to load and the app should start empty.
        /// </summary>
        public static string ResolveStartupPath()
        {
            switch (Mode)
            {
                case StartupMode.LastOpened:
                    return LastOpenedPath;
                case StartupMode.SpecificFile:
                    return PinnedPath;
                case StartupMode.AutosaveLatest:
                    return LatestAutosavePath();
                default:
                    return "";
            }
        }

        /// <summary>
        /// Call immediately before a project load starts. If the app is killed
        /// before <see cref="EndLoadGuard"/>, the next start sees the sentinel and
        /// can tell the user that the crash happened during a load.
        /// </summary>
        public static void BeginLoadGuard(string path)
        {
            // Save is called immediately so the sentinel is on disk before any load work can
            // crash.
            PlayerPrefs.SetString(LoadingSentinelKey, path ?? "");
            PlayerPrefs.Save();
        }

        /// <summary>Call once a project load has finished without stalling.</summary>
        public static void EndLoadGuard()
        {
            // HasKey avoids a disk write when no sentinel is present.
            if (PlayerPrefs.HasKey(LoadingSentinelKey))
            {
                PlayerPrefs.DeleteKey(LoadingSentinelKey);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// <c>true</c> and the file being loaded when the previous run died during
        /// a load. Meaningful only while inspected at startup, before this run has
        /// had a chance to start its own load.
        /// </summary>
        public static bool TryGetCrashedPath(out string path)
        {
            if (PlayerPrefs.HasKey(LoadingSentinelKey))
            {
                // The path may be empty when the load began with a null path; presence of the key,
                // not its value, signals the crash.
                path = PlayerPrefs.GetString(LoadingSentinelKey, "");
                return true;
            }
            path = null;
            return false;
        }

        /// <summary>
        /// Marks the session as running. Together with <see cref="EndSession"/> on
        /// an orderly quit, a surviving flag at the next start means the previous
        /// run was killed, not closed.
        /// </summary>
        public static void BeginSession()
        {
            PlayerPrefs.SetInt(SessionActiveKey, 1);
            PlayerPrefs.Save();
        }

        public static void EndSession()
        {
            if (PlayerPrefs.HasKey(SessionActiveKey))
            {
                PlayerPrefs.DeleteKey(SessionActiveKey);
                PlayerPrefs.Save();
            }
        }

        public static bool WasSessionInterrupted()
        {
            // Absence of the key reads as 0, meaning not interrupted, which is the case on a first
            // ever run.
            return PlayerPrefs.GetInt(SessionActiveKey, 0) == 1;
        }
    }
}
