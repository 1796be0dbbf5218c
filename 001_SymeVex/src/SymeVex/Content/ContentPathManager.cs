/*
 * Works out a data root folder from a saved settings file, then builds and creates a fixed set of
 * content folders beneath it. The static constructor runs first: it makes the settings folder,
 * loads or rewrites the settings JSON to set the root, then assigns every folder field from that
 * root and creates each directory. ResolveLibraryFile reads four of those fields to find a file by
 * name, so touching it also triggers that setup.
 */
using UnityEngine;
using System.IO;
namespace SymeVex.Content
{
    public static class ContentPathManager
    {
        /// <summary>
        /// JsonUtility reads and writes this class with its one public field, parentPath, as the
        /// settings file's whole content.
        /// </summary>
        [System.Serializable]
        public class Settings
        {
            public string parentPath;
        }

        /// <summary>
        /// Static field initializers run in textual order before the static constructor body, so
        /// settingJsonPath is built from an already set settingsFolder; swapping these two lines
        /// would concatenate a null and drop the persistent-data prefix.
        /// </summary>
        public static string settingsFolder = Application.persistentDataPath+"/Settings";
        public static string settingJsonPath = settingsFolder+"/Settings.json";
        
        /// <summary>
        /// A parent of "C:" joined with the suffix on the next line gives the default root
        /// "C:/AlraTec/SymeVex".
        /// </summary>
        public static string DefaultParentPath = "C:";
        public static string DefaultSymeVexPersistentDataPath = "/AlraTec/SymeVex";
        /// <summary>
        /// Null until LoadSettingJson assigns it, so every path below it must be derived after that
        /// call.
        /// </summary>
        public static string RunTimeSymeVexPersistentDataPath;
        public static string contentCacheFolder;
        
        public static  string thumbnailFolder;
        
        public static  string vfsFolder;
        
        public static  string videosFolder;
        
        public static  string sampleVideosFolder;
        
        public static  string hapFolder;
        
        public static  string imageFolder;
        
        public static  string shaderFolder;
        
        public static  string pluginsFolder;
        public static  string appsFolder;
        
        public static  string shaderNodesFolder;
        
        public static  string templatesFolder;
        
        public static  string nodePresetsFolder;
        
        public static  string customNodeFolder;
        
        public static  string fontsFolder;
        public static  string packagesFolder;

        public static  string embeddingsFolder;
        public static  string usageFolder;
        public static  string semanticFolder;
        public static  string recordingsFolder;

        static ContentPathManager()
        {
            // The settings folder must exist before LoadSettingJson, because CreateSettingJson
            // opens a StreamWriter inside it, and that throws if the directory is missing.
            InitDirectory(settingsFolder);
            LoadSettingJson();
            InitDirectory(RunTimeSymeVexPersistentDataPath);

            // Cache folders end with "/" while Source and other folders do not, so code that
            // appends names must know which form each field has.
            contentCacheFolder = RunTimeSymeVexPersistentDataPath + "/Cache/ContentData/";
            thumbnailFolder = RunTimeSymeVexPersistentDataPath + "/Cache/Thumbnails/";
            vfsFolder = RunTimeSymeVexPersistentDataPath + "/Cache/VFS/";
            videosFolder = RunTimeSymeVexPersistentDataPath + "/Source/Video";
            sampleVideosFolder = RunTimeSymeVexPersistentDataPath + "/Source/Video/Sample Artist";
            hapFolder = RunTimeSymeVexPersistentDataPath + "/Source/Hap";
            imageFolder = RunTimeSymeVexPersistentDataPath + "/Source/Image";
            shaderFolder = RunTimeSymeVexPersistentDataPath + "/Source/Shader";
            pluginsFolder = RunTimeSymeVexPersistentDataPath + "/Plugins";
            appsFolder = RunTimeSymeVexPersistentDataPath + "/Apps";
            shaderNodesFolder = RunTimeSymeVexPersistentDataPath + "/CustomFx";
            templatesFolder = RunTimeSymeVexPersistentDataPath + "/Templates";
            nodePresetsFolder = RunTimeSymeVexPersistentDataPath + "/NodePresets";
            customNodeFolder = RunTimeSymeVexPersistentDataPath + "/CustomNode";
            fontsFolder = RunTimeSymeVexPersistentDataPath + "/Fonts";
            packagesFolder = RunTimeSymeVexPersistentDataPath + "/Packages";
            embeddingsFolder = RunTimeSymeVexPersistentDataPath + "/Cache/Embeddings/";
            usageFolder = RunTimeSymeVexPersistentDataPath + "/Cache/Usage/";
            semanticFolder = RunTimeSymeVexPersistentDataPath + "/Cache/Semantic/";
            recordingsFolder = RunTimeSymeVexPersistentDataPath + "/Recordings";

            // Directory.CreateDirectory also creates missing parents, so sampleVideosFolder would
            // succeed even without videosFolder before it.
            InitDirectory(contentCacheFolder);
            InitDirectory(thumbnailFolder);
            InitDirectory(vfsFolder);
            InitDirectory(videosFolder);
            InitDirectory(sampleVideosFolder);
            InitDirectory(hapFolder);
            InitDirectory(imageFolder);
            InitDirectory(shaderFolder);
            InitDirectory(pluginsFolder);
            InitDirectory(appsFolder);
            InitDirectory(shaderNodesFolder);
            InitDirectory(templatesFolder);
            InitDirectory(nodePresetsFolder);
            InitDirectory(customNodeFolder);
            InitDirectory(fontsFolder);
            InitDirectory(packagesFolder);
            InitDirectory(embeddingsFolder);
            InitDirectory(usageFolder);
            InitDirectory(semanticFolder);
            InitDirectory(recordingsFolder);
        }

