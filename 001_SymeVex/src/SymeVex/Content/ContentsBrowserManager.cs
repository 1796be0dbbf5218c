/*
 * Imports files dropped from outside the app into the virtual file system and keeps the registered
 * media browser views in step with it. Start builds the dropped-content processor and subscribes
 * to the external drop handler. A drop on a layer imports into a fixed folder and assigns the
 * first resolvable item to that layer; any other drop resolves a destination folder from the
 * browsers. Both paths run the processor, merge the results into the VFS and refresh every
 * registered browser, with the shared progress overlay shown around the work. It also answers
 * layer reveal requests through the active browser, and keeps a per-index MIDI data list that is
 * saved on removal and reapplied on add or replace.
 */
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using Cysharp.Threading.Tasks;
using SymeVex.Content.FFmpeg;

namespace SymeVex.Content
{
    /// <summary>
    /// コンテンツブラウザマネージャー（UI Toolkit版）
    /// UI Toolkitコンポーネントを管理し、コンテンツのドロップ処理を行う
    /// </summary>
    public class ContentsBrowserManager : MonoBehaviour
    {
        //メイン
        [SerializeField] private List<MediaBrowserView> mediaBrowserViewList = new List<MediaBrowserView>();
        /// <summary>
        /// Set through NotifyBrowserActivated and used only while it is still in
        /// mediaBrowserViewList, so a removed browser falls back to the first entry.
        /// </summary>
        private MediaBrowserView activeBrowser;

        // MIDI用データ保存
        [SerializeField] private List<MediaBrowserMidiData> midiDataList = new List<MediaBrowserMidiData>();

        [SerializeField] private ContentDataStorage contentDataStorage;
        [SerializeField] private ShaderThumbnailFactory shaderThumbnailFactory;
        [SerializeField] private ExternalDragDropHandler externalDropHandler;
        /// <summary>
        /// Used for folder lookup and creation before import and for merging results afterward. It
        /// also resolves imported names to content and is handed to the semantic index in Awake.
        /// </summary>
        [SerializeField] private VirtualFileSystem.VirtualFileSystemManager vfsManager;
        /// <summary>
        /// May be left empty in the inspector; ResolveLayerStructureManager then looks it up in the
        /// scene and caches it here.
        /// </summary>
        [SerializeField] private Layer.LayerStructureManager layerStructureManager;
        /// <summary>Layer へのドロップ時のインポート先フォルダ（未存在なら自動作成）。</summary>
        private const string LayerDropFolderName = "Temp";

        /// <summary>
        /// Created in Start before the drop handler is subscribed, so every drop delivered through
        /// that subscription finds a processor.
        /// </summary>
        private SymeVex.Content.FFmpeg.DroppedContentProcessor processor;
        
        /// <summary>登録済み MediaBrowserView の一覧。</summary>
        public List<MediaBrowserView> MediaBrowserViewList => mediaBrowserViewList;

        /// <summary>
        /// インポート進捗インジケータ（オーバーレイ UI）のシングルトン参照。
        /// </summary>
        private ImportProgressIndicator importIndicator =>
            ImportProgressIndicator.Instance;

        /// <summary>
        /// ドロップされたファイルを処理する。イベントハンドラから fire-and-forget で呼ばれるため async void。
        /// </summary>
        /// <param name="paths">ドロップされたファイルパスの配列</param>
        /// <param name="folderName">インポート先フォルダ名（未指定時は先頭フォルダ）</param>
        public async void ProcessDroppedFiles(string[] paths, string folderName)
        {
            // folderNameが空または指定されたフォルダが存在しない場合、デフォルトフォルダを作成
            if (string.IsNullOrEmpty(folderName))
            {
                // A null name skips the existence check below and is passed to the processor as
                // is.
                folderName = null; // DroppedContentProcessorで先頭フォルダにフォールバック
            }
            else if (vfsManager.FindFolderByName(folderName) == null)
            {
                // フォルダが存在しない場合、先頭フォルダを使用
                var folders = vfsManager.VFS.folders;
                // With no folders at all, a folder named Default is created and used. Otherwise an
                // unknown name is replaced by the first folder's name, e.g. a drop naming 'Clips'
                // when only 'A' and 'B' exist imports into 'A'.
                if (folders.Count == 0)
                {
                    folderName = "Default";
                    vfsManager.CreateFolder(folderName);
                    Debug.Log("[ContentsBrowserManager] Created default folder");
                }
                else
                {
                    folderName = folders[0].name;
                }
            }

            Debug.Log($"[ContentsBrowserManager] Processing {paths.Length} files to folder: {folderName ?? "default"}");

            // インポート（サムネイル含む）中は画面前面に進捗オーバーレイを表示
            importIndicator?.BeginImport();
            // BeginImport and EndImport are paired through finally, so the overlay is cleared even
            // when processing or the VFS update throws.
            try
            {
                // Processing finishes before the merge, so the browsers refresh only after every
                // dropped path has been handled.
                var result = await processor.ProcessAsync(paths, folderName);
                await CompleteDroppedFilesProcessing(result);
            }
            finally
            {
                importIndicator?.EndImport();
            }
        }

