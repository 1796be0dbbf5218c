// Stand-in for the Unity engine (PlayerPrefs): kept in memory, stored as a JSON file under persistentDataPath on
// Save and when the application quits.
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static partial class PlayerPrefs
    {
        static readonly object s_Lock = new object();
        static JObject s_Data;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static JObject Data
        {
            get
            {
                if (s_Data != null) return s_Data;
                s_Data = new JObject();
                try { if (File.Exists(FilePath)) s_Data = JObject.Parse(File.ReadAllText(FilePath)); }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not read " + FilePath + ": " + e.Message); }
                Application.quitting += Save;
                return s_Data;
            }
        }

        /// <summary>
        /// Calls from any thread are served under the lock here, unlike Unity, which requires
        /// PlayerPrefs to be used from the main thread.
        /// </summary>
        static JToken Get(string key, JTokenType type) { lock (s_Lock) return Data.TryGetValue(key, out var t) && t.Type == type ? t : null; }
        static void Set(string key, JToken value) { lock (s_Lock) Data[key] = value; }

        public static int GetInt(string key, int defaultValue = 0) => Get(key, JTokenType.Integer) is JToken t ? (int)t : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Get(key, JTokenType.String) is JToken t ? (string)t : defaultValue;
        public static void SetInt(string key, int value) => Set(key, new JValue(value));
        public static void SetString(string key, string value) => Set(key, new JValue(value ?? ""));
        public static bool HasKey(string key) { lock (s_Lock) return Data.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (s_Lock) Data.Remove(key); }

        public static void Save()
        {
            lock (s_Lock)
            {
                if (s_Data == null) return;
                File.WriteAllText(FilePath, s_Data.ToString());
            }
        }
    }
}
