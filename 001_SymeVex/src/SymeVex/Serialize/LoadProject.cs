/*
 * Rebuilds the whole running session from a saved project file, which is either picked in a file
 * dialog or given as a path at startup. A file picked in the dialog may be a package archive. It
 * is inspected, confirmed by the user, extracted on a worker thread and rescanned, and its entry
 * project path then replaces the picked path. Both routes parse the JSON into a
 * ProjectInformation, keep it in loadedProjectInformation and pass it to
 * CreateProjectFromProjectInfo. That method stops running apps and wipes the current project
 * through ResetCurrentProject, then restores settings, layers, mapper data, browsers, node
 * projects, layer targets, tempo, window placements and apps, in that order.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Cysharp.Threading.Tasks;
using Crosstales.FB;
using SymeVex.UIToolkit;
using UnityEngine.UIElements;
using SymeVex.Layer;
using SymeVex.UIToolkit.NativeWindow;
using SymeVex.Content;
using SymeVex.ModularSystemV2;
using SymeVex.Mapper;

namespace SymeVex.Serialize
{
    /// <summary>
    /// Most of the serialized references below are dereferenced without a null check while loading,
    /// so they must be assigned in the inspector before any load runs.
    /// </summary>
    public class LoadProject : MonoBehaviour
    {
        [SerializeField] LoadLayerStructure loadLayerStructure;
        [SerializeField] GlobalSettingViewUIToolkit globalSettingView;
        [SerializeField] EdgeManager edgeManager;
        [SerializeField] ControlPanelManager cntrolPanelManager;
        [SerializeField] MasterOutput masterOutput;

        [SerializeField] ContentsBrowserManager contentsBrowserManager;
        [SerializeField] ContentsBrowserFactory contentsBrowserFactory;
        [SerializeField] GlobalTempo globalTempo;
        [SerializeField] GlobalTempoViewUIToolkit globalTempoView;
        [SerializeField] OSCManager oscManager;
        [SerializeField] PreviewViewUIToolkit previewViewUIToolkit;
        [SerializeField] DMXSimulationWindow dmxWindow;
        [SerializeField] LayerHierarchyViewManager layerHierarchyViewManager;
        [SerializeField] OSCMonitorViewManager oscMonitorViewManager;

        /// <summary>
        /// These two references are used only by ResetCurrentProject, which walks the layer tree
        /// and deletes each layer.
        /// </summary>
        [Header("Reset")]
        [SerializeField] LayerStructureManager layerStructureManager;
        [SerializeField] LayerDeleter layerDeleter;

        /// <summary>
        /// Holds the last parsed project. It is overwritten before the rebuild starts, so after a
        /// failed rebuild it still holds the data that failed.
        /// </summary>
        [Header("RunTime")]
        [SerializeField] private ProjectInformation loadedProjectInformation = new ProjectInformation();

        /// <summary>
        /// UIのボタンから呼び出し用
        /// </summary>
        public void LoadProjectFromButton()
        {
            // Only opens the dialog. The load itself continues in onOpenFilesComplete once the
            // user picks a file or cancels.
            LoadProjectJson();
        }

        /// <summary>
        /// 「プロジェクト（.synapse）またはパッケージ（.synapsepackage）」を読み込む。
        /// ダイアログはパッケージだけに絞ると1ファイルでも隠れているため絞らない
        /// （レイヤー読み込みと同じ置き場の利用者が同じ操作で上がれるようにする）。
        /// </summary>
        void LoadProjectJson()
        {
            // The handler is attached just before the dialog opens and detached at the start of
            // the callback, so one dialog run leads to one load.
            FileBrowser.Instance.OnOpenFilesComplete += new FileBrowser.OpenFilesComplete(onOpenFilesComplete);
            // Each extension constant has its leading dot trimmed before it is passed as a filter.
            // The list covers packages, normal projects and projects saved without the node part.
            FileBrowser.Instance.OpenSingleFileAsync("Open file", "", "", new string[]
            {
        Content.SynapsePackageImporter.Extension.TrimStart('.'),
        ProjectSaver.Extension.TrimStart('.'),
        ProjectSaver.ExtensionWithoutNode.TrimStart('.'),
            });
        }

        /// <summary>
        /// プロジェクトを開くダイアログから呼ばれる。
        /// パッケージならプロジェクトとして読む前に *取り込み済みにする*。
        /// </summary>
        private async void onOpenFilesComplete(bool selected, string singleFile, string[] files)
        {
            // The path comes from the browser's CurrentOpenSingleFile, not from the callback
            // arguments. A null or empty value is treated as a cancel and nothing is loaded.
            var path = FileBrowser.Instance.CurrentOpenSingleFile;
            Debug.Log(path);
            FileBrowser.Instance.OnOpenFilesComplete -= new FileBrowser.OpenFilesComplete(onOpenFilesComplete);

            if (string.IsNullOrEmpty(path))
            {
                Debug.Log("LoadCancel");
                return;
            }

            // パッケージ（.synapsepackage）なら、プロジェクトらしく見せる前に
            // *取り込む*。読み替えてその場で読む方式は、差し替えたい素材が
            // パッケージの中にあると総入れ替え前なので別のファイルを掴んでいた。
            if (Content.SynapsePackageImporter.IsPackageFile(path))
            {
                // ImportPackage returns the installed entry project path, or null if the user
                // declined or the import failed. On null the load stops here, and any failure
                // dialog has already been shown inside ImportPackage.
                path = await ImportPackage(path);
                if (path == null) return;
            }

            {
                ProjectInformation parsed;
                try
                {
                    // Read errors and parse errors are caught together, logged and shown in a
                    // dialog. A parse that yields null still reaches CreateProjectFromProjectInfo,
                    // which returns false, so the failure dialog below is shown.
                    parsed = JsonUtility.FromJson<ProjectInformation>(File.ReadAllText(path));
                }
                catch (Exception e)
                {
                    Debug.LogError($"[LoadProject] Failed to read '{path}': {e}");
                    DialogManager.Instance.ShowMessageAsync(Localization.Loc.T("Could not open file:\n{0}", path)).Forget();
                    return;
                }
                loadedProjectInformation = parsed;
                Debug.Log("ProjectInfoVer is" + loadedProjectInformation?.projectVersion);

                if (await CreateProjectFromProjectInfo(loadedProjectInformation))
                {
                    // Only a successful rebuild updates LastOpenedPath. For a package this is the
                    // extracted entry project, not the archive the user picked.
                    StartupConfig.LastOpenedPath = path;
                }
                else
                {
                    DialogManager.Instance.ShowMessageAsync(Localization.Loc.T("Failed to load project:\n{0}", path)).Forget();
                }
            }
        }

        /// <summary>
        /// パッケージを読む前に見せる確認。入っていれば、
        /// id ではなくファイルの中身の署名まで見る。
        /// 同じ id でも別頒布の版かもしれず、黙って上書きすると
        /// 元の持ち主の編集が消えてしまうため。
        /// 戻り値は *取り込んだプロジェクトのパス*（取りやめたなら null）。
        /// </summary>
        private async UniTask<string> ImportPackage(string archivePath)
        {
            var dialogs = DialogManager.Instance;
            // TryInspect builds an extraction plan without extracting anything. On failure its
            // error text is shown and null is returned, so nothing is loaded.
            if (!Content.SynapsePackageImporter.TryInspect(archivePath,
                    out Content.SynapsePackageImporter.Plan plan, out string error))
            {
                DialogManager.Instance.ShowMessageAsync(Localization.Loc.T("Could not open package:\n{0}", error)).Forget();
                return null;
            }

            // 入っていて中身も同じなら、確認もやり直しもせずそのままにする。
            if (!plan.SameAsInstalled)
            {
                // This block is skipped entirely when the installed copy already matches, and the
                // existing entry is reused. Size is shown in megabytes with one decimal, for
                // example 5,242,880 bytes / 1,048,576 = 5.0, formatted as "5.0".
                var mb = (plan.InstalledBytes / (1024f * 1024f)).ToString("0.0");

                // When IsInstalled is true (same id, different contents), the message warns that
                // edits inside the installed package will be lost. Otherwise it asks about a first
                // import and also names the target directory.
                string message = plan.IsInstalled
                    ? Localization.Loc.T("Package \"{0}\" is already imported, but this file has different contents.\nReplace it? Changes made inside the imported package will be lost.\n\n{1} files, {2} MB",
                        plan.Id, plan.FileCount, mb)
                    : Localization.Loc.T("Import package \"{0}\"?\n\n{1} files, {2} MB\nExtracted to: {3}",
                        plan.Id, plan.FileCount, mb, plan.TargetDirectory);

                // 展開しない項目は、暗黙でいるよりここに見せる
                // （制作者とは違う誰かの中身を抜くとき、黙って抜くのが一番不正直）。
                if (plan.Ignored.Count > 0)
                {
                    var shown = new List<string>();
                    // Only the first five ignored entries go into the dialog. For example, seven
                    // ignored entries give five names, then "…", and a header count of 7. The full
                    // list goes only to the log.
                    for (int i = 0; i < plan.Ignored.Count && i < 5; i++) shown.Add(plan.Ignored[i]);
                    if (plan.Ignored.Count > 5) shown.Add("…");
                    message += "\n\n" + Localization.Loc.T("Not imported ({0}):\n{1}", plan.Ignored.Count, string.Join("\n", shown));

                    // 全件はログに残す。
                    Debug.Log($"[SynapsePackage] '{plan.Id}' の展開しない項目 {plan.Ignored.Count} 件:\n{string.Join("\n", plan.Ignored)}");
                }

                // Declining returns null, so the caller stops without touching the current
                // project.
                if (!await dialogs.ShowYesNoAsync(message, new Vector2(480, 380)))
                    return null;

                // The loading overlay covers only the extraction. The finally block hides it even
                // if TryExtract throws.
                DialogManager.ShowLoading("Importing package");
                bool extracted;
                try
                {
                    // Extraction runs on a thread-pool thread, so the main thread keeps drawing
                    // the loading overlay while files are written.
                    extracted = await UniTask.RunOnThreadPool(() => Content.SynapsePackageImporter.TryExtract(plan));
                }
                finally { DialogManager.HideLoading(); }

                // A false result from TryExtract is reported with the archive path. The library is
                // then not rescanned and the load stops.
                if (!extracted)
                {
                    DialogManager.Instance.ShowMessageAsync(Localization.Loc.T("Could not import package:\n{0}", archivePath)).Forget();
                    return null;
                }

                // パッケージ自身が自分を見つけて読み直すと、取り込んだのとは
                // *別の実行フォルダ* を読んでしまい、アセットだけ新しくて
                // ナビゲーション等の中身が空になっていた。明示的に更新する。
                Content.SynapsePackageLibrary.Rescan();
            }

            // This point is reached after a fresh import and also when the installed copy already
            // matched. The library must know the plan's Id and its entry file must exist on disk.
            // Otherwise the dialog names the entry file name that was expected.
            if (!Content.SynapsePackageLibrary.TryGet(plan.Id, out var item)
                || !File.Exists(item.EntryPath))
            {
                Debug.LogError($"[SynapsePackage] 取り込み済みの '{plan.Id}' に入口のプロジェクトが無い");
                DialogManager.Instance.ShowMessageAsync(Localization.Loc.T("The imported package has no project file ({0}).",
                    Content.SynapsePackageLibrary.EntryFileName(plan.Id))).Forget();
                return null;
            }

            // The returned path points into the extracted install, and this path is what the
            // caller parses and records.
            return item.EntryPath;
        }

        /// <summary>
        /// Load an .synapse project directly from disk (no browser dialog).
        /// Returns true on success. Used by the startup path/arg/file-association
        /// load and kept tolerant of "file not found".
        /// </summary>
        public async UniTask<bool> LoadFromPath(string path)
        {
            // Unlike the dialog route, a missing file only logs a warning and returns false. No
            // dialog is shown.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Debug.LogWarning($"[LoadProject] Startup project not found: {path}");
                return false;
            }

            ProjectInformation parsed;
            try
            {
                parsed = JsonUtility.FromJson<ProjectInformation>(File.ReadAllText(path));
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[LoadProject] Failed to read '{path}': {e}");
                return false;
            }
            // A null parse returns before any teardown, so the current project is left as it was.
            if (parsed == null) return false;

            loadedProjectInformation = parsed;
            return await CreateProjectFromProjectInfo(parsed);
        }

        /// <summary>
        /// ProjectInformationをもとに再構築するメソッド
        /// </summary>
        /// <param name="projectInformation"></param>
        /// <returns></returns>
        public async UniTask<bool> CreateProjectFromProjectInfo(ProjectInformation projectInformation, bool importLegacySystemSettings = true)
        {
            // ファイル読み込み中は全画面ローディング表示
            DialogManager.ShowLoading("Loading project");
            // History suppression and the loading overlay are undone in the finally block on every
            // exit, including the null return and any exception. That block ends suppression,
            // resets the history baseline and hides the overlay.
            LayerHistory.instance?.BeginSuppress();
            try
            {
                // The null check sits inside the try, so the finally block still hides the overlay
                // and ends suppression.
                if (projectInformation == null)
                {
                    Debug.LogError("[LoadProject] ProjectInformation is null");
                    return false;
                }

                // パッケージのプロジェクトなら、束ねた素材を指していたパスを
                // *取り込んだ場所の* パスへ読み替える。そのままでは無いファイルを
                // 指したままで、修正したアセットが画面に出ていなかった。
                // 実行フォルダに置いたプロジェクトでは何もしない。
                SynapsePackagePaths.ResolveReferences(projectInformation);

                // 旧プロジェクトで起動しているアプリ（と子プロセス）を、
                // 新しいプロジェクトを読む前に終了させる。残すと旧プロジェクトの
                // 入力でこのプロジェクトが動き、起動しているアプリもこのプロジェクトの
                // IDになるため書き換えたい相手を見失っていた。
                if (SynapseApps.SynapseAppRuntime.Instance != null)
                    await SynapseApps.SynapseAppRuntime.Instance.StopAllInstancesAsync();

                // プロジェクトファイルを読み込む際に既存のデータを消去
                ResetCurrentProject();
                // ResetCurrentProject removes browser components with Object.Destroy, which Unity
                // defers to the end of the frame. Waiting one frame lets them go before new
                // browsers are created.
                await UniTask.DelayFrame(1);

                // Global settings are applied before anything is built. Legacy OSC and MIDI-input
                // settings are imported only when importLegacySystemSettings is true, which is the
                // default.
                globalSettingView.SetSettingsData(projectInformation.globalSettingData);
                // ウィンドウ/MIDI 入力の無効設定は *システム* 設定。
                // プロジェクトから1回だけ読み込み、以後はシステムで管理する。
                if (importLegacySystemSettings)
                    ImportLegacySystemSettingsOnce(projectInformation);


                // 前提条件レイヤーの生成
                var layerStructureInfomation = projectInformation.layerStructureInfomation;
                // Layers are created from the saved structure, and two frames pass before the
                // mapper data and browsers are applied.
                loadLayerStructure.CreateLayersFromLayerStructureInfomation(layerStructureInfomation);
                await UniTask.DelayFrame(2);

                // SyNTHESIA のトリガーマッピング設定を復元
                SynapseMapperManager.instance?.ApplyLoadedData(projectInformation.synapseMapperData);

                // コンテンツブラウザPresetsの適応
                var contentsBrowserPresets = projectInformation.contentsBrowserPresets;
                // Browsers pinned to one layer are only recorded here. Their targets are resolved
                // after node projects load, using the view paired with its saved GUID.
                var pendingFixedTargets = new List<(MediaBrowserView view, string guid)>();
                foreach (var contentsBrowserPreset in contentsBrowserPresets)
                {
                    // Each preset creates a new browser. Position is applied to the window's
                    // parent and size to the window itself, and only x and y of pos are used.
                    var contentsBrowser = contentsBrowserFactory.Create();

                    // 座標
                    contentsBrowser.window.parent.style.left = contentsBrowserPreset.pos.x;
                    contentsBrowser.window.parent.style.top = contentsBrowserPreset.pos.y;
                    // サイズ
                    contentsBrowser.window.style.width = contentsBrowserPreset.size.x;
                    contentsBrowser.window.style.height = contentsBrowserPreset.size.y;

                    // MIDIデータ
                    contentsBrowser.SetMidiData(contentsBrowserPreset.midiData);

                    // レイヤー割当は配置の後でないと戻せない。ブラウザ側が
                    // 生成済みのレイヤー数で広げたりへらしたりするため、
                    // 固定していると広げた分を無断で消していた
                    if (contentsBrowserPreset.isTargetAnyLayer)
                    {
                        pendingFixedTargets.Add((contentsBrowser, contentsBrowserPreset.targetLayerGUID));
                    }

                    //ネイティブウインドウとして呼び戻す
                    if (contentsBrowserPreset.detached)
                    {
                        Window win = contentsBrowser.window;
                        // Saved native coordinates are truncated to ints, so a stored x of 120.7
                        // becomes 120.
                        RectInt rect = new RectInt((int)contentsBrowserPreset.nativePos.x, (int)contentsBrowserPreset.nativePos.y,
                            (int)contentsBrowserPreset.nativeSize.x, (int)contentsBrowserPreset.nativeSize.y);
                        bool onTop = contentsBrowserPreset.alwaysOnTop;
                        // The window, rect and on-top flag are copied into locals for the closure.
                        // Re-detaching is scheduled on the window's UI scheduler 150 ms later
                        // rather than done at once.
                        win.schedule.Execute(() =>
                        {
                            WindowDetachManager.instance?.RestoreDetached(win, rect, onTop);
                        }).ExecuteLater(150);
                    }
                }

                // ノードプロジェクトの適応（任意で含まれる。無いプロジェクトは素通り）
                if (projectInformation.isIncludeNodeProject)
                {
                    // 旧プロジェクトのアダプターを消してから上書きする。プロジェクトID衝突で _2 ができるのを防ぐ
                    edgeManager?.ProjectManager?.DeleteAllProjects();
                    // The load is awaited, so every node project exists before the pinned layer
                    // targets below are resolved.
                    await edgeManager.NodeProjectSerializer.LoadNodeProjects(projectInformation.nodeProjectInformationList);
                }

                // レイヤーと配線がそろってから、&Core コンテンツの RT を再配線する
                // （配線前に呼ぶと &Core ノードが「解除」を検知して RT を作り替える）。
                foreach (var pending in pendingFixedTargets)
                {
                    var view = pending.view;
                    // GUIDs that the registry cannot find are skipped with no message, and the
                    // browser keeps its target from creation.
                    var target = ContentTargetRegistry.FindById(pending.guid);
                    if (target != null)
                        view.layerSelector.SetFixedTarget(target);
                }

                // Global Tempo wind
                globalTempo.SetupGlobalTempoWindowInfo(projectInformation.globalTempoWindowInfomation);

                // プレビュー・DMX simulator・Layer Structure ウィンドウ位置を復元
                // BaseValueのみ復元させて、開いたり閉じたりさせたくない
                var windowDatas = projectInformation.windowDatas;
                // Window data is matched by position: 0 preview, 1 DMX simulator, 2 layer
                // hierarchy, 3 OSC monitor, 4 global tempo, 5 mapper window. A list of three
                // entries restores the first three windows, and the mapper window receives null.
                if (windowDatas != null)
                {
                    if (windowDatas.Count > 0) previewViewUIToolkit.Content.window.SetWindowData(windowDatas[0]);
                    if (windowDatas.Count > 1) dmxWindow.Content.window.SetWindowData(windowDatas[1]);
                    if (windowDatas.Count > 2) layerHierarchyViewManager.Content.window.SetWindowData(windowDatas[2]);
                    if (windowDatas.Count > 3) oscMonitorViewManager.Content.window.SetWindowData(windowDatas[3]);
                    if (windowDatas.Count > 4) globalTempoView.Content.window.SetWindowData(windowDatas[4]);
                    SynapseMapperWindow.instance?.ApplyWindowData(windowDatas.Count > 5 ? windowDatas[5] : null);
                }

                // アプリケーション起動
                var appDatas = projectInformation.appInstanceDatas;
                // Apps are restored last, and only when the saved list is non-empty. Ensure() is
                // used here, while the stop step at the start only runs if Instance already
                // exists.
                if (appDatas != null && appDatas.Count > 0)
                {
                    await SynapseApps.SynapseAppRuntime.Ensure().RestoreFromSave(appDatas);
                }

                // True means every step ran. An exception from any step still passes through the
                // finally block and then reaches the caller.
                return true;
            }
            finally
            {
                LayerHistory.instance?.EndSuppress();
                LayerHistory.instance?.ResetBaseline();
                DialogManager.HideLoading();
            }
        }

        private void ImportLegacySystemSettingsOnce(ProjectInformation projectInformation)
        {
            var system = SystemSettings.Values;
            // The import happens only once per system. The flag is set only when something
            // actually changed, so a project with neither OSC data nor disabled MIDI inputs leaves
            // the import open for a later project.
            if (system.importedFromProject) return;

            bool changed = false;
            // The OSC result is OR-ed into changed, so an OSC change alone is enough to mark the
            // import as done.
            changed |= oscManager.SetOSCManagerData(projectInformation.oscManagerData);
            var disabled = projectInformation.globalSettingData?.disabledMidiInputs;
            if (disabled != null && disabled.Count > 0)
            {
                // A new list is built from the project's list, so later edits to the project data
                // do not alter the system settings.
                system.disabledMidiInputs = new List<string>(disabled);
                RtMidiMultiDevice.instance?.SetDisabledInputDevices(disabled);
                changed = true;
            }
            if (changed)
            {
                system.importedFromProject = true;
                SystemSettings.Save();
            }
        }

        /// <summary>
        /// 現在のプロジェクトのデータを削除する
        /// </summary>
        public void ResetCurrentProject()
        {
            // The teardown order is: dock detached windows, clear mapper data and its window
            // placement, then replace all node projects with a single "Default" one.
            WindowDetachManager.instance?.DockAllDetached();
            SynapseMapperManager.instance?.ApplyLoadedData(new Mapper.SynapseMapperData());
            SynapseMapperWindow.instance?.ApplyWindowData(null);

            edgeManager?.ProjectManager?.DeleteAllProjects();
            edgeManager?.ProjectManager?.CreateNewProject("Default");

            // Layer tree
            for (int i = layerStructureManager.LayerTree.Count - 1; i >= 0; i--)
            {
                // Iterating from the last index keeps the remaining indices valid if deleting a
                // layer shrinks the list. The browser loop below follows the same pattern.
                var layer = layerStructureManager.LayerTree[i];
                layerDeleter.DeleteLayer(layer);
            }

            //ContentsBrowserManager
            for (int i = contentsBrowserManager.MediaBrowserViewList.Count - 1; i >= 0; i--)
            {
                var mediaBrowserView = contentsBrowserManager.MediaBrowserViewList[i];
                // Each browser's window is destroyed through UIManager by its id, and then the
                // view component itself is destroyed.
                UIManager.instance.DestroyWindow(mediaBrowserView.window.WindowId);
                UnityEngine.Object.Destroy(mediaBrowserView);
            }

            // コントロールパネル
            if (edgeManager != null && cntrolPanelManager != null)
                cntrolPanelManager.ClearAllPanels();
            // ウィジェット
            edgeManager?.WidgetPanelManager?.ClearAllPanels();

            // 旧プロジェクトのコマンドを掴んだままにしない
            Command.CommandManager.Instance.ResetHistory();
        }
    }

    // BrowserのPresetとして保存する型を定義する
    [Serializable]
    public class ContentsBrowserPreset
    {
        /// <summary>
        /// Only x and y are read on load: x becomes the parent's left and y its top.
        /// </summary>
        public Vector3 pos;
        public Vector2 size;
        /// <summary>
        /// When this is true, targetLayerGUID is looked up in the content target registry after
        /// layers and node projects are loaded.
        /// </summary>
        public bool isTargetAnyLayer; // 任意レイヤーに固定されているか
        public string targetLayerGUID;

        // MIDIデータ
        public MediaBrowserMidiData midiData;

        // Detach 状態（ネイティブウインドウとして別ウインドウにある場合に保存）
        public bool detached;
        /// <summary>
        /// Native position and size are read only when detached is true, and only their x and y,
        /// truncated to ints.
        /// </summary>
        public Vector3 nativePos;
        public Vector3 nativeSize;
        public bool alwaysOnTop;
    }

    // BrowserのPresetとして保存する型を定義する
    [Serializable]
    public class SpoutBrowserPreset
    {
        public Vector3 pos;
        public Vector2 size;
        public bool isTargetAnyLayer; // 任意レイヤーに固定されているか
        public string targetLayerGUID;
    }

    // ProjectInformationはjsonの保存変のため、
    // 0.0.3以下だったプロジェクトファイルの対応BaseValue
    //・globalTempoWindowInfomationのNullはBaseValueを作る必要がある
    [Serializable]
    public class ProjectInformation
    {
        /// <summary>
        /// During load the version is only written to the log.
        /// </summary>
        public ProjectVersion projectVersion;

        // ノードエディター（アダプター・接続線）を含むか。
        // このフィールドの前に保存されたプロジェクトは false になり、アダプター/接続線を復元しない
        public bool isIncludeNodeProject;

        public GlobalSettingViewUIToolkit.SettingsData globalSettingData;
        public LayerStructureInfomation layerStructureInfomation;
        public List<UIToolkit.NodeProjectInformation> nodeProjectInformationList = new List<UIToolkit.NodeProjectInformation>();
        public List<ContentsBrowserPreset> contentsBrowserPresets = new List<ContentsBrowserPreset>();
        /// <summary>
        /// The entries are positional, so the order of windows when saving must match the index
        /// mapping used when loading.
        /// </summary>
        public List<Window.WindowData> windowDatas = new List<Window.WindowData>();
        public GlobalTempoWindowInfomation globalTempoWindowInfomation = new GlobalTempoWindowInfomation();
        public List<SpoutBrowserPreset> spoutBrowserPresets = new List<SpoutBrowserPreset>();
        /// <summary>
        /// Read only by the one-time legacy import into system settings.
        /// </summary>
        public OSCManager.OSCManagerData oscManagerData = new OSCManager.OSCManagerData();
        /// <summary>
        /// Apps are restored from this list after everything else, and only if it has entries.
        /// </summary>
        public List<SynapseApps.AppInstanceData> appInstanceDatas = new List<SynapseApps.AppInstanceData>();

        // SyNTHESIAモード: mapper が束ねるトリガー起点とコンテンツの割り当て
        // （無いプロジェクトは空のまま復元される）
        public Mapper.SynapseMapperData synapseMapperData = new Mapper.SynapseMapperData();
    }
}
