/*
 * Loads MIDI LED presets from JSON files in a MidiPresets folder under the streaming assets path
 * into a static dictionary, and serves lookups from it. GetPreset and GetPresetNames trigger the
 * load on first use. ReloadPresets clears the loaded flag to force a fresh scan of the folder.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SymeVex
{
    /// <summary>
    /// Manages MIDI LED color presets loaded from JSON files
    /// Presets are stored in StreamingAssets/MidiPresets/
    /// </summary>
    public static class MidiLedPresetManager
    {
        /// <summary>
        /// Keyed by the name field inside each JSON file, not the file name; a later file with the
        /// same name replaces an earlier one.
        /// </summary>
        private static Dictionary<string, MidiLedPreset> _presets = new Dictionary<string, MidiLedPreset>();
        private static bool _loaded = false;
        
        /// <summary>
        /// Load all presets from StreamingAssets/MidiPresets/
        /// </summary>
        public static void LoadPresets()
        {
            // Returns early once loaded; only ReloadPresets resets the flag.
            if (_loaded) return;
            
            _presets.Clear();
            
            string presetDir = Path.Combine(Application.streamingAssetsPath, "MidiPresets");
            
            if (!Directory.Exists(presetDir))
            {
                Directory.CreateDirectory(presetDir);
                Debug.Log($"[MidiLedPreset] Created directory: {presetDir}");
                // Returns without setting _loaded, so every later lookup checks the folder again
                // and finds it empty until files are added.
                return;
            }
            
            string[] files = Directory.GetFiles(presetDir, "*.json");
            
            foreach (string file in files)
            {
                try
                {
                    string json = File.ReadAllText(file);
                    MidiLedPreset preset = JsonUtility.FromJson<MidiLedPreset>(json);
                    // Files that parse to null or have an empty name are skipped without a log
                    // entry.
                    if (preset != null && !string.IsNullOrEmpty(preset.name))
                    {
                        _presets[preset.name] = preset;
                        Debug.Log($"[MidiLedPreset] Loaded: {preset.name}");
                    }
                }
                catch (System.Exception e)
                {
                    // A file that fails to read or parse is logged and skipped, and the remaining
                    // files still load.
                    Debug.LogError($"[MidiLedPreset] Failed to load {file}: {e.Message}");
                }
            }
            
            // Set only after a scan of an existing folder, even if every file in it failed.
            _loaded = true;
        }
        
        /// <summary>
        /// Get a preset by name
        /// </summary>
        public static MidiLedPreset GetPreset(string name)
        {
            if (!_loaded) LoadPresets();
            // An unknown name returns null.
            return _presets.TryGetValue(name, out var preset) ? preset : null;
        }
        
        /// <summary>
        /// Get all available preset names
        /// </summary>
        public static string[] GetPresetNames()
        {
            if (!_loaded) LoadPresets();
            string[] names = new string[_presets.Count];
            // Returns a fresh array, so callers cannot change the dictionary through it.
            _presets.Keys.CopyTo(names, 0);
            return names;
        }
        
        /// <summary>
        /// Force reload presets
        /// </summary>
        public static void ReloadPresets()
        {
            _loaded = false;
            LoadPresets();
        }
    }
}
