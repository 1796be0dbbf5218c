using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using SymeVex.Content;
using SymeVex.ModularSystemV2;
using UnityEngine;

namespace SymeVex.Serialize
{
    /// <summary>
    /// Turns the current project into a <c>.synapsepackage</c>.
    ///
    /// The planning runs on the main thread because the project JSON is serialised
    /// by Unity's <c>JsonUtility</c>; only the zip writing runs on a worker thread.
    /// Preparing is split out of the writing so the caller can first show the user
    /// what is going to be included.
    ///
    /// A package is not a second file format: the outer project JSON is still the
    /// node project, and the package is that project plus its media, shader bundles
    /// and a manifest. The references inside it that were carried are rewritten to
    /// <c>pkg:&lt;id&gt;/...</c>.
    /// </summary>
    public static class SynapsePackageExporter
    {
        const int MaxAbsolutePathsReported = 50;

        /// <summary>OS-specific absolute path inside a serialized project string.</summary>
        static readonly Regex AbsolutePathPattern = new Regex(
            @"(?<="")(?:/(?:Users|home|Volumes|private|var|tmp|mnt|media|opt|Applications|Library)/|[A-Za-z]:(?:\\+|/))[^""]*?(?=\\*"")",
            RegexOptions.Compiled
        );

        public static Plan Prepare(string projectJson, string id, string outputPath)
        {
            var plan = new Plan(id, outputPath);

            // The JSON is parsed into a fresh copy, so rewriting references never touches the live
            // project object.
            var data = JsonUtility.FromJson<ProjectInformation>(projectJson);

            // A project saved as a package still holds "pkg:..." for the things it
            // brought with it. Turn those back into what they name, or the walker
            // below would treat them as ordinary relative paths.
            SynapsePackagePaths.ResolveReferences(data);

            // The walker's callback return value replaces each reference; shader modules are
            // handled by the node callback and edit the data in place.
            PackageDependencyWalker.Visit(data, (kind, value, owner) => Collect(plan, kind, value), null, node =>
                node is ShaderFxModule.ShaderFxModuleData shader && CollectShaderFx(plan, shader));

            plan.HasApps = data.appInstanceDatas != null && data.appInstanceDatas.Count > 0;

            // Serialised after collection, so the rewritten pkg: references are what end up in the
            // package.
            plan.ProjectJson = JsonUtility.ToJson(data);
            plan.ManifestJson = SynapsePackageLibrary.CreateManifestJson(id);

            // This runs on the final JSON, so only paths that survived rewriting are reported.
            FindAbsolutePaths(plan);
            return plan;
        }

        /// <summary>Write a prepared package. Blocking; call off the main thread.</summary>
        public static bool TryWrite(Plan plan)
        {
            return SynapsePackageWriter.TryWrite(
                plan.Contents, plan.Id, plan.ManifestJson, plan.ProjectJson, plan.OutputPath
            );
        }

        // MARK: Collection

        /// <summary>
        /// Decide what one reference means - carry it, clear it, or leave it - and
        /// return what the record should say afterwards.
        /// </summary>
        static string Collect(Plan plan, PackageDependencyKind kind, string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            if (kind == PackageDependencyKind.Font)
                return CollectFont(plan, value);

            if (kind == PackageDependencyKind.LocalOnly)
            {
                // A relative on-device reference is kept; only rooted ones are cleared and
                // counted.
                if (!Path.IsPathRooted(value))
                    return value;

                plan.ClearedLocalReferences++;
                return string.Empty;
            }

            // A reference that is already a package reference belongs to whichever
            // package it names; it is not carried and not rewritten again.
            if (SynapsePackageLibrary.IsReference(value))
            {
                plan.Missing.Add(value);
                return value;
            }

            // A library file is carried into the package's Assets folder, so the
            // reference points at the same bytes afterwards.
            if (kind == PackageDependencyKind.Library)
            {
                string library = ContentPathManager.ResolveLibraryFile(value);
                // If the library file does not exist, control falls through to the ordinary path
                // checks below.
                if (File.Exists(library))
                    return AssetReference(plan, plan.Contents.AddFile("Assets", library, false));
            }

            if (!Path.IsPathRooted(value))
                return value;

            if (kind == PackageDependencyKind.Folder)
            {
                if (!Directory.Exists(value))
                {
                    plan.Missing.Add(value);
                    return value;
                }

                string inPackage = plan.Contents.AddFolder("Assets", value);
                return AssetReference(plan, inPackage);
            }

            // An absolute path is something the user picked outside the project and
            // never imported. It is left absolute on purpose: carrying it would
            // silently claim the import area has it, and clearing it would lose the
            // file. It is reported instead so the gap is at least known.
            plan.Missing.Add(value);
            return value;
        }

        static string AssetReference(Plan plan, string nameInAssets)
        {
            return SynapsePackageLibrary.FormatReference(plan.Id, "Assets/" + nameInAssets);
        }

