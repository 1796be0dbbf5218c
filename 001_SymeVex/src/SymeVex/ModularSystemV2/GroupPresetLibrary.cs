// GroupPresetLibrary.cs
//
// Registers preset group files (*.synapsegroup) in the node palette. Two roots are scanned:
//
//   1. BUILT-IN — StreamingAssets/NodePresets/<Category>/<NN-Name>.synapsegroup
//   2. USER     — the user's node-presets folder, same layout.
//
// Each subfolder name is the category; files are sorted ordinally and a leading numeric
// "NN-" prefix is stripped from the file name to form the display name.
//
// Palette ids: "preset." + slug(category) + "." + slug(name).

using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    public static class GroupPresetLibrary
    {
        public const string Extension = ".synapsegroup";
        public const string DefaultUserCategory = "Presets";
        /// <summary>
        /// Matches leading digits plus any run of '-', '_' or whitespace, e.g. "03-Blur" → "Blur",
        /// "10 Glow" → "Glow".
        /// </summary>
        static readonly Regex OrderPrefix = new Regex(@"^\d+[-_\s]*");

        public static string BuiltInFolder => Path.Combine(Application.streamingAssetsPath, "NodePresets");
        public static string UserFolder => Content.ContentPathManager.nodePresetsFolder;

        /// <summary>Scan both roots and register every preset group. Call once at app start.</summary>
        public static void RegisterAll()
        {
            int registered = 0, skipped = 0;
            // Built-in presets are scanned before user ones, so for the same category they are
            // registered first.
            ScanRoot(BuiltInFolder, userInstalled: false, ref registered, ref skipped);
            ScanRoot(UserFolder, userInstalled: true, ref registered, ref skipped);
            // Logs only when something was found, keeping startup quiet when both roots are empty.
            if (registered > 0 || skipped > 0)
                Debug.Log($"[GroupPreset] Registered {registered} preset groups" + (skipped > 0 ? $" ({skipped} skipped)" : ""));
        }

        static void ScanRoot(string root, bool userInstalled, ref int registered, ref int skipped)
        {
            if (string.IsNullOrEmpty(root)) return;

            // Directory reads can throw — an unreadable root is skipped without stopping the other root's scan.
            string[] categoryDirs;
            try
            {
                // A missing root is a normal case and returns silently, unlike an unreadable one.
                if (!Directory.Exists(root)) return;
                categoryDirs = Directory.GetDirectories(root);
            }
            catch (Exception e)
            {
                Debug.LogError($"[GroupPreset] Preset root unreadable, skipped: {root}\n{e}");
                return;
            }
            // Ordinal sort makes the category order the same on every platform and culture.
            Array.Sort(categoryDirs, StringComparer.Ordinal);

            foreach (var dir in categoryDirs)
            {
                var category = Path.GetFileName(dir); // folder name == category name, verbatim
                string[] files;
                try
                {
                    files = Directory.GetFiles(dir, "*" + Extension, SearchOption.TopDirectoryOnly);
                }
                catch (Exception e)
                {
                    Debug.LogError($"[GroupPreset] Preset category unreadable, skipped: {dir}\n{e}");
                    continue;
                }
                // The index after sorting becomes the palette order, so the "NN-" prefix controls
                // position, e.g. "01-" before "02-", but "10-" before "2-".
                Array.Sort(files, StringComparer.Ordinal); // ordinal
                for (int i = 0; i < files.Length; i++)
                {
                    // A false result from the palette registry is counted as skipped.
                    if (RegisterOne(category, files[i], i, userInstalled)) registered++;
                    else skipped++;
                }
            }
        }

        /// <summary>Register one user preset file (its folder name is the category).</summary>
        public static bool RegisterUserPresetFile(string filePath)
        {
            // Order 999 places a file added at runtime after the scanned presets of its category.
            return RegisterOne(Path.GetFileName(Path.GetDirectoryName(filePath)), filePath, order: 999, userInstalled: true);
        }

        static bool RegisterOne(string category, string filePath, int order, bool userInstalled)
        {
            var fileName = Path.GetFileNameWithoutExtension(filePath);
            // Strip a leading numeric "NN-" ordering prefix from the file name.
            var name = OrderPrefix.Replace(fileName, string.Empty);
            // A name made only of a prefix, e.g. "42", would become empty, so the raw file name is
            // kept.
            if (string.IsNullOrEmpty(name)) name = fileName;

            // Two files whose names slug the same, e.g. "My Fx" and "my_fx", produce the same id
            // in one category.
            var paletteId = $"preset.{Slug(category)}.{Slug(name)}";
            var info = new NodeInfo(name, typeof(GroupModule),
                "Preset group (built from standard nodes)", order, paletteId)
            {
                IsPreset = true,
                PresetFilePath = filePath,
                IsUserInstalled = userInstalled
            };
            return NodeLibrary.RegisterGroupPreset(category, info);
        }

        /// <summary>lowercase; any whitespace → '_'; keep letters, digits, '.', '_', '-'; drop the rest</summary>
        static string Slug(string value)
        {
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (char.IsWhiteSpace(c)) sb.Append('_');
                else if (char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '-') sb.Append(char.ToLowerInvariant(c));
            }
            // A value with no kept characters, e.g. "!!!", becomes "preset" so the id has no empty
            // segment.
            return sb.Length > 0 ? sb.ToString() : "preset";
        }
    }
}
