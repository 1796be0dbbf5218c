/*
 * Gathers the live state of the running project into the serialized ProjectInformation and writes
 * it out as JSON, either as a plain project file or as a package. A plain save builds the JSON
 * first, parks it in resultJson, then opens an asynchronous save dialog; the completion handler
 * writes that parked string. Export builds the same JSON with node projects included and lets
 * SynapsePackageExporter plan the package. It then asks the user to confirm against a list of what
 * is carried and what is missing, and writes the zip on a worker thread. Both flows use the file
 * browser's OnSaveFileComplete event, and each handler detaches itself on its first call.
 */
using System.Collections.Generic;
using System.IO;
using Crosstales.Common.Util;
using Crosstales.FB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SymeVex.Content;
using SymeVex.Layer;
using SymeVex.ModularSystemV2;
using SymeVex.Mapper;
using SymeVex.SynapseApps;
using SymeVex.UIToolkit;
using SymeVex.UIToolkit.NativeWindow;
using UnityEngine;

namespace SymeVex.Serialize
{
    public class SaveProject : MonoBehaviour
    {
        /// <summary>
        /// Filled only by SaveJsonFile and read by the completion handler; the local of the same
        /// name in Save shadows it and is passed along explicitly.
        /// </summary>
        string resultJson;
        [SerializeField] ProjectInformation projectInformation;
        [SerializeField] ProjectVersion thiProjectVersion;
        [SerializeField] GlobalSettingViewUIToolkit globalSettingView;
        [SerializeField] SaveLayerStructure saveLayerStructure;
        [SerializeField] EdgeManager edgeManager;
        [SerializeField] ContentsBrowserManager contentsBrowserManager;
        [SerializeField] MasterOutput masterOutput;
        [SerializeField] GlobalTempo globalTempo;
        [SerializeField] GlobalTempoViewUIToolkit globalTempoView;
        [SerializeField] OSCManager oscManager;
        [SerializeField] PreviewViewUIToolkit previewViewUIToolkit;
        [SerializeField] DMXSimulationWindow dmxWindow;
        [SerializeField] LayerHierarchyViewManager layerHierarchyViewManager;
        [SerializeField] OSCMonitorViewManager oscMonitorViewManager;

        public void SaveProjectFromButton()
        {
            Save(true);
        }

        public void SaveWithOutNodeProjectFromButton()
        {
            Save(false);
        }

        void Save(bool isIncludeNodeProject)
        {
            var resultJson = BuildProjectJson(isIncludeNodeProject);
            SaveJsonFile(resultJson, isIncludeNodeProject);
        }