        /// <summary>
        /// Layer へのドロップ処理。インポート先を <see cref="LayerDropFolderName"/> に固定し、
        /// 取り込み完了後、<paramref name="layerId"/> の Layer へ最初のコンテンツを割り当てる。
        /// </summary>
        /// <param name="paths">ドロップされたファイルパス</param>
        /// <param name="layerId">対象レイヤーの ID</param>
        /// <param name="feedbackElement">インポート中表示の対象要素（null 可）</param>
        private async void ProcessDroppedFilesForLayer(string[] paths, string layerId, VisualElement feedbackElement)
        {
            // インポート先フォルダを自動作成
            if (vfsManager.FindFolderByName(LayerDropFolderName) == null)
            {
                // The layer path always imports into the Temp folder, creating it on first use,
                // instead of a folder chosen from the browsers.
                vfsManager.CreateFolder(LayerDropFolderName);
                Debug.Log("[ContentsBrowserManager] Created layer-drop folder: Temp");
            }

            // The element's importing state is cleared in the finally block after the overlay
            // ends, so both indicators reset on success, skip or exception.
            LayerDropTarget.SetImporting(feedbackElement, true);
            importIndicator?.BeginImport();
            try
            {
                var result = await processor.ProcessAsync(paths, LayerDropFolderName);
                await CompleteDroppedFilesProcessing(result);

                var imported = result?.ImportedUniqueNames;
                // With nothing imported the layer keeps its current content, and the return still
                // runs the finally block.
                if (imported == null || imported.Count == 0)
                {
                    Debug.LogWarning("[ContentsBrowserManager] Layer drop: no files imported (all skipped); skip assignment");
                    return;
                }

                // Assignment comes after CompleteDroppedFilesProcessing because
                // AssignFirstContentToLayer resolves names through vfsManager.GetContent, which
                // needs the merged contents.
                AssignFirstContentToLayer(imported, layerId);
            }
            finally
            {
                importIndicator?.EndImport();
                LayerDropTarget.SetImporting(feedbackElement, false);
            }
        }

        /// <summary>
        /// <paramref name="importedUniqueNames"/> の先頭から、VFS に解決可能なコンテンツを
        /// <paramref name="layerId"/> の割り当て先へ割り当てる。
        /// 空の名前・解決できないエントリはスキップして次候補へ。
        /// </summary>
        private void AssignFirstContentToLayer(IReadOnlyList<string> importedUniqueNames, string layerId)
        {
            // The id is looked up in the content target registry, not the layer manager. An id
            // that is not registered there leaves the files imported but unassigned.
            IContentAssignTarget target = ContentTargetRegistry.FindById(layerId);
            if (target == null)
            {
                Debug.LogWarning($"[ContentsBrowserManager] Layer drop: target '{layerId}' is not an assignable content target; imported only");
                return;
            }

            // Scans in import order and stops at the first name that resolves. E.g. names ['',
            // 'x', 'y'] where 'x' is not in the VFS assign 'y' and ignore the rest.
            foreach (var uniqueName in importedUniqueNames)
            {
                if (string.IsNullOrEmpty(uniqueName)) continue;

                var content = vfsManager.GetContent(uniqueName);

                if (content == null) continue;

                // 最初に解決できたコンテンツのみ割り当てる
                target.AssignContent(content);
                Debug.Log($"[ContentsBrowserManager] Layer drop: assigned '{uniqueName}' to target '{layerId}'");
                return;
            }

            // Reached only when every name was empty or could not be resolved.
            Debug.LogWarning("[ContentsBrowserManager] Layer drop: imported content not resolvable; skip assignment");
        }