        /// <summary>
        /// Resolves a library-file reference (image, video, HAP, shader).
        /// External absolute paths are returned unchanged when they exist; otherwise
        /// relative / bare filenames are checked against the known Source folders.
        /// </summary>
        public static string ResolveLibraryFile(string path)
        {
            // Null or empty input is handed back as is, with no folder lookup.
            if (string.IsNullOrEmpty(path)) return path;

            // External absolute path (not under our persistent data) — leave as is if it exists
            if (File.Exists(path)) return path;

            // Folders are tried in this order and the first hit wins: a "clip.png" present in both
            // the image and video folders resolves to the image one.
            string[] folders = {
                imageFolder, videosFolder, hapFolder, shaderFolder
            };
            foreach (string folder in folders)
            {
                if (string.IsNullOrEmpty(folder)) continue;
                // The folder and the argument are joined with a single separator, whether or not
                // the argument already starts with one.
                string candidate = folder + "/" + path.TrimStart('/', '\\');
                // For "/clip.mov" found only under video, this yields
                // "C:/AlraTec/SymeVex/Source/Video/clip.mov" with the default root.
                if (File.Exists(candidate)) return candidate;
            }
            // When nothing matches, the caller gets its own input back, the same as for an
            // existing external path.
            return path;
        }

        private static void LoadSettingJson()
        {
            if (File.Exists(settingJsonPath))
            {
                Debug.Log("存在します");
                // A malformed file makes FromJson throw here; inside the static constructor that
                // surfaces as a TypeInitializationException and leaves the class unusable.
                Settings loadJson = JsonUtility.FromJson<Settings>(File.ReadAllText(settingJsonPath));
                Debug.Log("パスは" + loadJson.parentPath);
                // A missing or null parentPath fails this check too, so the code falls back to the
                // default. For example, a saved "D:" gives "D:/AlraTec/SymeVex".
                if (Directory.Exists(loadJson.parentPath))
                {
                    RunTimeSymeVexPersistentDataPath = loadJson.parentPath + DefaultSymeVexPersistentDataPath;
                }
                else
                {
                    // The saved parent is overwritten with the default, so a parent folder that is
                    // missing at startup is not kept for later runs.
                    CreateSettingJson();
                    // With the default parent this gives "C:/AlraTec/SymeVex".
                    RunTimeSymeVexPersistentDataPath = DefaultParentPath + DefaultSymeVexPersistentDataPath;
                    
                }
            }
            else
            {
                CreateSettingJson();
                RunTimeSymeVexPersistentDataPath = DefaultParentPath + DefaultSymeVexPersistentDataPath;
            }
        }

        private static void CreateSettingJson()
        {
            Settings settings = new Settings();
            settings.parentPath = DefaultParentPath;
            string settingJson = JsonUtility.ToJson(settings);

            // The false argument truncates any existing file, so the result is always exactly the
            // one-field JSON with parentPath "C:".
            TextWriter textWriter = new StreamWriter(settingJsonPath, false);
            textWriter.Write(settingJson);
            textWriter.Flush();
            textWriter.Close();
        }
        
        private static void InitDirectory(string filePath)
        {
            // Works for any nested path, since CreateDirectory builds every missing level.
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }
        }
    }
}