        /// <summary>
        /// Mutates the serialized projectInformation field in place and returns JsonUtility output.
        /// Every list is replaced with a new one, so building twice does not accumulate entries
        /// from the previous build.
        /// </summary>
        public string BuildProjectJson(bool isIncludeNodeProject)
        {
            projectInformation.projectVersion = thiProjectVersion;
            projectInformation.globalSettingData = globalSettingView.GetSettingsData();
            projectInformation.layerStructureInfomation = saveLayerStructure.SerializeLayerStructure();
            // Stored in the data itself, alongside the different file extension SaveJsonFile
            // offers for each choice.
            projectInformation.isIncludeNodeProject = isIncludeNodeProject;

            projectInformation.nodeProjectInformationList = new List<UIToolkit.NodeProjectInformation>();
            foreach (var project in edgeManager.ProjectManager.Projects)
            {
                // Null entries in the manager's project list are skipped rather than serialized.
                if (project == null)
                    continue;

                // App scope projects are a saved App's working copy. Inlining them
                // would delete the App from the saved project and lose stateful nodes.
                if (project.IsAppScope || project.parentProject != null)
                    continue;

                var projectInfo = edgeManager.NodeProjectSerializer.SerializeProject(project);
                projectInformation.nodeProjectInformationList.Add(projectInfo);
            }

            projectInformation.contentsBrowserPresets = new List<ContentsBrowserPreset>();
            foreach (var browserView in contentsBrowserManager.MediaBrowserViewList)
            {
                var preset = new ContentsBrowserPreset();
                // Position is read from the window's parent element, while size comes from the
                // window element itself.
                var pos = new Vector2(browserView.window.parent.resolvedStyle.left, browserView.window.parent.resolvedStyle.top);
                var size = new Vector2(browserView.window.resolvedStyle.width, browserView.window.resolvedStyle.height);
                preset.pos = pos;
                preset.size = size;
                preset.midiData = browserView.GetMidiData();

                // Without a detach manager the preset keeps its default detach fields; the native
                // rect and always-on-top flag are written only for a detached window.
                var windowManager = WindowDetachManager.instance;
                if (windowManager != null)
                {
                    bool detached;
                    RectInt nativeRect;
                    bool alwaysOnTop;
                    windowManager.GetDetachState(
                        browserView.window,
                        out detached,
                        out nativeRect,
                        out alwaysOnTop
                    );

                    preset.detached = detached;
                    if (detached)
                    {
                        preset.nativePos = new Vector3(nativeRect.x, nativeRect.y, 0f);
                        preset.nativeSize = new Vector3(nativeRect.width, nativeRect.height, 0f);
                        preset.alwaysOnTop = alwaysOnTop;
                    }
                }

                var fixedTarget = browserView.layerSelector.fixedTarget;
                // fixedTarget == null alone is a plain reference check, which a destroyed Unity
                // object passes; the cast to UnityEngine.Object uses Unity's overloaded == that
                // reports destroyed objects as null, so a dead layer is saved as no target.
                bool isDestroyedTarget = !ReferenceEquals(fixedTarget as UnityEngine.Object, null) &&
                                         (fixedTarget as UnityEngine.Object) == null;
                if (fixedTarget == null || isDestroyedTarget)
                {
                    // No target is stored as false with an empty GUID, never a stale id.
                    preset.isTargetAnyLayer = false;
                    preset.targetLayerGUID = "";
                }
                else
                {
                    preset.isTargetAnyLayer = true;
                    preset.targetLayerGUID = fixedTarget.ContentTargetId;
                }

                projectInformation.contentsBrowserPresets.Add(preset);
            }

            // Each window is identified in this list only by its position, so the order of these
            // additions is part of the saved layout.
            projectInformation.windowDatas = new List<SymeVex.UIToolkit.Window.WindowData>();
            projectInformation.windowDatas.Add(previewViewUIToolkit.Content.window.GetWindowData());
            projectInformation.windowDatas.Add(dmxWindow.Content.window.GetWindowData());
            projectInformation.windowDatas.Add(layerHierarchyViewManager.Content.window.GetWindowData());
            projectInformation.windowDatas.Add(oscMonitorViewManager.Content.window.GetWindowData());
            projectInformation.windowDatas.Add(globalTempoView.Content.window.GetWindowData());
            // Always save the matrix mapper state — the window must reappear
            // exactly as the user left it (open or closed).
            projectInformation.windowDatas.Add(SynapseMapperWindow.instance != null
                ? SynapseMapperWindow.instance.GetWindowDataForSave()
                : new SymeVex.UIToolkit.Window.WindowData());

            projectInformation.globalTempoWindowInfomation = globalTempo.GetGlobalTempoWindowInfo();
            // Each missing singleton falls back to an empty value, so these fields are never null
            // in the JSON.
            projectInformation.appInstanceDatas = SynapseAppRuntime.Instance != null
                ? SynapseAppRuntime.Instance.SnapshotForSave()
                : new List<AppInstanceData>();
            projectInformation.synapseMapperData = SynapseMapperManager.instance != null
                ? SynapseMapperManager.instance.SnapshotForSave()
                : new SynapseMapperData();

            // Applied to projectInformation just before serializing;
            // SynapsePackageExporter.Prepare reverses it with ResolveReferences before walking the
            // data.
            SynapsePackagePaths.MakeReferences(projectInformation);

            return JsonUtility.ToJson(projectInformation);
        }