        /// <summary>
        /// レイヤー管理 MonoBehaviour を解決する。inspector で設定された <see cref="layerStructureManager"/> を
        /// 優先しつつ、未設定ならシーンから Find する。
        /// </summary>
        private Layer.LayerStructureManager ResolveLayerStructureManager()
        {
            // The scene search runs only while the field is null; the result is cached so later
            // reveals skip it.
            if (layerStructureManager == null)
            {
                layerStructureManager = Object.FindObjectOfType<Layer.LayerStructureManager>();
            }
            return layerStructureManager;
        }

        /// <summary>
        /// Semantic index setup runs in Awake, before Start wires up drops, and needs vfsManager
        /// assigned in the inspector.
        /// </summary>
        private void Awake()
        {
            InitializeSemanticIndex();
        }

        private void Start()
        {
            // 初期化
            processor = new SymeVex.Content.FFmpeg.DroppedContentProcessor(contentDataStorage, shaderThumbnailFactory);
            // Progress is forwarded to the overlay; the null-conditional skips reporting when no
            // indicator instance exists.
            processor.OnProgressUpdated += progress => importIndicator?.ReportProgress(progress);

            // 外部ドロップイベントを購読
            externalDropHandler.OnFilesDropped += (target, paths) =>
            {
                // Layer のドロップ先なら対象レイヤーへ割当
                if (LayerDropTarget.TryResolve(target, out var layerId, out var feedbackElement))
                {
                    // Layer drops take precedence, so folder resolution is skipped entirely. The
                    // async void method is started without being awaited.
                    ProcessDroppedFilesForLayer(paths, layerId, feedbackElement);
                    return;
                }

                // 各ブラウザのフォルダコントローラでドロップ先のフォルダ名を特定する（最初に解決できたものを使う）
                string folderName = null;
                // Null browsers and browsers without a folder controller are skipped; the first
                // controller that recognises the target wins.
                foreach (var browser in mediaBrowserViewList)
                {
                    if (browser?.FolderController != null &&
                        browser.FolderController.TryResolveFolderName(target, out var resolved))
                    {
                        folderName = resolved;
                        break;
                    }
                }
                
                // フォールバック: ドロップ先を含むブラウザの現在のフォルダ
                if (folderName == null)
                {
                    // Only when no controller claimed the target does the browser containing it
                    // supply its current folder. If none contains it, folderName stays null and
                    // the processor chooses.
                    var browser = FindBrowserByDropTarget(target);
                    folderName = browser?.GetCurrentFolderName();
                }

                Debug.Log($"[ContentsBrowserManager] Drop to folder: {folderName ?? "default"}");
                ProcessDroppedFiles(paths, folderName);
            };

            // Layer ヘッダ「Reveal in Browser」要求
            LayerRevealBus.RevealFolderRequested += OnRevealFolderRequested;

            // 保存された MIDI データを復元
            RestoreMidiData();
        }

        private void OnDestroy()
        {
            // Detaches from the static bus so a destroyed manager is not called on later reveal
            // requests.
            LayerRevealBus.RevealFolderRequested -= OnRevealFolderRequested;
        }

        /// <summary>
        /// MediaBrowserView 側から「自分がユーザによりアクティブ化された」ことを通知される。
        /// reveal のターゲットブラウザ解決（<see cref="ResolveActiveBrowser"/>）に使用する。
        /// </summary>
        public void NotifyBrowserActivated(MediaBrowserView browser)
        {
            // No membership check here; ResolveActiveBrowser checks that the browser is still
            // registered when it is used.
            activeBrowser = browser;
        }

        /// <summary>
        /// reveal 要求のターゲットブラウザを解決する。
        /// 最優先: ユーザが最後にアクティブ化したブラウザ（<see cref="NotifyBrowserActivated"/> で更新）。
        /// フォールバック: 登録順で先頭の MediaBrowserView。
        /// </summary>
        private MediaBrowserView ResolveActiveBrowser()
        {
            // A stale browser removed through Remove is ignored, e.g. after removing the last
            // activated view the reveal targets mediaBrowserViewList[0].
            if (activeBrowser != null && mediaBrowserViewList.Contains(activeBrowser))
            {
                return activeBrowser;
            }

            // Null when no browsers are registered, which OnRevealFolderRequested logs before
            // stopping.
            return mediaBrowserViewList.Count > 0 ? mediaBrowserViewList[0] : null;
        }