        static string CollectFont(Plan plan, string fontName)
        {
            // "Auto" and bundled fonts need no file and stay as written.
            if (fontName == "Auto")
                return fontName;

            if (AppTextRenderFontLibrary.TryGetBundled(fontName, out _))
                return fontName;

            // A font that is not on this machine cannot be part of the package.
            if (!AppTextRenderFontLibrary.TryGetFilePath(fontName, out string path) || !File.Exists(path))
            {
                plan.FontsNotIncluded.Add(fontName);
                return fontName;
            }

            string inPackage = plan.Contents.AddFile("Fonts", path, true);
            // The reference uses the in-package file name without extension, which may differ from
            // the font name.
            string referenceName = Path.GetFileNameWithoutExtension(inPackage);
            return SynapsePackageLibrary.FormatReference(plan.Id, referenceName);
        }

        static bool CollectShaderFx(Plan plan, ShaderFxModule.ShaderFxModuleData data)
        {
            // An old save has no bundle id at all; its moduleID still names the
            // bundle after the "shaderfx." prefix.
            bool isShaderFx = data.moduleID != null && data.moduleID.StartsWith("shaderfx.", System.StringComparison.Ordinal);
            if (string.IsNullOrEmpty(data.bundleId) && isShaderFx)
                data.bundleId = data.moduleID.Substring("shaderfx.".Length);

            if (string.IsNullOrEmpty(data.bundleId) && string.IsNullOrEmpty(data.bundlePath))
                return false;

            string directory = ShaderFxModule.ResolveSavedBundleDirectory(data, out bool resolveFailed);

            if (resolveFailed || string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                plan.Missing.Add("ShaderFx: " + (string.IsNullOrEmpty(data.bundleId) ? data.bundlePath : data.bundleId));
                return false;
            }

            string bundleId = string.IsNullOrEmpty(data.bundleId)
                ? ShaderNodeLibrary.FindBundleId(directory)
                : data.bundleId;

            // A bundle the user added in this project has no id at all, so its folder
            // name is what the package gets.
            if (string.IsNullOrEmpty(bundleId))
            {
                // Trailing separators are trimmed first, otherwise GetFileName would return empty.
                bundleId = Path.GetFileName(directory.TrimEnd('/', '\\'));
            }
            else if (SynapsePackageLibrary.TryStripPackagePrefix(bundleId, out var stripped))
            {
                // A bundle already referenced from a package drops its pkg prefix so it is
                // re-homed under this package's id.
                bundleId = stripped;
            }

            string inPackage = plan.Contents.AddBundle("CustomFx", bundleId, directory);
            data.bundleId = SynapsePackageLibrary.FormatReference(plan.Id, inPackage);
            // The bundle path is cleared so only the package reference identifies the bundle.
            data.bundlePath = string.Empty;

            if (isShaderFx)
                data.moduleID = "shaderfx." + data.bundleId;

            return true;
        }

        // MARK: Absolute paths

        /// <summary>
        /// Finds absolute paths left in the project that were not part of its declared
        /// structure. Nothing fails the export because of them; they are only reported.
        /// </summary>
        static void FindAbsolutePaths(Plan plan)
        {
            var reported = new HashSet<string>(System.StringComparer.Ordinal);
            // Anything already reported as missing is seeded here so it is not listed twice.
            foreach (string path in plan.Missing)
                reported.Add(path);

            foreach (Match match in AbsolutePathPattern.Matches(plan.ProjectJson))
            {
                // Collapse the doubled separators that JSON escaping leaves behind.
                string value = Regex.Replace(match.Value, @"\\+", "\\");

                if (!reported.Add(value))
                    continue;

                plan.AbsolutePathsLeft.Add(value);
                // The report stops at 50 entries; later matches are not checked.
                if (plan.AbsolutePathsLeft.Count >= MaxAbsolutePathsReported)
                    return;
            }
        }

        /// <summary>
        /// The export plan: where everything is going to be written, and the gaps worth
        /// telling the user about. Building this is far cheaper than writing the zip, so
        /// the caller can show the contents and still refuse before writing anything.
        /// </summary>
        public sealed class Plan
        {
            public Plan(string id, string outputPath)
            {
                Id = id;
                OutputPath = outputPath;
            }

            public string Id { get; }
            public string OutputPath { get; }
            public SynapsePackageWriter.Contents Contents { get; } = new SynapsePackageWriter.Contents();

            /// <summary>References that could not be located on this machine. They are
            /// already in the file as written, so this is accountability rather than a
            /// to-do.</summary>
            public List<string> Missing { get; } = new List<string>();

            /// <summary>Fonts the user assigned that are not known to this machine.</summary>
            public List<string> FontsNotIncluded { get; } = new List<string>();

            /// <summary>Whole paths that were not part of the project's declared structure.</summary>
            public List<string> AbsolutePathsLeft { get; } = new List<string>();

            /// <summary>How many on-device references were cleared from the package.</summary>
            public int ClearedLocalReferences { get; internal set; }

            /// <summary>Whether the project holds Apps, which packages do not carry yet.</summary>
            public bool HasApps { get; internal set; }

            public string ProjectJson { get; internal set; }
            public string ManifestJson { get; internal set; }
        }
    }
}