        public void ExportPackageFromButton()
        {
            // Subscribed before the dialog opens so the completion cannot arrive with no handler
            // attached.
            Singleton<FileBrowser>.Instance.OnSaveFileComplete += OnExportPathChosen;

            // The package id is the file name, so the browser suggests "<id>.synapsepackage".
            Singleton<FileBrowser>.Instance.SaveFileAsync(
                "Export package", "", "package", new[] {SynapsePackageImporter.Extension.TrimStart('.')}
            );
        }

        void OnExportPathChosen(bool selected, string file)
        {
            // Detached first, because SaveJsonFile listens on the same event and a leftover export
            // handler would fire on a later plain save.
            Singleton<FileBrowser>.Instance.OnSaveFileComplete -= OnExportPathChosen;

            // The chosen path comes from CurrentSaveFile rather than the callback arguments; empty
            // means the dialog was cancelled.
            string path = Singleton<FileBrowser>.Instance.CurrentSaveFile;
            if (string.IsNullOrEmpty(path))
                return;

            // ExportPackage returns UniTaskVoid, so Forget starts it without awaiting it here.
            ExportPackage(path).Forget();
        }

        async Cysharp.Threading.Tasks.UniTaskVoid ExportPackage(string path)
        {
            var dialogs = DialogManager.Instance;

            // The browser may omit the extension.
            if (!SynapsePackageImporter.IsPackageFile(path))
                path += SynapsePackageImporter.Extension;

            // The id is the bare file name, so ".../my-show.synapsepackage" gives "my-show"; an
            // invalid id stops the export before any JSON is built.
            string id = System.IO.Path.GetFileNameWithoutExtension(path);
            if (!SynapsePackageLibrary.IsValidId(id))
            {
                await dialogs.ShowMessageAsync(Localization.Loc.T(
                    "The file name becomes the package ID, so it can only use letters, digits and hyphens (and not a Windows device name such as CON or NUL):\n{0}", id));
                return;
            }

            // Packages always carry node projects, whatever the last plain save used.
            string projectJson = BuildProjectJson(true);
            var plan = SynapsePackageExporter.Prepare(projectJson, id, path);

            string message = Localization.Loc.T(
                "Export package \"{0}\"?\n{1} files, {2}", id, plan.Contents.FileCount, FormatSize(plan.Contents.TotalBytes));
            // The dialog shows the full contents list, so the user can refuse before anything is
            // written to disk.
            bool confirmed = await dialogs.ShowYesNoAsync(
                message, new Vector2(680f, 600f), BuildExportList(plan)
            );
            if (!confirmed)
                return;

            // The finally block hides the loading dialog even when writing throws.
            DialogManager.ShowLoading("Exporting package");
            bool ok;
            try
            {
                // Passing true resumes on the original context after the worker finishes, so the
                // dialogs below run on the main thread.
                ok = await Cysharp.Threading.Tasks.UniTask.RunOnThreadPool(
                    () => SynapsePackageExporter.TryWrite(plan),
                    true
                );
            }
            finally
            {
                DialogManager.HideLoading();
            }

            string summary = ok
                ? Localization.Loc.T("Package exported:\n{0}", path)
                : Localization.Loc.T("Could not export package:\n{0}", path);
            await dialogs.ShowMessageAsync(summary);
        }