        /// <summary>
        /// Layer ヘッダ「Reveal in Browser」要求の処理本体。
        /// 1. Layer を解決して CurrentContent を取り出す
        /// 2. ターゲット MediaBrowserView を解決
        /// 3. <see cref="MediaBrowserView.TryRevealContent"/> でコンテンツを表示する
        /// 失敗時はログのみ。
        /// </summary>
        private void OnRevealFolderRequested(string layerId)
        {
            // 1. Layer を解決（LayerStructureManager 経由）
            var layerStructureManagerComp = ResolveLayerStructureManager();
            // These early returns are silent; only the no-content, no-browser and not-found cases
            // log.
            if (layerStructureManagerComp == null)
            {
                return;
            }

            var layerObject = layerStructureManagerComp.FindLayerFromID(layerId);
            // Only a Layer.Layer carries CurrentContent, so any other object returned for the id
            // ends the request.
            if (!(layerObject is Layer.Layer layer))
            {
                return;
            }

            // 2. CurrentContent を取り出す
            var content = layer.CurrentContent;
            if (content == null)
            {
                Debug.Log($"[ContentsBrowserManager] Reveal: layer has no current content");
                return;
            }

            // 3. ターゲットブラウザを解決
            var browser = ResolveActiveBrowser();
            if (browser == null)
            {
                Debug.Log($"[ContentsBrowserManager] Reveal: no MediaBrowser open");
                return;
            }

            // 4. 表示を試みる
            if (!browser.TryRevealContent(content))
            {
                Debug.Log($"[ContentsBrowserManager] Reveal: could not locate '{content.uniqueName}' in any folder/source");
            }
        }

        /// <summary>
        /// セマンティックインデックス初期化を行う
        /// </summary>
        private void InitializeSemanticIndex()
        {
            // すでにインスタンスが存在する場合、生成をスキップする
            if (SymeVex.SemanticSearch.SemanticIndexManager.Instance != null)
            {
                // Only one SemanticIndexManager is created; a later manager finds the existing
                // instance and leaves it as is.
                return;
            }

            // VirtualFileSystemManagerが設定されていない場合はスキップ
            if (vfsManager == null)
            {
                Debug.LogWarning("[ContentsBrowserManager] vfsManager missing; skipping SemanticIndexManager init");
                return;
            }

            // SemanticIndexManagerを作成して初期化
            var indexManagerObj = new GameObject("SemanticIndexManager");
            // Keeps the index object alive across scene loads, independent of this manager's
            // lifetime.
            DontDestroyOnLoad(indexManagerObj);
            var indexManager = indexManagerObj.AddComponent<SymeVex.SemanticSearch.SemanticIndexManager>();
            // Initialize receives the VFS manager, which is why the null check above must come
            // first.
            indexManager.Initialize(vfsManager);
        }

        /// <summary>
        /// 処理結果を VFS に反映し、登録済みブラウザを更新する
        /// </summary>
        /// <param name="result">処理が完了したコンテンツの結果</param>
        private async UniTask CompleteDroppedFilesProcessing(DroppedContentProcessResult result)
        {
            // UIに通知するための待機
            await UniTask.Yield();

            // 新規分をマージし、インポート先フォルダに登録する
            vfsManager.MergeContentsIncremental(result.ProducedContents);
            // Merging first lets EnsureContentsInFolder place contents that the merge has just
            // added.
            vfsManager.EnsureContentsInFolder(result.ImportedUniqueNames, result.TargetFolder);
            
            // 登録済みMediaBrowserViewを再構築（フォルダ設定が適用される）
            foreach (var contentsBrowser in mediaBrowserViewList)
            {
                // Yields before each rebuild, so refreshes of several browsers are spread over
                // player loop iterations instead of running back to back.
                await UniTask.Yield();
                contentsBrowser.RefreshView();
            }
        }

        /// <summary>
        /// ドロップ先を含む MediaBrowserView を登録順に探索し、最初に見つかったブラウザを返す。
        /// </summary>
        private MediaBrowserView FindBrowserByDropTarget(VisualElement dropTarget)
        {
            foreach (var browser in mediaBrowserViewList)
            {
                // When more than one browser contains the element, registration order decides.
                if (browser.ContainsDropTarget(dropTarget))
                {
                    return browser;
                }
            }
            return null;
        }

