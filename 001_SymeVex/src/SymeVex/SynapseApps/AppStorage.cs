using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// Small per-app key/value store: values are JSON tokens, an app can only ever see its
    /// own file (instances of an app share one file), writes go through a temporary file,
    /// and a corrupt file is treated as empty and reported rather than crashing the host.
    /// </summary>
    public sealed class AppStorage
    {
        /// <summary>
        /// The id is kept only for log messages; the file path is fixed from it once, so two ids
        /// that sanitize to the same name share one file.
        /// </summary>
        private readonly string appId;
        private readonly string filePath;
        private readonly Dictionary<string, JToken> values = new Dictionary<string, JToken>(StringComparer.Ordinal);
        private bool loaded;

        public AppStorage(string appId)
        {
            // A null or empty id falls back to "app", so every such store shares app.json.
            this.appId = string.IsNullOrEmpty(appId) ? "app" : appId;
            filePath = Path.Combine(StorageFolder, SafeFileName(this.appId) + ".json");
        }

        public static string StorageFolder
        {
            get { return Path.Combine(Application.persistentDataPath, "SynapseApps", "storage"); }
        }

        private void EnsureLoaded()
        {
            if (loaded) return;
            // Set before reading so a corrupt or missing file is tried only once per load;
            // later calls see whatever is in memory until Set or Delete reload it.
            loaded = true;
            if (!File.Exists(filePath)) return;

            JObject root;
            try
            {
                root = JObject.Parse(File.ReadAllText(filePath));
            }
            catch (Exception error)
            {
                // Corrupt file: treat as empty and report it.
                Debug.LogError("[SynapseApp] storage file for '" + appId + "' is corrupt and was ignored (" + filePath + "): " + error.Message);
                return;
            }

            // Only top-level properties become keys; nested objects stay whole as one value.
            foreach (var property in root.Properties())
                values[property.Name] = property.Value;
        }

        private void Reload()
        {
            // Re-reads the file so keys written by another instance of the app are kept.
            loaded = false;
            values.Clear();
            EnsureLoaded();
        }

        /// <summary>Null when the key is missing.</summary>
        public JToken Get(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            EnsureLoaded();
            JToken value;
            return values.TryGetValue(key, out value) ? value : null;
        }

        public void Set(string key, JToken value)
        {
            if (string.IsNullOrEmpty(key))
                throw SynapseAppApiException.InvalidParams("storage key is required");
            Reload();
            // A null value is stored as an explicit JSON null, so the key still shows up in Keys()
            // and Get returns a null token rather than C# null.
            values[key] = value == null ? JValue.CreateNull() : value;
            Write();
        }

        /// <summary>Returns false when the key was absent.</summary>
        public bool Delete(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            Reload();
            // Nothing is written when the key was absent, so deleting a missing key never touches
            // the disk.
            if (!values.Remove(key)) return false;
            Write();
            return true;
        }

        public List<string> Keys()
        {
            EnsureLoaded();
            var keys = new List<string>(values.Keys);
            // Ordinal sort gives the same order on every platform and culture.
            keys.Sort(StringComparer.Ordinal);
            return keys;
        }

        /// <summary>
        /// Rewrites the whole file on every Set or Delete; cost grows with the number of keys.
        /// </summary>
        private void Write()
        {
            var root = new JObject();
            foreach (var pair in values)
                root[pair.Key] = pair.Value;

            string folder = StorageFolder;
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

            string temp = filePath + ".tmp";
            File.WriteAllText(temp, root.ToString(Formatting.Indented), Encoding.UTF8);
            // File.Move fails if the target exists, so the old file is deleted first; between
            // these two lines only the .tmp copy holds the data.
            if (File.Exists(filePath)) File.Delete(filePath);
            File.Move(temp, filePath);
        }

        private static string SafeFileName(string value)
        {
            var builder = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                // Each disallowed character becomes one underscore, so the name keeps its length.
                bool invalid = Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0;
                builder.Append(invalid ? '_' : c);
            }
            return builder.ToString();
        }
    }
}