        // Why and what was not carried. Missing entries are already in the file as
        // written, so the list is accountability rather than a to-do.
        static DialogListView BuildExportList(SynapsePackageExporter.Plan plan)
        {
            var list = new DialogListView();

            // One heading per top-level folder, so the size reads per area and a
            // missing font reads apart from a missing shader bundle.
            var groups = new List<string>();
            // The dictionary only finds a group's list; the separate groups list keeps headings in
            // the order each group first appears.
            var byGroup = new Dictionary<string, List<SynapsePackageWriter.Entry>>();
            foreach (var entry in plan.Contents.Entries)
            {
                int slash = entry.PackagePath.IndexOf('/');
                // "Fonts/Foo.ttf" gives group "Fonts"; a path with no slash falls into the
                // empty-named group.
                string group = slash < 0 ? string.Empty : entry.PackagePath.Substring(0, slash);

                if (!byGroup.TryGetValue(group, out var entries))
                {
                    entries = new List<SynapsePackageWriter.Entry>();
                    byGroup[group] = entries;
                    groups.Add(group);
                }
                entries.Add(entry);
            }

            foreach (string group in groups)
            {
                var entries = byGroup[group];
                list.AddHeading($"{group} ({entries.Count})");

                foreach (var entry in entries)
                {
                    // Strips the group name and its slash, so "Fonts/Foo.ttf" is listed as
                    // "Foo.ttf".
                    string name = entry.PackagePath.Substring(group.Length + 1);
                    list.AddRow(name, FormatSize(entry.Bytes), entry.SourcePath);
                }
            }

            AddExcluded(list, Localization.Loc.T("Not found, so not included"), plan.Missing);
            AddExcluded(list, Localization.Loc.T("Fonts that could not be included"), plan.FontsNotIncluded);
            AddExcluded(list, Localization.Loc.T("Absolute paths left in the project"), plan.AbsolutePathsLeft);

            // One shared heading appears only when at least one unsupported item applies.
            if (plan.ClearedLocalReferences > 0 || plan.HasApps)
            {
                list.AddHeading(Localization.Loc.T("Not supported yet"));
                if (plan.ClearedLocalReferences > 0)
                    list.AddRow(Localization.Loc.T("Layer clips are not included yet ({0} cleared in the package).", plan.ClearedLocalReferences));
                if (plan.HasApps)
                    list.AddRow(Localization.Loc.T("Apps are not included in packages."));
            }

            return list;
        }

        static void AddExcluded(DialogListView list, string heading, List<string> entries)
        {
            // An empty list adds nothing, not even its heading.
            if (entries.Count == 0)
                return;

            list.AddHeading($"{heading} ({entries.Count})");
            foreach (string entry in entries)
                list.AddRow(entry);
        }

        static string FormatSize(long bytes)
        {
            // Below 1 MiB the value is rounded up to whole KB: 1500 bytes gives 1.46, shown as 2
            // KB, and 0 bytes shows 0 KB. 5,000,000 bytes shows 4.8 MB; larger sizes use GB with
            // two decimals.
            if (bytes < 1024L * 1024)
                return $"{Mathf.CeilToInt(bytes / 1024f)} KB";
            if (bytes < 1024L * 1024 * 1024)
                return $"{bytes / (1024f * 1024):0.0} MB";
            return $"{bytes / (1024f * 1024 * 1024):0.00} GB";
        }

        void SaveJsonFile(string jsonfile, bool isIncludeNodeProject)
        {
            // The JSON is parked in the field because it is only written once the asynchronous
            // dialog completes.
            Singleton<FileBrowser>.Instance.OnSaveFileComplete += onLayerPresetFileComplete;
            resultJson = jsonfile;
            if (isIncludeNodeProject)
            {
                // The offered extension differs between a save with node projects and one without.
                Singleton<FileBrowser>.Instance.SaveFileAsync("Save file", "", "preset", new[] {"synapse"});
                return;
            }

            Singleton<FileBrowser>.Instance.SaveFileAsync("Save file", "", "preset", new[] {"synapseWithoutNode"});
        }

        void onLayerPresetFileComplete(bool selected, string file)
        {
            // Detached on first completion so a later export or save does not also run this
            // handler.
            Singleton<FileBrowser>.Instance.OnSaveFileComplete -= onLayerPresetFileComplete;

            string path = Singleton<FileBrowser>.Instance.CurrentSaveFile;
            Debug.Log(path);
            if (string.IsNullOrEmpty(path))
            {
                Debug.Log("SaveCancel");
                return;
            }

            // Opened with append false, so an existing file at the path is overwritten.
            TextWriter writer = new StreamWriter(path, false);
            Debug.Log("aiueo" + resultJson);
            writer.Write(resultJson);
            writer.Flush();
            writer.Close();
            // Recorded only after the write, so the LastOpened startup mode resolves to this file.
            StartupConfig.LastOpenedPath = path;
        }
    }
}