        /// <summary>
        /// 登録済みMediaBrowserViewを追加、保存済みMIDIデータも復元
        /// </summary>
        /// <param name="contentsBrowser">登録するMediaBrowserViewインスタンス</param>
        public void Add(MediaBrowserView contentsBrowser)
        {
            // インデックスを事前に確定（Add後は末尾インデックスになるため）
            var index = mediaBrowserViewList.Count;
            // The index captured before Add is the new view's slot. A view added third, at index
            // 2, receives midiDataList[2] if that entry exists and is non-null.
            mediaBrowserViewList.Add(contentsBrowser);

            // 保存済みデータがあれば復元
            if (index < midiDataList.Count && midiDataList[index] != null)
            {
                contentsBrowser.SetMidiData(midiDataList[index]);
            }
        }

        /// <summary>
        /// 登録済みMediaBrowserViewを除外、MIDIデータを保存
        /// </summary>
        /// <param name="contentsBrowser">除外するMediaBrowserViewインスタンス</param>
        public void Remove(MediaBrowserView contentsBrowser)
        {
            // The index is taken before removal because SaveMidiDataAt reads the view from
            // mediaBrowserViewList at that index.
            var index = mediaBrowserViewList.IndexOf(contentsBrowser);
            if (index >= 0)
            {
                // 削除前にMIDIデータを保存
                SaveMidiDataAt(index);
            }

            // Removing an unregistered view changes nothing, and the save above was skipped for it
            // as well.
            mediaBrowserViewList.Remove(contentsBrowser);
        }

        /// <summary>
        /// すべてのMediaBrowserViewのMIDIデータを手動保存
        /// </summary>
        public void SaveAllMidiData()
        {
            // The list is rebuilt from scratch: entries beyond the current browser count are
            // dropped, leaving exactly one entry per registered browser.
            midiDataList.Clear();
            foreach (var browser in mediaBrowserViewList)
            {
                var data = browser.GetMidiData();
                midiDataList.Add(data);
            }
            Debug.Log($"[ContentsBrowserManager] Saved MIDI data for {midiDataList.Count} browsers");
        }

        /// <summary>
        /// 指定インデックスのMIDIデータを保存
        /// </summary>
        private void SaveMidiDataAt(int index)
        {
            // Out-of-range indices are ignored. Otherwise the list is padded with nulls, e.g.
            // saving index 3 into a list of length 1 appends three nulls and then overwrites index
            // 3.
            if (index >= 0 && index < mediaBrowserViewList.Count)
            {
                // リストを必要な長さまで拡張
                while (midiDataList.Count <= index)
                {
                    midiDataList.Add(null);
                }
                midiDataList[index] = mediaBrowserViewList[index].GetMidiData();
            }
        }

        /// <summary>
        /// すべてのMediaBrowserViewのMIDIデータを復元
        /// </summary>
        private void RestoreMidiData()
        {
            // Applies entries pairwise up to the shorter list; a null entry leaves its browser
            // untouched.
            for (int i = 0; i < mediaBrowserViewList.Count && i < midiDataList.Count; i++)
            {
                if (midiDataList[i] != null)
                {
                    mediaBrowserViewList[i].SetMidiData(midiDataList[i]);
                }
            }
            // The logged count is the number of pairs visited, including null entries that were
            // not applied.
            Debug.Log($"[ContentsBrowserManager] Restored MIDI data for {Mathf.Min(mediaBrowserViewList.Count, midiDataList.Count)} browsers");
        }

        /// <summary>
        /// MIDIデータリストを取得（プロジェクト保存用）
        /// </summary>
        public List<MediaBrowserMidiData> GetMidiDataList()
        {
            // Rebuilds the list from the live browsers first, then returns the manager's own list
            // instance.
            SaveAllMidiData();
            return midiDataList;
        }

        /// <summary>
        /// MIDIデータリストを設定（プロジェクト読み込み用）
        /// </summary>
        public void SetMidiDataList(List<MediaBrowserMidiData> dataList)
        {
            // A null argument becomes an empty list, so restore applies nothing; a given list is
            // stored as is.
            midiDataList = dataList ?? new List<MediaBrowserMidiData>();
            RestoreMidiData();
        }
    }
}
