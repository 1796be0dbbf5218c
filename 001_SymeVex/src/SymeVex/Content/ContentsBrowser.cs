/*
 * Builds a content browser window. Init wires up the reload, layer dropdown and delete controls
 * and fills the dropdown from the layer list. It then starts an async pass that creates one toggle
 * and one hidden thumbnail panel for each content group in the storage. Every entry point checks
 * the shared isReloading and isShowingContents flags, so reloads, layer changes and list refreshes
 * are ignored while a build is running, and the buttons are disabled until it ends. Reload tears
 * down the built UI and rebuilds it a frame later, and OnDestroy runs the same teardown.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using SymeVex.Layer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UniRx;
using UnityEngine.EventSystems;

namespace SymeVex.Content
{
    public class ContentsBrowser : MonoBehaviour, IPointerEnterHandler
    {
        [SerializeField] private GameObject contentGroupTogglePrefab;
        [SerializeField] private Transform contentGroupToggleParent;
        /// <summary>
        /// Group toggles created by ShowContents, kept so CleanupUI can destroy them.
        /// </summary>
        [SerializeField] private List<GameObject> toggleObjects = new List<GameObject>();
        [SerializeField] private GameObject thumButtonParentPrefab;
        [SerializeField] private Transform thumButtonParentParent;
        [SerializeField] private GameObject thumButtonPrefab;
        /// <summary>
        /// Holds both the group panels and every thumbnail button, temp ones included, so one
        /// cleanup pass destroys them all.
        /// </summary>
        [SerializeField] private List<GameObject> buttonObjects = new List<GameObject>();
        [Space]
        [SerializeField] private Button reloadButton;
        [SerializeField] private TMP_Dropdown targetLayerDropdown;
        [SerializeField] private Button deleteButton;
        [Header("Window")]
        [SerializeField] private RectTransform windowRect;
        public RectTransform WindowRect => windowRect;

        private HapThumbnailFactory hapThumbnailFactory;
        private VideoThumbnailFactory videoThumbnailFactory;
        private ShaderThumbnailFactory shaderThumbnailFactory;
        /// <summary>
        /// Null while "None" is selected; it is assigned only in OnDropdownChange.
        /// </summary>
        private LayerAbstract targetLayer;
        private ILayerList layerList;
        private ContentDataStorage contentDataStorage;
        
        /// <summary>
        /// Keeps only entries that are Layer.Layer. Dropdown option i+1 maps to dropdownLayers[i],
        /// and option 0 is "None".
        /// </summary>
        private List<Layer.Layer> dropdownLayers = new List<Layer.Layer>();
        public List<Layer.Layer> DropdownLayers => dropdownLayers;
        public LayerAbstract TargetLayer => targetLayer;

        /// <summary>
        /// Toggle subscriptions from the last build, disposed before each rebuild and on teardown.
        /// </summary>
        private List<System.IDisposable> disposables = new List<System.IDisposable>();
        private ContentsBrowserManager contentsBrowserManager;

        // リセット・削除中フラグ
        private bool isReloading = false;
        /// <summary>
        /// Only stops Destroy from being called twice.
        /// </summary>
        private bool isDeleting = false;
        private bool isShowingContents = false;
        private bool isInitialized = false;

        /// <summary>
        /// Content transform of the first group's panel; AddContentToTempFolder parents new buttons
        /// here.
        /// </summary>
        private Transform tempThumButtonContentTrans;
        public void Init(ContentDataStorage storage, ILayerList ll, HapThumbnailFactory hapTF, VideoThumbnailFactory videoTF, ShaderThumbnailFactory shaderTF,ContentsBrowserManager cbm)
        {
            contentDataStorage = storage;
            layerList = ll;
            hapThumbnailFactory = hapTF;
            videoThumbnailFactory = videoTF;
            shaderThumbnailFactory = shaderTF;
            contentsBrowserManager = cbm;
            

            // リセットボタンのイベント
            reloadButton.OnClickAsObservable()
                .Where(_ => !isReloading && !isShowingContents)
                .Subscribe(_ => Reload())
                .AddTo(this);

            // ドロップダウンのイベント
            targetLayerDropdown.onValueChanged.AsObservable()
                .Where(_ => !isShowingContents && !isReloading)
                .Subscribe(value => OnDropdownChange(value))
                .AddTo(this);

            // ドロップダウンの初期化
            targetLayerDropdown.value = 0;
            // Fills the dropdown before the first build starts; with no previous target, the
            // selection and targetLayer start at "None".
            UpdateLayerList();
            

            // 削除ボタンのイベント
            deleteButton.OnClickAsObservable()
                .Where(_ => !isDeleting && !isReloading && !isShowingContents)
                .Subscribe(_ => Delete())
                .AddTo(this);

            // Init returns before the thumbnails exist; until the build finishes,
            // isShowingContents blocks the reload, dropdown and delete handlers.
            InitializeAsync().Forget();

        }

        private async UniTaskVoid InitializeAsync()
        {
            // 最初のコンテンツ表示
            await ShowContents();
            isInitialized = true;
        }

        #region 削除処理

        public void Delete()
        {
            // Calls after the first one are ignored, and OnDestroy then disposes the subscriptions
            // and destroys the UI.
            if (isDeleting) return;
            
            isDeleting = true;
            
            
            Destroy(gameObject);
        }

        #endregion

        #region ウィンドウ操作

        public void SetWindowPosition(Vector3 pos)
        {
            windowRect.localPosition = pos;
        }

        public void SetWindowSize(Vector2 size)
        {
            windowRect.sizeDelta = size;
        }

        #endregion

        #region レイヤー選択

        public void SetTargetLayer(string guid)
        {
            if (isShowingContents || isReloading) return;
            
            // Refreshes the list first so a newly added layer can be found; an unknown guid leaves
            // the current selection unchanged.
            UpdateLayerList();
            int index = 0;
            foreach (var layer in dropdownLayers)
            {
                if (layer.CurrentGuid == guid)
                {
                    // The index is shifted by one for "None", so a match at dropdownLayers[2]
                    // selects option 3. SetValueWithoutNotify bypasses the Rx subscription, so the
                    // target is synced by the direct call that follows.
                    targetLayerDropdown.SetValueWithoutNotify(index+1);
                    OnDropdownChange(index+1);
                    break;
                }
                index++;
            }
        }

        /// レイヤー一覧更新
        private void UpdateLayerList()
        {
            // Returns early during a build so the dropdown and targetLayer are not changed
            // mid-pass.
            if (isShowingContents || isReloading) return;
            
            dropdownLayers.Clear();
            var allLayers = layerList.GetLayerList();
            
            foreach (var layer in allLayers)
            {
                var isLayer = layer as Layer.Layer;
                if (isLayer != null)
                {
                    dropdownLayers.Add(isLayer);
                }
            }

            UpdateDropdown();
        }

        /// ドロップダウン更新
        private void UpdateDropdown()
        {
            if (isShowingContents || isReloading) return;
            
            int lastIndex = 0;
            // With no previous target the selection resets to option 0, "None".
            if (targetLayer != null)
            {
                // If the previous layer is no longer listed, GetLastIndex returns -1, so selection
                // falls to "None".
                lastIndex = GetLastIndex(targetLayer.GetGUID());
                lastIndex++; // "None"を飛ばすために+1
            }
            
            targetLayerDropdown.ClearOptions();
            
            List<TMP_Dropdown.OptionData> optionData = new List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData() { text ="None"}
            };
            
            foreach (var layer in dropdownLayers)
            {
                optionData.Add(new TMP_Dropdown.OptionData() { text = layer.CurrentLayerName});
            }
            
            targetLayerDropdown.AddOptions(optionData);
            // Restores the previous layer's position in the rebuilt list without raising
            // onValueChanged; the OnDropdownChange call below then updates targetLayer explicitly.
            targetLayerDropdown.SetValueWithoutNotify(lastIndex);
            targetLayerDropdown.RefreshShownValue();
            
            // A failure while syncing the target is only logged as a warning, so callers such as
            // OnPointerEnter continue.
            try
            {
                OnDropdownChange(lastIndex);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Failed to update dropdown: " + e.Message);
            }
        }

        /// ドロップダウン値変更
        private void OnDropdownChange(int value)
        {
            // Option 0 ("None") clears the target layer.
            if (value == 0)
            {
                targetLayer = null;
                return;
            }
            
            // An index past the end of the list keeps the previous targetLayer instead of
            // throwing.
            if (value - 1 < dropdownLayers.Count)
            {
                targetLayer = dropdownLayers[value - 1];
            }
        }

        /// 前回選択レイヤーのインデックス取得
        private int GetLastIndex(string lastGuid)
        {
            // Linear search by CurrentGuid that returns the first match's position in
            // dropdownLayers, or -1 if there is none.
            int index = 0;
            foreach (var layer in dropdownLayers)
            {
                if (layer.CurrentGuid == lastGuid)
                {
                    return index;
                }
                index++;
            }
            return -1;
        }
        
        private void Reload()
        {
            if (isReloading || isShowingContents) return;
            ReloadAsync().Forget();
        }
        /// コンテンツリロード
        private async UniTaskVoid ReloadAsync()
        {
            if (isReloading || isShowingContents) return;
            
            // Set before any teardown so the guards reject overlapping requests and ShowContents
            // knows a reload is running.
            isReloading = true;
            
            SetButtonsInteractable(false);
            
            
            // Unity finishes Destroy at the end of the frame, so the one-frame wait lets the old
            // toggles and panels disappear before new ones are created.
            try
            {
                // 既存のUIをクリーンアップ
                CleanupUI();

                // 1フレーム待機
                await UniTask.DelayFrame(1);
                
                // コンテンツを再表示
                await ShowContents();
            }
            catch (Exception e)
            {
                // Only the message is logged; the finally block still clears the flag and
                // re-enables the controls.
                Debug.LogError("Reload failed: " + e.Message);
            }
            finally
            {
                isReloading = false;
                SetButtonsInteractable(true);
            }
        }

        private void SetButtonsInteractable(bool interactable)
        {
            if (reloadButton != null) reloadButton.interactable = interactable;
            if (deleteButton != null) deleteButton.interactable = interactable;
            if (targetLayerDropdown != null) targetLayerDropdown.interactable = interactable;
        }

        /// UI要素のクリーンアップ
        private void CleanupUI()
        {
            // Rx購読解除
            foreach (var d in disposables)
            {
                d?.Dispose();
            }
            disposables.Clear();
            
            // UI要素を削除
            for (int i = toggleObjects.Count - 1; i >= 0; i--)
            {
                // Unity's overloaded null check skips entries whose objects are already destroyed.
                if (toggleObjects[i] != null)
                {
                    Destroy(toggleObjects[i]);
                }
            }
            toggleObjects.Clear();
            
            for (int i = buttonObjects.Count - 1; i >= 0; i--)
            {
                if (buttonObjects[i] != null)
                {
                    Destroy(buttonObjects[i]);
                }
            }
            buttonObjects.Clear();
        }

        #endregion

        #region コンテンツ表示

        /// コンテンツ表示（非同期）
        private async UniTask ShowContents()
        {
            // A second call returns at once, so an awaiting caller continues without starting a
            // second build.
            if (isShowingContents) return;
            isShowingContents = true;
            
            SetButtonsInteractable(false);
            
            try
            {
                // 既存のRx購読を解除
                foreach (var d in disposables)
                {
                    d?.Dispose();
                }
                disposables.Clear();
                
                // Counts groups only to identify the first one for the temp folder.
                int indexForTemp = 0;
                // グループごとに処理
                foreach (var group in contentDataStorage.ContentGroups)
                {
                    // トグル生成
                    GameObject toggleObj = Instantiate(contentGroupTogglePrefab, contentGroupToggleParent);
                    toggleObjects.Add(toggleObj);
                    
                    // サムボタン親生成
                    GameObject thumButtonParentObj = Instantiate(thumButtonParentPrefab, thumButtonParentParent);
                    buttonObjects.Add(thumButtonParentObj);
                    // Panels start hidden and are shown only while their group's toggle is on.
                    thumButtonParentObj.SetActive(false);
                    Transform thumButtonContentTrans = thumButtonParentObj.GetComponent<ThumButtonParent>().ContentTrans;
                    
                    ContentGroupToggle contentGroupToggle = toggleObj.GetComponent<ContentGroupToggle>();
                    contentGroupToggle.Text.text = group.groupName;
                    // If this object has a ToggleGroup, all group toggles share it, so switching
                    // one on switches the others off and hides their panels through the
                    // subscriptions below.
                    contentGroupToggle.Toggle.group = gameObject.GetComponent<ToggleGroup>();
                    
                    // トグル変更時にサムボタン親を表示/非表示
                    var disposable = contentGroupToggle.Toggle.OnValueChangedAsObservable()
                        .DistinctUntilChanged()
                        .Subscribe(value => 
                        {
                            // Skips a panel that has already been destroyed.
                            if (thumButtonParentObj != null)
                            {
                                thumButtonParentObj.SetActive(value);
                            }
                        });
                    disposables.Add(disposable);
                    
                    if (indexForTemp == 0)
                    {
                        // Only the first group's panel is kept; with groups A and B, temp content
                        // goes into A's panel.
                        tempThumButtonContentTrans = thumButtonContentTrans;
                    }
                    indexForTemp++;
                    
                    // サムボタン生成
                    int count = 0;
                    foreach (var cont in group.contents)
                    {
                        GameObject thumButtonObj = Instantiate(thumButtonPrefab, thumButtonContentTrans);
                        buttonObjects.Add(thumButtonObj);
                        thumButtonObj.GetComponent<ThumButton>().Init(cont, hapThumbnailFactory, videoThumbnailFactory, shaderThumbnailFactory, this);
                        
                        // 5個ごとにフレームを待つ
                        count++;
                        // Yields one frame after every fifth button of a group, so a group of 12
                        // waits after buttons 5 and 10; the count restarts for each group.
                        if (count % 5 == 0)
                        {
                            await UniTask.DelayFrame(1);
                        }
                    }
                    // 最後にトグルをオフ
                    contentGroupToggle.Toggle.isOn = false;
                }
            }
            catch (Exception e)
            {
                // An exception stops the remaining groups; objects already created stay in the
                // tracking lists and are destroyed by the next CleanupUI.
                Debug.LogError("ShowContents failed: " + e.Message);
            }
            finally
            {
                isShowingContents = false;
                
                // During a reload the buttons stay disabled here, and ReloadAsync re-enables them
                // in its own finally.
                if(!isReloading)
                    SetButtonsInteractable(true);
            }
        }
        
        /// テンポラリフォルダにコンテンツを追加
        public void AddContentToTempFolder(TempContent content)
        {
            // Depends on ShowContents having created at least one group; before that the parent
            // field is null. The button is tracked in buttonObjects, so Reload and OnDestroy
            // destroy it too.
            GameObject thumButtonObj = Instantiate(thumButtonPrefab, tempThumButtonContentTrans);
            buttonObjects.Add(thumButtonObj);
            thumButtonObj.GetComponent<ThumButton>().Init(content, hapThumbnailFactory, videoThumbnailFactory, shaderThumbnailFactory, this);
            
            Debug.Log("📹 Added content to Temp folder: " + content.uniqueName);
        }

        #endregion

        

        #region イベントハンドラ

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Hovering the window refreshes the list, so layers added or renamed elsewhere appear;
            // the selection is matched again by GUID.
            if (isShowingContents || isReloading) return;
            UpdateLayerList();
        }

        #endregion

        private void OnDestroy()
        {
            // Disposes the group-toggle subscriptions and destroys the tracked UI; the
            // subscriptions made in Init use AddTo(this) and end with this object.
            CleanupUI();
        }
    }
}
