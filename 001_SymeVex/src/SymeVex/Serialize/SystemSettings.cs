/*
 * Keeps application settings in a JSON file under the persistent data path, loaded lazily the
 * first time Values is read and then cached in a static field. A missing, unreadable or null file
 * is replaced with defaults, the old UI scale is carried over from PlayerPrefs, and the result is
 * written back at once. Changes made through Values, including device entries created by
 * DeckLinkSettingsFor, stay in memory until Save is called.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SymeVex.Serialize
{
    public static class SystemSettings
    {
        /// <summary>
        /// The field initializers are the values that a newly created settings file starts with.
        /// </summary>
        [System.Serializable]
        public class Data
        {
            public int uiScaleIndex = 1;
            public bool oscInputEnabled = false;
            public int oscInputPort = 3170;
            public bool oscOutputEnabled = false;
            public string oscOutputAddress = "127.0.0.1";
            public int oscOutputPort = 3171;
            public bool keepLayerSelectionAfterAssign = false;
            public List<string> disabledMidiInputs = new List<string>();
            public bool batteryIndicatorEnabled = true;
            public bool nodePreviewEnabled = true;
            public bool semanticEnabled = true;
            public int semanticIndexIntervalSec = 60;
            public bool semanticForYouEnabled = true;
            public bool semanticDiscoverEnabled = true;
            public bool semanticMatchLiveEnabled = false;
            public int semanticMatchLiveIntervalSec = 4;
            public int layerUpscaleMethod = 0;
            public float layerUpscaleSharpness = 0.5f;
            public int maxFrameRate = 60;
            public bool autoSaveEnabled = true;
            public int autoSaveIntervalSec = 180;
            public int autoSaveMaxGenerations = 5;
            public bool legacyLayerRenderEnabled = false;
            public string displayOutEndpoint = "";
            public int displayOutDestinationType = 1;
            public bool displayOutAutoRestoreEnabled = false;
            public int displayOutDisplayId = 0;
            public long displayOutDeckLinkId;
            public List<DisplayOutRecord> displayOutRecords = new List<DisplayOutRecord>();
            public List<DeckLinkDeviceSettings> deckLinkDevices = new List<DeckLinkDeviceSettings>();
            public bool mcpStartOnLaunch = false;
            public int mcpAccessLevel = 1;
            public List<string> acknowledgedFontTerms = new List<string>();
            public List<FavoriteChoices> favoriteChoices = new List<FavoriteChoices>();
            public bool importedFromProject = false;
        }

        [System.Serializable]
        public class FavoriteChoices
        {
            public string key;
            public List<string> values = new List<string>();
        }

        [System.Serializable]
        public class DisplayOutRecord
        {
            public int displayId;
            public long deckLinkId;
            public string screenGuid = "";
            public int destinationType = 1;
        }

        [System.Serializable]
        public class DeckLinkDeviceSettings
        {
            public long persistentId;
            public uint modeId;
            public int queueLength = 3;
            public uint pixelFormat;
            public int keyer;
            public int keyLevel = 255;
            public int colorMatrix;
            public int videoRange;
            public int connection;
            public int smpteLevelA = -1;
            public int output1080pAsPsF = -1;
            public int linkConfig = -1;
            public int sdi444 = -1;
            public int rec2020 = -1;
            public int lowLatency = -1;

            /// <summary>
            /// All fields are value types, so this shallow copy is fully independent of the
            /// original.
            /// </summary>
            public DeckLinkDeviceSettings Clone()
            {
                return (DeckLinkDeviceSettings)MemberwiseClone();
            }

            /// <summary>
            /// This compares all fifteen fields, and a null argument gives false. A field added to
            /// the class must also be added here.
            /// </summary>
            public bool SameAs(DeckLinkDeviceSettings o)
            {
                return o != null
                    && persistentId == o.persistentId && modeId == o.modeId
                    && queueLength == o.queueLength && pixelFormat == o.pixelFormat
                    && keyer == o.keyer && keyLevel == o.keyLevel
                    && colorMatrix == o.colorMatrix && videoRange == o.videoRange
                    && connection == o.connection && smpteLevelA == o.smpteLevelA
                    && output1080pAsPsF == o.output1080pAsPsF && linkConfig == o.linkConfig
                    && sdi444 == o.sdi444 && rec2020 == o.rec2020 && lowLatency == o.lowLatency;
            }
        }

        /// <summary>
        /// Stays null until the first access to Values, then holds the one shared instance for the
        /// process.
        /// </summary>
        private static Data data;

        /// <summary>
        /// With createIfMissing false, the result may be null.
        /// </summary>
        public static DeckLinkDeviceSettings DeckLinkSettingsFor(long persistentId, bool createIfMissing)
        {
            var list = Values.deckLinkDevices;
            // Find returns the first entry with this id, so duplicate ids after the first are
            // never returned.
            var found = list.Find(d => d.persistentId == persistentId);
            if (found == null && createIfMissing)
            {
                // The new entry is only added to the in-memory list. It reaches disk on the next
                // Save.
                found = new DeckLinkDeviceSettings { persistentId = persistentId };
                list.Add(found);
            }
            return found;
        }

        public static Data Values
        {
            get
            {
                EnsureLoaded();
                return data;
            }
        }

        private static string FilePath => Path.Combine(Application.persistentDataPath, "settings.json");

        private static void EnsureLoaded()
        {
            // A loaded instance is reused, so the file is read at most once per process.
            if (data != null) return;
            try
            {
                if (File.Exists(FilePath))
                {
                    // FromJson can yield null, and then the code falls through to defaults instead
                    // of returning.
                    data = JsonUtility.FromJson<Data>(File.ReadAllText(FilePath));
                    if (data != null) return;
                }
            }
            catch (System.Exception e)
            {
                // A read or parse failure is logged and not rethrown. The defaults saved below
                // then overwrite the unreadable file.
                Debug.LogWarning($"[SystemSettings] Failed to read {FilePath}: {e.Message}");
            }

            // Migrating before saving means the carried-over value is in the first file written,
            // and later launches read it from there.
            data = new Data();
            MigrateFromPlayerPrefs();
            Save();
        }

        private static void MigrateFromPlayerPrefs()
        {
            // Only the UI scale index is carried over, and only when that key exists.
            if (PlayerPrefs.HasKey("UIScaleIndex"))
                data.uiScaleIndex = PlayerPrefs.GetInt("UIScaleIndex", 1);
        }

        public static void Save()
        {
            // Calling Save before anything has read Values writes nothing.
            if (data == null) return;
            try
            {
                // The JSON is written indented, and the whole file is replaced on each call.
                File.WriteAllText(FilePath, JsonUtility.ToJson(data, true));
            }
            catch (System.Exception e)
            {
                // A write failure is logged and not thrown, so the in-memory values stay changed
                // while the file does not.
                Debug.LogError($"[SystemSettings] Failed to write {FilePath}: {e.Message}");
            }
        }
    }
}
