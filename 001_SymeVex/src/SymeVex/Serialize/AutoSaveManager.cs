/*
 * Writes an autosave of the project JSON from SaveProject on a timer, but only while the autosave
 * setting is on and after something has called Arm. Update adds unscaled frame time and, once the
 * clamped interval has passed, calls PerformAutosave. PerformAutosave writes through a temporary
 * file and then trims old autosaves to the clamped generation count. Armed is static, so every
 * instance shares it, and each Awake clears it.
 */
using UnityEngine;

namespace SymeVex.Serialize
{
    public class AutoSaveManager : MonoBehaviour
    {
        public const int MinIntervalSeconds = 30;
        public const int MaxIntervalSeconds = 3600;
        public const int MinGenerations = 1;
        public const int MaxGenerationsLimit = 50;

        [SerializeField] private SaveProject saveProject;

        private float timer;

        private static bool AutoSaveEnabled => SystemSettings.Values.autoSaveEnabled;
        /// <summary>
        /// Stored values outside 30–3600 are clamped; for example, a setting of 10 gives a
        /// 30-second interval.
        /// </summary>
        private static float IntervalSeconds => Mathf.Clamp(SystemSettings.Values.autoSaveIntervalSec, MinIntervalSeconds, MaxIntervalSeconds);
        private static int MaxGenerations => Mathf.Clamp(SystemSettings.Values.autoSaveMaxGenerations, MinGenerations, MaxGenerationsLimit);

        public static bool Armed { get; private set; }

        public static void Arm() => Armed = true;

        private void Awake()
        {
            Armed = false;
            if (saveProject == null) saveProject = FindObjectOfType<SaveProject>();
        }

        private void Update()
        {
            if (!AutoSaveEnabled) return;
            if (!Armed) return;
            if (saveProject == null) return;
            timer += Time.unscaledDeltaTime;
            // The timer is set back to zero rather than reduced, so any overshoot past the
            // interval is dropped.
            if (timer < IntervalSeconds) return;
            timer = 0f;
            PerformAutosave();
        }

        public void PerformAutosave()
        {
            if (saveProject == null) return;
            string json = saveProject.BuildProjectJson(true);
            string path = StartupConfig.NewAutosavePath(System.DateTime.Now);
            WriteAtomic(path, json);
            // Pruning runs after the write, so the file just saved counts toward MaxGenerations.
            StartupConfig.PruneAutosaves(MaxGenerations);
            Debug.Log("[AutoSave] saved to " + path);
        }

        private static void WriteAtomic(string path, string json)
        {
            string dir = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                System.IO.Directory.CreateDirectory(dir);
            // File.Move throws if path already exists, so each autosave path has to be new.
            string tmp = path + ".tmp";
            System.IO.File.WriteAllText(tmp, json);
            System.IO.File.Move(tmp, path);
        }
    }
}
