/*
 * Routes a clicked thumbnail's content to layers. It sends the content either to one fixed target
 * picked in a dropdown or to every registered target whose preview is selected. The dropdown
 * choices are rebuilt from ContentTargetRegistry.All with "None" first, and targetOptions keeps
 * those targets in the same order. The fixed target is re-checked for liveness before use and on
 * every sync, so a destroyed Unity object falls back to "None". Initialize wires the dropdown
 * callbacks, and the layer list is scanned separately to report or stop content that is in use.
 */
using Cysharp.Threading.Tasks;
using SymeVex.Content;
using SymeVex.Layer;
using SymeVex.Serialize;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// メディアブラウザのレイヤー選択ドロップダウンと、サムネイルクリック時の
    /// コンテンツ割り当てを担当するクラス。
    /// </summary>
    public class MediaBrowserLayerSelector
    {
        /// <summary>
        /// Used only for the in-use queries and for stopping layers, not for the dropdown.
        /// </summary>
        private readonly ILayerList layerList;
        private readonly LayerDropdown layerDropdown;

        /// <summary>ドロップダウンで選択された固定レイヤー（nullの場合はプレビュー選択を使用）</summary>
        public IContentAssignTarget fixedTarget;

        /// <summary>コンテンツ割り当て完了時イベント</summary>
        public event Action OnContentAssigned;

        /// <summary>
        /// Entry i matches dropdown choice i+1, because "None" occupies choice 0; rebuilt together
        /// with the choices in UpdateLayerDropdownOptions.
        /// </summary>
        private List<IContentAssignTarget> targetOptions = new List<IContentAssignTarget>();

        public MediaBrowserLayerSelector(ILayerList layerList, LayerDropdown layerDropdown)
        {
            this.layerList = layerList;
            this.layerDropdown = layerDropdown;
        }

        /// <summary>
        /// ドロップダウンの初期化とイベントハンドラの登録
        /// </summary>
        public void Initialize()
        {
            // Options are built first because the sync looks fixedTarget up in targetOptions and
            // would otherwise reset it to null.
            UpdateLayerDropdownOptions();
            SyncDropdownToFixedTarget();

            // ドロップダウンクリック時にレイヤー名を更新
            layerDropdown.Dropdown.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Rebuilding on pointer down picks up targets registered, removed or renamed since
                // the last build, before the list opens.
                RefreshDropdown();
            });

            // ドロップダウン値変更時の処理
            layerDropdown.Dropdown.RegisterValueChangedCallback(evt =>
            {
                string selectedName = evt.newValue;

                // "None" is the placeholder choice, not a target name.
                if (selectedName == "None")
                {
                    ClearFixedLayer();
                    return;
                }

                // Matched by display name, so with duplicate names the first target wins; no match
                // yields null, which SetFixedTarget turns into "None".
                var target = targetOptions.FirstOrDefault(t => t.ContentTargetName == selectedName);
                SetFixedTarget(target);
            });
        }

        /// <summary>
        /// サムネイルクリック時の処理（外部から呼ばれる）
        /// </summary>
        public async void OnThumbnailClicked(PolymorphicContentData content)
        {
            // A destroyed Unity object still holds a non-null C# reference but compares equal to
            // null through Unity's operator, so it is cleared before the null check below.
            if(fixedTarget is UnityEngine.Object _o && _o == null)
            {
                ClearFixedLayer();
            }
            // 固定レイヤーが選択されている場合
            if (fixedTarget != null)
            {
                fixedTarget.AssignContent(content);
                // OnContentAssigned is raised three frames after AssignContent, not immediately.
                await UniTask.DelayFrame(3);
                OnContentAssigned?.Invoke();
                return;
            }

            // プレビューボタンが押されているターゲットに割り当て
            bool keepSelection = SystemSettings.Values.keepLayerSelectionAfterAssign;

            // Every preview-selected target receives the content; if none is selected nothing is
            // assigned, yet the event still fires after the delay.
            foreach (var target in ContentTargetRegistry.All)
            {
                if (target.IsPreviewSelected)
                {
                    target.AssignContent(content);

                    // With the setting off, the preview flag is dropped so the next click does not
                    // go to the same targets again.
                    if (!keepSelection)
                    {
                        target.IsPreviewSelected = false;
                    }
                }
            }

            await UniTask.DelayFrame(3);
            OnContentAssigned?.Invoke();
        }

        /// <summary>
        /// 固定ターゲットを設定
        /// </summary>
        public void SetFixedTarget(IContentAssignTarget target)
        {
            // A null or destroyed target is stored as null, which the sync shows as "None".
            fixedTarget = IsTargetAlive(target) ? target : null;
            // A live target missing from the options (for example registered after the last
            // rebuild) triggers a rebuild; without it the sync would not find it and would clear
            // it.
            if (fixedTarget != null && FindTargetOptionIndex(fixedTarget) < 0)
            {
                UpdateLayerDropdownOptions();
            }
            SyncDropdownToFixedTarget();
        }

        /// <summary>
        /// 固定レイヤーをクリア
        /// </summary>
        public void ClearFixedLayer()
        {
            fixedTarget = null;
            SyncDropdownToFixedTarget();
        }

        /// <summary>
        /// ドロップダウンを手動で更新（外部から呼ばれる）
        /// </summary>
        public void RefreshDropdown()
        {
            UpdateLayerDropdownOptions();
            SyncDropdownToFixedTarget();
        }

        /// <summary>
        /// レイヤードロップダウンの選択肢を更新（IContentAssignTargetから取得）
        /// </summary>
        private void UpdateLayerDropdownOptions()
        {
            targetOptions.Clear();
            var choices = new List<string> { "None" };

            foreach (var target in ContentTargetRegistry.All)
            {
                targetOptions.Add(target);
                choices.Add(target.ContentTargetName);
            }

            layerDropdown.Dropdown.choices = choices;
        }

        /// <summary>
        /// ドロップダウンの表示を固定ターゲットに合わせる
        /// </summary>
        private void SyncDropdownToFixedTarget()
        {
            // Besides updating the display, this also resets fixedTarget; SetValueWithoutNotify
            // keeps the value-changed callback from running again.
            if (!IsTargetAlive(fixedTarget))
            {
                fixedTarget = null;
                layerDropdown.Dropdown.SetValueWithoutNotify("None");
                return;
            }

            int optionIndex = FindTargetOptionIndex(fixedTarget);
            if (optionIndex < 0)
            {
                fixedTarget = null;
                layerDropdown.Dropdown.SetValueWithoutNotify("None");
                return;
            }

            // Shows the name of the option entry, which may be a different instance matched by id.
            layerDropdown.Dropdown.SetValueWithoutNotify(targetOptions[optionIndex].ContentTargetName);
        }

        private int FindTargetOptionIndex(IContentAssignTarget target)
        {
            if (!IsTargetAlive(target))
            {
                return -1;
            }

            for (int i = 0; i < targetOptions.Count; i++)
            {
                var option = targetOptions[i];
                if (!IsTargetAlive(option))
                {
                    continue;
                }

                // Matching by ContentTargetId as well lets a different instance with the same id
                // map to the existing option.
                if (ReferenceEquals(option, target) || option.ContentTargetId == target.ContentTargetId)
                {
                    return i;
                }
            }

            return -1;
        }

        private static bool IsTargetAlive(IContentAssignTarget target)
        {
            if (target == null)
            {
                return false;
            }

            // Unityオブジェクトが破棄された場合はnullとして扱う
            if (target is UnityEngine.Object unityObject)
            {
                // Uses Unity's overloaded comparison, so a destroyed component reads as not alive.
                return unityObject != null;
            }

            return true;
        }

        /// <summary>
        /// 指定したコンテンツを使用しているレイヤーをすべて停止
        /// </summary>
        public int StopLayersUsingContent(string uniqueName)
        {
            // Null or empty names match nothing and return 0 without scanning.
            if (string.IsNullOrEmpty(uniqueName))
            {
                return 0;
            }

            int stoppedCount = 0;
            foreach (var layer in layerList.GetLayerList())
            {
                // Only entries of the concrete Layer.Layer type are checked; others are skipped.
                if (layer is Layer.Layer l && l.CurrentContentUniqueName == uniqueName)
                {
                    l.TryStopRenderContent();
                    // Counted per call, whatever TryStopRenderContent reports.
                    stoppedCount++;
                }
            }
            return stoppedCount;
        }

        /// <summary>
        /// 現在使用中のコンテンツIDを取得
        /// </summary>
        public HashSet<string> GetUsedContentIds()
        {
            HashSet<string> usedContents = new HashSet<string>();
            foreach (var layer in layerList.GetLayerList())
            {
                if (layer is Layer.Layer l)
                {
                    var contentId = l.CurrentContentUniqueName;
                    // Layers with no content (null or empty name) are left out; the set removes
                    // duplicates.
                    if (!string.IsNullOrEmpty(contentId))
                    {
                        usedContents.Add(contentId);
                    }
                }
            }
            return usedContents;
        }

        /// <summary>
        /// 現在使用中のコンテンツが所属するフォルダ名一覧を取得
        /// </summary>
        public HashSet<string> GetUsedFolders(List<VirtualFileSystem.VirtualFolder> folders)
        {
            HashSet<string> usedFolders = new HashSet<string>();
            var usedContents = GetUsedContentIds();

            foreach (var contentId in usedContents)
            {
                foreach (var folder in folders)
                {
                    // Each content id is credited to the first folder in list order that contains
                    // it; with the id in folders A and B, only A is added.
                    if (folder.contentGuids.Contains(contentId))
                    {
                        usedFolders.Add(folder.name);
                        break;
                    }
                }
            }

            return usedFolders;
        }
    }
}
