/*
 * Loads an app project folder from its synapse-app.json manifest, or creates a new one and fills
 * it with scaffold files. Scaffold files are copied from the bundled Templates folder when each is
 * present; otherwise one of three embedded strings is written in its place. The instance exposes
 * the manifest together with values derived from the folder path: an id fallback, a display-name
 * fallback, the resolved entry file and a window id. Load and Create are the only ways to get an
 * instance, because the constructor is private and only stores the folder and manifest it is
 * given.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace SymeVex.SynapseApps
{
    public sealed class SynapseAppProject
    {
        /// <summary>
        /// Load requires this file to exist in the folder, and Create writes it before any scaffold
        /// file.
        /// </summary>
        public const string ManifestFileName = "synapse-app.json";

        // Scaffold file contents live as real, editable files under
        // StreamingAssets/SynapseApps/Templates — see TemplatesFolderPath/CopyScaffoldFiles below.
        //
        // The three raw-string fields below are an embedded legacy fallback only: used when
        // the Templates folder is missing or incomplete at scaffold time, so creation still
        // succeeds with a working app. Keep them in step with the matching Templates files.
        private const string LegacyIndexHtml = "<!doctype html>\r\n<html>\r\n<head>\r\n  <meta charset=\"utf-8\">\r\n  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\r\n  <title>Synapse App</title>\r\n  <link rel=\"stylesheet\" href=\"./style.css\">\r\n</head>\r\n<body>\r\n  <main>\r\n    <h1>Synapse App</h1>\r\n    <button id=\"ping\">Ping SR</button>\r\n    <pre id=\"log\"></pre>\r\n  </main>\r\n  <script src=\"./main.js\"></script>\r\n</body>\r\n</html>\r\n";
        private const string LegacyMainJs = "const log = document.querySelector('#log');\r\nconst ping = document.querySelector('#ping');\r\n\r\nfunction write(value) {\r\n  log.textContent = typeof value === 'string' ? value : JSON.stringify(value, null, 2);\r\n}\r\n\r\nping.addEventListener('click', async () => {\r\n  if (!window.synapse?.app?.ping) {\r\n    write('Synapse API is not available in this browser.');\r\n    return;\r\n  }\r\n\r\n  write(await window.synapse.app.ping());\r\n});\r\n\r\n// Boot: set up whatever the app owns (layers, render sessions, outputs, controls, ...) here.\r\nasync function boot() {\r\n  // ... app setup goes above this line ...\r\n\r\n  // Tell the host this app's setup is done. Call this once your app has finished creating its\r\n  // resources so the host can tell 'starting' from 'ready' (M4 uses this signal, plus a timeout\r\n  // fallback, to reconcile keyed resources across a reload without dropping user wiring).\r\n  await window.synapse.app.ready();\r\n}\r\n\r\nboot();\r\n";
        private const string LegacyStyleCss = "html,\r\nbody {\r\n  margin: 0;\r\n  width: 100%;\r\n  height: 100%;\r\n  background: #151515;\r\n  color: #dcdcdc;\r\n  font: 12px/1.4 -apple-system, BlinkMacSystemFont, 'Segoe UI', sans-serif;\r\n}\r\n\r\nmain {\r\n  box-sizing: border-box;\r\n  display: grid;\r\n  gap: 8px;\r\n  align-content: start;\r\n  min-height: 100%;\r\n  padding: 10px;\r\n}\r\n\r\nheader {\r\n  display: grid;\r\n  gap: 2px;\r\n  padding-bottom: 6px;\r\n  border-bottom: 1px solid #363636;\r\n}\r\n\r\nh1 {\r\n  margin: 0;\r\n  font-size: 15px;\r\n  font-weight: 500;\r\n  color: #fff;\r\n}\r\n\r\nheader p {\r\n  margin: 0;\r\n  font-size: 11px;\r\n  color: #808080;\r\n}\r\n\r\n.row {\r\n  display: flex;\r\n  align-items: center;\r\n  gap: 8px;\r\n  min-height: 22px;\r\n}\r\n\r\n.row label {\r\n  color: #b0b0b0;\r\n  font-size: 11px;\r\n  min-width: 44px;\r\n}\r\n\r\n.preview {\r\n  min-height: 200px;\r\n  background: #0e0e0e;\r\n  display: grid;\r\n  place-items: center;\r\n  color: #808080;\r\n  font-size: 11px;\r\n  overflow: hidden;\r\n}\r\n\r\npre {\r\n  min-height: 72px;\r\n  margin: 0;\r\n  padding: 8px;\r\n  overflow: auto;\r\n  background: #2c2c2c;\r\n  color: #b0b0b0;\r\n  font-size: 11px;\r\n}\r\n";

        /// <summary>
        /// Each name here is copied from the Templates folder by CopyScaffoldFiles. Only the first
        /// three have an embedded fallback in WriteLegacyScaffoldFile. Any other name that is
        /// missing from Templates produces a warning and is left out of the new project.
        /// </summary>
        private static readonly string[] ScaffoldFileNames =
        {
            "index.html",
            "main.js",
            "style.css",
            "synapse-sdk.js",
            "synapse.d.ts",
            "SYNAPSE_API.md",
            "NODE_CATALOG.md",
            "SHADER_EFFECTS.md",
            "SAMPLES.md",
            "DESIGN.md"
        };

        private SynapseAppProject(string folderPath, SynapseAppManifest manifest)
        {
            FolderPath = folderPath;
            Manifest = manifest;
        }

        public string FolderPath { get; }
        public SynapseAppManifest Manifest { get; }

        /// <summary>
        /// Uses the manifest id unless it is null or empty. In that case it falls back to an
        /// 8-hex-digit hash of the folder path, so the fallback changes if the folder is moved.
        /// </summary>
        public string Id
        {
            get
            {
                if (!string.IsNullOrEmpty(Manifest.id))
                    return Manifest.id;
                return StableIdFromPath(FolderPath);
            }
        }

        /// <summary>
        /// Falls back to the last segment of the folder path, which is the folder's own name, when
        /// the manifest name is null or empty.
        /// </summary>
        public string Name
        {
            get
            {
                if (!string.IsNullOrEmpty(Manifest.name))
                    return Manifest.name;
                return Path.GetFileName(FolderPath);
            }
        }

        public string EntryPath
        {
            get { return ResolveEntryPath(FolderPath, Manifest.entry); }
        }

        /// <summary>
        /// Built from the folder path hash, not from the manifest id. Two project folders that
        /// declare the same id still get different window ids.
        /// </summary>
        public string WindowId
        {
            get { return "synapse-app-project-" + StableIdFromPath(FolderPath); }
        }

        /// <summary>
        /// Whether repeated instance creation for this app should get its own instance by
        /// default. JsonUtility initializes a missing field to false, so legacy manifests keep
        /// their singleton behavior.
        /// </summary>
        public bool MultiInstance
        {
            get { return Manifest != null && Manifest.multiInstance; }
        }

        /// <summary>
        /// The bundled Templates folder the source files are copied from when scaffolding a
        /// new project (see CopyScaffoldFiles below).
        /// </summary>
        public static string TemplatesFolderPath
        {
            get { return Path.Combine(Application.streamingAssetsPath, "SynapseApps", "Templates"); }
        }

        /// <summary>
        /// Throws on a missing folder, a missing manifest, or a manifest that JsonUtility parses to
        /// null. Malformed JSON surfaces as whatever exception JsonUtility itself throws.
        /// </summary>
        public static SynapseAppProject Load(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
                throw new DirectoryNotFoundException("Synapse App folder not found: " + folderPath);

            string manifestPath = Path.Combine(folderPath, ManifestFileName);
            if (!File.Exists(manifestPath))
                throw new FileNotFoundException("Synapse App manifest not found: " + manifestPath, manifestPath);

            var manifest = JsonUtility.FromJson<SynapseAppManifest>(File.ReadAllText(manifestPath));
            if (manifest == null)
                throw new InvalidDataException("Invalid Synapse App manifest: " + manifestPath);

            // An empty entry would make EntryPath resolve to the folder itself, so it is defaulted
            // here.
            if (string.IsNullOrEmpty(manifest.entry))
                manifest.entry = "index.html";

            return new SynapseAppProject(folderPath, manifest);
        }

        /// <summary>
        /// Returns a project whose manifest is the in-memory object just written, not one re-read
        /// from disk.
        /// </summary>
        public static SynapseAppProject Create(string parentFolder, string projectName)
        {
            if (string.IsNullOrEmpty(parentFolder) || !Directory.Exists(parentFolder))
                throw new DirectoryNotFoundException("Parent folder not found: " + parentFolder);

            string safeName = ToSafeFolderName(projectName);
            string folderPath = Path.Combine(parentFolder, safeName);
            // A name collision is not reported as an error. The new folder gets a local-time
            // suffix in the form name-yyyyMMdd-HHmmss. A second collision within the same second
            // would reuse that existing folder, and its files would be overwritten.
            if (Directory.Exists(folderPath))
                folderPath = Path.Combine(parentFolder, string.Format("{0}-{1:yyyyMMdd-HHmmss}", safeName, DateTime.Now));

            Directory.CreateDirectory(folderPath);

            // For a project named "My App", the folder is "My App", the id is "local.my-app" and
            // the name is "My App". A blank name gives "SynapseApp" for the folder,
            // "local.synapseapp" for the id and "Synapse App" for the name.
            var manifest = new SynapseAppManifest
            {
                id = "local." + ToSafeId(safeName),
                name = string.IsNullOrWhiteSpace(projectName) ? "Synapse App" : projectName.Trim(),
                version = "0.0.1",
                entry = "index.html",
                apiVersion = 0,
                capabilities = Array.Empty<string>()
            };

            // The manifest is written before the scaffold files, so a failure while copying still
            // leaves a folder that Load accepts.
            File.WriteAllText(Path.Combine(folderPath, ManifestFileName), JsonUtility.ToJson(manifest, prettyPrint: true), Encoding.UTF8);
            CopyScaffoldFiles(folderPath);

            return new SynapseAppProject(folderPath, manifest);
        }

        /// <summary>
        /// With the Templates folder absent, this logs the folder warning once, writes the three
        /// legacy files, and logs one "no legacy fallback" warning for each of the other seven
        /// names. Files copied from Templates overwrite files of the same name already in the
        /// destination.
        /// </summary>
        private static void CopyScaffoldFiles(string folderPath)
        {
            string templatesFolder = TemplatesFolderPath;
            bool templatesFolderUsable = Directory.Exists(templatesFolder);
            if (!templatesFolderUsable)
            {
                Debug.LogWarning("[SynapseAppProject] Template folder not found at '" + templatesFolder + "'; falling back to embedded legacy scaffold.");
            }

            foreach (var fileName in ScaffoldFileNames)
            {
                string sourcePath = Path.Combine(templatesFolder, fileName);
                string destPath = Path.Combine(folderPath, fileName);

                if (templatesFolderUsable && File.Exists(sourcePath))
                {
                    File.Copy(sourcePath, destPath, overwrite: true);
                    continue;
                }

                if (templatesFolderUsable)
                    Debug.LogWarning("[SynapseAppProject] Template file missing: '" + sourcePath + "'; falling back to embedded legacy content for this file.");

                // Fallback only reached when the Templates folder (or one specific file inside
                // it) isn't there — better than failing project creation outright.
                WriteLegacyScaffoldFile(folderPath, fileName);
            }
        }

        /// <summary>
        /// Only the three names with an embedded string are handled here. Every other name ends in
        /// the default branch, and no file is written for it.
        /// </summary>
        private static void WriteLegacyScaffoldFile(string folderPath, string fileName)
        {
            switch (fileName)
            {
                case "index.html":
                    File.WriteAllText(Path.Combine(folderPath, fileName), LegacyIndexHtml, Encoding.UTF8);
                    break;
                case "main.js":
                    File.WriteAllText(Path.Combine(folderPath, fileName), LegacyMainJs, Encoding.UTF8);
                    break;
                case "style.css":
                    File.WriteAllText(Path.Combine(folderPath, fileName), LegacyStyleCss, Encoding.UTF8);
                    break;
                default:
                    Debug.LogWarning("[SynapseAppProject] No legacy fallback for '" + fileName + "'; project will not have it.");
                    break;
            }
        }

        /// <summary>
        /// Checks that the entry file exists before building the Uri. Because EntryPath is an
        /// absolute path, the Uri built from it is a file URI.
        /// </summary>
        public Uri GetEntryUri()
        {
            string entryPath = EntryPath;
            if (!File.Exists(entryPath))
                throw new FileNotFoundException("Synapse App entry file not found: " + entryPath, entryPath);

            return new Uri(entryPath);
        }

        /// <summary>
        /// A rooted entry is returned unchanged, so a manifest can point outside its own folder. A
        /// relative entry is combined with the folder and normalized by GetFullPath, so "../x.html"
        /// resolves to the folder's parent.
        /// </summary>
        private static string ResolveEntryPath(string folderPath, string entry)
        {
            if (Path.IsPathRooted(entry))
                return entry;

            return Path.GetFullPath(Path.Combine(folderPath, entry));
        }

        /// <summary>
        /// Each character that the platform forbids in file names becomes '-'. For example, "a/b"
        /// becomes "a-b". A null or blank name becomes "SynapseApp".
        /// </summary>
        private static string ToSafeFolderName(string value)
        {
            string name = string.IsNullOrWhiteSpace(value) ? "SynapseApp" : value.Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars())
                name = name.Replace(invalid, '-');

            return string.IsNullOrWhiteSpace(name) ? "SynapseApp" : name;
        }

        /// <summary>
        /// Lowercases the value and turns every non-letter, non-digit character into '-', then
        /// trims dashes from both ends. For example, "My App!" becomes "my-app". An input with no
        /// letters or digits yields "synapse-app". Inner runs of dashes are kept as they are.
        /// </summary>
        private static string ToSafeId(string value)
        {
            var builder = new StringBuilder();
            foreach (char c in value.ToLowerInvariant())
                builder.Append(char.IsLetterOrDigit(c) ? c : '-');

            var id = builder.ToString().Trim('-');
            return string.IsNullOrEmpty(id) ? "synapse-app" : id;
        }

        /// <summary>
        /// Computes a 31-multiplier string hash over the lowercased path, wrapping on overflow
        /// inside unchecked. Paths that differ only in letter case therefore hash to the same
        /// value. The result is printed as eight hex digits. A null or empty path leaves the seed
        /// 17, which gives "00000011"; the path "a" gives 17*31+97 = 624, which gives "00000270".
        /// </summary>
        private static string StableIdFromPath(string path)
        {
            unchecked
            {
                int hash = 17;
                string normalized = (path ?? string.Empty).ToLowerInvariant();
                foreach (char c in normalized)
                    hash = hash * 31 + c;
                return ((uint)hash).ToString("x8");
            }
        }
    }
}
