/*
 * Runs the application's startup. It waits for the UI and edge managers, fills the Template menu
 * and starts preparing sample videos in the background. It then picks one path: crash recovery,
 * autosave restore, an empty project, a template or a configured project file, and finally arms
 * autosave. Templates are read as JSON from files listed by TemplateLibrary, with the serialized
 * fourLayerTemplateJSON as a fallback, and handed to LoadProject. Layers whose cached content path
 * equals the random-sample token are collected before the build. After the build, once the shared
 * sampleVideosReady task completes, each of those layers gets a shuffled installed sample clip.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using SymeVex.Content;
using SymeVex.Layer;
using SymeVex.Serialize;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.Utility{
    public class CreateTemplate : MonoBehaviour{
        [SerializeField] LoadProject loadProject;
        [SerializeField] UIToolkit.MenuBarController menuBarController;
        [SerializeField] UIToolkit.MediaBrowserCacheUtility cacheUtility;
        [SerializeField] LayerStructureManager layerStructureManager;
        /// <summary>
        /// Fallback project JSON, used only when no template file can be read; it goes through the
        /// same JsonUtility parse and loader as the files.
        /// </summary>
        [SerializeField] string fourLayerTemplateJSON;
        /// <summary>
        /// How many frames BuildTemplateMenu polls for the Template menu before giving up, with one
        /// Yield per attempt.
        /// </summary>
        private const int TemplateMenuGraceFrames = 30;

        //ゲーム起動時
        private void Start(){
            // Start cannot await, so the startup sequence is fired off and continues over later
            // frames while Start returns at once.
            RunStartup().Forget();
        }

        // MediaBrowser のサンプル映像を用意する
        private async UniTask EnsureSampleVideos(){
            // Without the cache utility this completes at once, so sampleVideosReady still
            // finishes and AssignRandomSamples later stops on its own null check.
            if (cacheUtility == null){
                Debug.LogWarning("[CreateTemplate] MediaBrowserCacheUtility が未配線のためサンプル映像を配置しません");
                return;
            }

            await cacheUtility.EnsureSampleVideosAsync();
        }

        //起動順序。
        //  1. UIManager / EdgeManager の準備を待つ
        //  2. Templateメニューを作る
        //  3. サンプル映像の用意を始める（ロードと並行で進める）
        //  4. 起動中断検出（前回値を取得し、このセッションの開始を記録）
        //  5. ロード失敗したプロジェクトがある → 選択肢を出す
        //  6. 中断あり かつ autosave あり → 復元するか聞く
        //  7. 設定値から最初の Project を決める（空 / テンプレート / プロジェクト）
        //  8. 自動保存を解禁
        private async UniTaskVoid RunStartup(){
            //UI が立ち上がるまで待つ
            await UIToolkit.UIManager.instance.WaitForInitialize;

            // EdgeManager is optional; when there is no instance, startup does not wait for it.
            if(UIToolkit.EdgeManager.instance!=null){
                await UIToolkit.EdgeManager.instance.WaitForStartupReady;
            }

            //テンプレートメニューを先に作る
            await BuildTemplateMenu();

            //サンプル映像の用意はロードと並行で進め、割り当ての手前で待つ
            sampleVideosReady = EnsureSampleVideos().Preserve();

            //前回のセッションが中断されたか
            bool wasInterrupted = StartupConfig.WasSessionInterrupted();

            //起動中断検出：このセッションの開始を記録する
            StartupConfig.BeginSession();

            //構築が終わるまで autosave を入れたくないので、最後に必ず ArmAutoSave で閉じる
            bool armAutosave = true;

            // The finally block runs on every return below, so autosave is armed after whichever
            // branch ends startup. The catch only clears the flag and rethrows, so a failure
            // leaves autosave unarmed. Branches that call LoadDefaultTemplate return before the
            // template build finishes, because that build is fire-and-forget.
            try{
                //1) 前回ロードに失敗したプロジェクトがあれば選択肢を出す
                if(StartupConfig.TryGetCrashedPath(out string crashedPath)){
                    // The guard is cleared before asking; choosing Open again sets it once more
                    // through LoadStartupProject.
                    StartupConfig.EndLoadGuard();
                    // Returning here skips both the autosave prompt and the configured mode,
                    // whatever the user picks.
                    await ShowRecoveryDialog(crashedPath, Localization.Loc.T("The last attempt to load this project failed."));
                    return;
                }

                //2) 中断があって、自動保存がある → 復元するか聞く
                if(wasInterrupted && !string.IsNullOrEmpty(StartupConfig.LatestAutosavePath())){
                    //復元またはテンプレートで起動したら通常の開始をしない
                    if(await ShowAutosaveRecoveryDialog()){
                        // True means the dialog already restored or loaded something; false (Start
                        // normally) falls through to the configured mode.
                        return;
                    }
                }

                //3) 設定値で分岐
                StartupMode mode = StartupConfig.Mode;

                // Empty mode loads nothing here.
                if(mode == StartupMode.Empty){ //素のプロジェクト
                    return;
                }else if(mode == StartupMode.Template){ //テンプレート
                    LoadDefaultTemplate();
                    return;
                }

                // In project mode the path comes from StartupConfig; a null, empty or missing path
                // falls back to the default template.
                string startupProjectPath = StartupConfig.ResolveStartupPath();
                if(string.IsNullOrEmpty(startupProjectPath) || !System.IO.File.Exists(startupProjectPath)){
                    //ファイルが無いならテンプレートで起動する
                    if(!string.IsNullOrEmpty(startupProjectPath)){
                        // The notice appears only for a non-empty path and is not awaited, so the
                        // template loads while the message is still open.
                        DialogManager.Instance.ShowMessageAsync(Localization.Loc.T("Startup project not found:\n{0}\n\nStarting with the template instead.", startupProjectPath)).Forget();
                    }
                    LoadDefaultTemplate();
                    return;
                }

                // The awaited load includes any recovery dialog, so autosave is armed only after
                // the user has answered it.
                await LoadStartupProject(startupProjectPath);
                return;
            }catch{
                //例外時は autosave を解禁しない
                armAutosave = false;
                throw;
            }finally{
                if(armAutosave){
                    AutoSaveManager.Arm();
                }
            }
        }

        //プロジェクトを最初に上げる（flag → Load → unflag）。失敗したら選択肢を出す
        private async UniTask LoadStartupProject(string path){
            // The guard covers only the load itself and is ended before any recovery dialog, so a
            // retry from that dialog starts a fresh guard.
            StartupConfig.BeginLoadGuard(path);
            bool ok = await loadProject.LoadFromPath(path);
            StartupConfig.EndLoadGuard();

            // Example: if LoadFromPath returns false, the user is offered the template, a retry or
            // turning off auto-open, with the path shown under the reason.
            if(!ok){
                await ShowRecoveryDialog(path, Localization.Loc.T("Could not open the startup project. The file may be corrupted."));
            }
        }

        //ロード失敗時の選択肢（reasonで文言を切り替える）
        private async UniTask ShowRecoveryDialog(string path, string reason){
            // The choices map to indices 0 template, 1 retry and 2 disable auto-open; the message
            // is the reason, a blank line, then the path.
            int result = await DialogManager.Instance.ShowChoicesAsync(
                reason + "\n\n" + path,
                new Vector2(480, 260),
                Localization.Loc.T("Safe start (template)"),
                Localization.Loc.T("Open again"),
                Localization.Loc.T("Disable auto-open")
            );

            switch(result){
                case 1: //もう一度開く
                    // A retry recurses through LoadStartupProject, so this dialog comes back each
                    // time the user picks retry and the load fails again.
                    await LoadStartupProject(path);
                    break;

                case 2: //自動で開くのをやめてテンプレートで起動する
                    // Unlike the default case, this also sets StartupConfig.Mode to Template, the
                    // value RunStartup reads to choose its startup branch.
                    StartupConfig.Mode = StartupMode.Template;
                    LoadDefaultTemplate();
                    break;

                // Index 0, and any other result, loads the default template.
                default:
                    LoadDefaultTemplate();
                    break;
            }
        }

        //起動中断時に自動保存から復元するか聞く
        //戻り値がtrueならmode通りの開始はしない
        private async UniTask<bool> ShowAutosaveRecoveryDialog(){
            // This is read again even though RunStartup already checked it, so the method returns
            // false on its own when no autosave path is available.
            string autosavePath = StartupConfig.LatestAutosavePath();
            if(string.IsNullOrEmpty(autosavePath)){
                return false;
            }

            // The autosave file's local last-write time, shown in the prompt with a 24-hour clock.
            string saveTime = System.IO.File.GetLastWriteTime(autosavePath).ToString("yyyy/MM/dd HH:mm:ss");

            //選択肢の順番が結果と1対1対応
            int result = await DialogManager.Instance.ShowChoicesAsync(
                Localization.Loc.T("SymeVex did not shut down properly last time.\nRestore from the latest autosave?\n\nSaved at: {0}", saveTime),
                new Vector2(480, 260),
                Localization.Loc.T("Restore from autosave"),
                Localization.Loc.T("Start normally"),
                Localization.Loc.T("Start with template")
            );

            // True is returned whenever a restore was tried or a template was chosen, even when
            // the restore failed and the recovery dialog took over, so RunStartup does not then
            // run the configured mode on top of it.
            switch(result){
                case 0: //復元
                    bool ok = await loadProject.LoadFromPath(autosavePath);
                    if(ok){
                        return true;
                    }

                    //読めない
                    await ShowRecoveryDialog(autosavePath, Localization.Loc.T("Could not open the autosave. The file may be corrupted."));
                    return true;

                case 2: //テンプレート
                    LoadDefaultTemplate();
                    return true;

                // Index 1, or any other value, continues with the normal mode-based startup.
                default: //通常起動
                    return false;
            }
        }

        //Templateメニューを作る。メニューが見つかるまで数フレーム待つ
        private async UniTask BuildTemplateMenu(){
            // Missing menu wiring only logs a warning; startup goes on without template items.
            if(menuBarController == null){
                Debug.LogWarning("[CreateTemplate] MenuBarController が未配線のため Template メニューを作れません");
                return;
            }

            UIToolkit.MenuBar.Menu menu = null;
            // Polls once per frame, up to 30 times; for example, a menu that appears on the third
            // call is used at once with no further waiting.
            for(int i = 0; i < TemplateMenuGraceFrames; i++){
                menu = menuBarController.GetTemplateMenu();
                if(menu != null){
                    break;
                }

                await UniTask.Yield();
            }

            // After 30 misses the menu stays unbuilt, but startup continues.
            if(menu == null){
                Debug.LogWarning("[CreateTemplate] メニューバーに \"Template\" メニューがありません（MenuData に空のメニューが必要）");
                return;
            }

            // Entries come in TemplateLibrary order, built-in first, and become menu items in that
            // order.
            List<TemplateLibrary.Entry> entries = TemplateLibrary.Enumerate();
            if(entries.Count == 0){
                Debug.LogWarning("[CreateTemplate] テンプレートが0件です: " + TemplateLibrary.BuiltInFolder);
                return;
            }

            foreach(TemplateLibrary.Entry entry in entries){
                TemplateLibrary.Entry captured = entry;
                // Each item starts a confirm-and-load for its own entry without awaiting it, so
                // the menu callback returns immediately.
                menu.AddItem(captured.DisplayName, () => { LoadTemplateFromMenu(captured).Forget(); });
            }

            //サンプル映像の再インストール項目
            if(cacheUtility != null){
                // The separator and the reinstall item are added after the templates, and only
                // when the cache utility is wired.
                menu.AddSeparator();
                menu.AddItem(Localization.Loc.T("Reinstall Sample Clips"), () => { cacheUtility.ReinstallSampleVideos(); });
            }
        }

        //メニューで選ばれたテンプレートを読み込む。今のものは消えてよいか確認する
        private async UniTaskVoid LoadTemplateFromMenu(TemplateLibrary.Entry entry){
            // A No answer leaves the current project untouched.
            bool isOk = await DialogManager.Instance.ShowYesNoAsync(
                Localization.Loc.T("Load template \"{0}\"?\nUnsaved changes will be lost.", entry.DisplayName),
                new Vector2(360, 300)
            );

            if(!isOk){
                return;
            }

            // Only a failure to find or parse the file is reported here; a true result means the
            // file parsed and the build was started.
            if(!TryLoadTemplateFile(entry.FilePath)){
                await DialogManager.Instance.ShowMessageAsync(Localization.Loc.T("Could not open the template:\n{0}", entry.FilePath));
            }
        }


        //---------------------------------------------


        //既定のテンプレートを読み込む。読めなければ同梱テンプレートにする
        private void LoadDefaultTemplate(){
            // The default is the first enumerated entry; if there is none, or it cannot be read,
            // the embedded JSON is used instead.
            if(TemplateLibrary.TryGetDefault(out TemplateLibrary.Entry defaultEntry) && TryLoadTemplateFile(defaultEntry.FilePath)){
                return;
            }

            LoadEmbeddedTemplate();
        }

        //テンプレートファイルを開く。読めなければfalseを返す
        private bool TryLoadTemplateFile(string path){
            // A missing file returns false without throwing, which leaves the fallback to the
            // caller.
            if(string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)){
                Debug.LogWarning("[CreateTemplate] テンプレートが見つかりません: " + path);
                return false;
            }

            ProjectInformation projectInfo;
            // Only IOException and ArgumentException become false; other exceptions from reading
            // or parsing propagate to the caller.
            try{
                projectInfo = JsonUtility.FromJson<ProjectInformation>(System.IO.File.ReadAllText(path));
            }catch (System.IO.IOException exception){
                Debug.LogError($"[CreateTemplate] テンプレートを読めません: {path}\n{exception}");
                return false;
            }catch (System.ArgumentException exception){  //JSONが壊れている
                Debug.LogError($"[CreateTemplate] テンプレートのJSONが壊れています: {path}\n{exception}");
                return false;
            }

            if(projectInfo == null){
                Debug.LogError("[CreateTemplate] テンプレートの内容が空です: " + path);
                return false;
            }

            // Returning true means parsing succeeded; the project build then runs asynchronously,
            // and its outcome is not reported back.
            LoadProjectInformation(projectInfo);
            return true;
        }

        //テンプレートファイルが消えた・読めないときの同梱テンプレート
        private void LoadEmbeddedTemplate(){
            Debug.LogWarning("[CreateTemplate] テンプレートファイルを読めないため同梱テンプレートで起動します");
            // Because this goes through the same loader as the files, random-sample layers in the
            // embedded JSON also get clips.
            LoadProjectInformation(JsonUtility.FromJson<ProjectInformation>(fourLayerTemplateJSON));
        }

        //ランダム枠の目印を持つレイヤーのguidを集める（グループの子も辿る）
        private List<string> CollectRandomSampleLayerGuids(ProjectInformation projectInfo){
            // Returns an empty list when the project or its layer-structure data is absent, so
            // callers only need to check Count.
            var guids = new List<string>();
            var roots = projectInfo?.layerStructureInfomation?.layerDataJsonList;

            if(roots == null){
                return guids;
            }

            CollectRandomSampleLayerGuids(roots, guids);
            return guids;
        }

        private void CollectRandomSampleLayerGuids(List<string> layerJsonList, List<string> guids){
            if(layerJsonList == null){
                return;
            }

            foreach(string layerJson in layerJsonList){
                if(string.IsNullOrEmpty(layerJson)){
                    continue;
                }

                //子を持つグループは子を再帰的に辿る
                Layer.GroupLayer.GroupLayerData groupData = JsonUtility.FromJson<Layer.GroupLayer.GroupLayerData>(layerJson);
                // Each entry is parsed first as group data. A group with children is descended
                // into and is never collected itself. A childless group or a plain layer is parsed
                // again as LayerData.
                if(groupData != null && groupData.childrenLayerDataJson != null && groupData.childrenLayerDataJson.Count > 0){
                    CollectRandomSampleLayerGuids(groupData.childrenLayerDataJson, guids);
                    continue;
                }

                Layer.Layer.LayerData layerData = JsonUtility.FromJson<Layer.Layer.LayerData>(layerJson);

                // A layer qualifies only if it has a non-empty guid and its cached content path
                // equals TemplateLibrary.RandomSampleToken.
                if(layerData != null && !string.IsNullOrEmpty(layerData.guid) && layerData.currentContentDataCachePath == TemplateLibrary.RandomSampleToken){
                    //ライブソース（NDI/Spout/Node）が設定されたレイヤーの目印は無視する
                    if(layerData.isPlaySpout || layerData.isPlayNode || layerData.isPlayNDI){
                        Debug.LogWarning("[CreateTemplate] ライブソースが設定されたレイヤーにランダム枠の目印があります（目印を無視）: " + layerData.layerName);
                    }else{
                        // Guids are added depth-first, so a group's children come before the
                        // group's later siblings.
                        guids.Add(layerData.guid);
                    }
                }
            }
        }

        //サンプル映像の用意を待ち、シャッフルしたサンプルをランダム枠のレイヤーへ割り当てる
        private async UniTask AssignRandomSamples(List<string> layerGuids){
            // Both references are needed: one supplies the samples and the other turns guids into
            // layers.
            if(cacheUtility == null || layerStructureManager == null){
                Debug.LogWarning("[CreateTemplate] 依存が未配線のためサンプルのランダム割り当てを行いません");
                return;
            }

            // Waits for the background sample preparation. Preserve lets every template load await
            // the same task, and until RunStartup sets it the field holds an already completed
            // task.
            await sampleVideosReady;

            List<PolymorphicContentData> samples = cacheUtility.GetInstalledSampleContents();

            if(samples.Count == 0){
                Debug.LogWarning("[CreateTemplate] 使えるサンプル映像が無いため、ランダム枠は空のままにします");
                return;
            }

            // Shuffling on each call gives every template load a fresh random order.
            Shuffle(samples);

            //リストが足りなければ順に使い回す
            for(int i = 0; i < layerGuids.Count; i++){
                // Example with 5 guids and 2 samples: sample indices 0,1,0,1,0. A guid that does
                // not resolve to an IContentAssignTarget is skipped but still uses up its index.
                if(layerStructureManager.FindLayerFromID(layerGuids[i]) is IContentAssignTarget target){
                    target.AssignContent(samples[i % samples.Count]);
                }
            }
        }

        /// <summary>
        /// In-place Fisher–Yates shuffle. Random.Range with int bounds excludes the maximum, so i +
        /// 1 lets j equal i and an element can stay where it is.
        /// </summary>
        private static void Shuffle(List<PolymorphicContentData> contents){
            for(int i = contents.Count - 1; i > 0; i--){
                int j = UnityEngine.Random.Range(0, i + 1);
                (contents[i], contents[j]) = (contents[j], contents[i]);
            }
        }

        private void LoadProjectInformation(ProjectInformation projectInfo){
            // Discards the task so synchronous callers return at once; neither the build result
            // nor the sample assignment is reported back.
            LoadProjectInformationAsync(projectInfo).Forget();
        }

        private async UniTaskVoid LoadProjectInformationAsync(ProjectInformation projectInfo){
            //ランダム枠はロード前のデータから集める
            List<string> randomSampleLayerGuids = CollectRandomSampleLayerGuids(projectInfo);

            // Sample assignment waits until the project has been created successfully, and is
            // skipped entirely when no layer carries the token.
            if(!await loadProject.CreateProjectFromProjectInfo(projectInfo, false) || randomSampleLayerGuids.Count == 0){
                return;
            }

            await AssignRandomSamples(randomSampleLayerGuids);
        }

        /// <summary>
        /// Set by RunStartup and awaited by AssignRandomSamples.
        /// </summary>
        private UniTask sampleVideosReady = UniTask.CompletedTask; //サンプル映像の用意のタスク（RunStartupで作る）
    }
}
