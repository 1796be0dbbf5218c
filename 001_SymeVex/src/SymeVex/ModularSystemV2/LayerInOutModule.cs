/*
 * Wires a graph node that picks one compositing layer and feeds the node's incoming RenderTexture
 * into it as custom content, while outputting that layer's own output texture. The target can be
 * chosen from a dropdown, through the Layer input port, or through a control endpoint; every route
 * ends by setting selectedIndex, whose subscriber OnDropdownChange switches the target. The chosen
 * layer is stored by GUID rather than by index, so GetDerivedModuleData saves it and
 * TryLoadModuleData and InitCustomUI restore it. The layer list is refreshed from LayerAPIProvider
 * on demand, which keeps indices in layerApis aligned with the dropdown choices.
 */
using SymeVex.UIToolkit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cysharp.Threading.Tasks;
using Klak.VJUI;
using SymeVex.Layer;
using UniRx;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;
namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Layer", "LayerInOut", "LayerInOut", 0, "LayerInOut", false)]
    public class LayerInOutModule : Module
    {
        [Serializable]
        public class LayerInOutModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// GUID of the selected layer; it is empty when no layer is selected.
            /// </summary>
            public string layerGUID;
        }
        [SerializeField]
        private LayerInOutModuleData layerInOutModuleData;
        
        [InputPort("Layer", "Layer", order: -1)]
        public LayerInput layerInput = new LayerInput();
        [InputPort("In", "RenderTexture Input")]
        public RenderTextureInput renderTextureInput = new RenderTextureInput();
        [OutputPort("Out", "RenderTexture Output")]
        public RenderTextureOutput renderTextureOutput = new RenderTextureOutput();
        private List<ILayerAPI> layerApis = new List<ILayerAPI>();
        [SymeVex.SynapseApps.NotAppSettable]
        public ReactiveProperty<int> selectedIndex = new ReactiveProperty<int>(-1);
        /// <summary>
        /// Loaded GUID that InitCustomUI uses to restore the dropdown selection.
        /// </summary>
        public ReactiveProperty<string> selectedLayerGUID = new ReactiveProperty<string>("");
        private ILayerAPI targetLayerAPI;
        /// <summary>
        /// Index applied by the last valid selection; OnDropdownChange compares against it to
        /// decide whether the input must be re-rendered.
        /// </summary>
        private int oldIndex = -1;
        /// <summary>
        /// Stays null until InitCustomUI builds it, so the dropdown helpers must tolerate its
        /// absence.
        /// </summary>
        DropdownField layerDropdown;
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            layerInOutModuleData = new LayerInOutModuleData();
            layerInOutModuleData.moduleType = ModuleType.Normal;
            layerInOutModuleData.moduleID = id;
            layerInOutModuleData.layerGUID = "";
            return layerInOutModuleData;
        }
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out LayerInOutModuleData castedData))
            {
                layerInOutModuleData = castedData;
                // ModuleIDやmoduleTypeは上書きしない（baseDataから来たものが正）
                selectedLayerGUID.Value = layerInOutModuleData.layerGUID ?? "";
                moduleData = layerInOutModuleData;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // The list provider refreshes layerApis before returning it, so each lookup made
            // through the port sees the current layers.
            LayerTargetPort.Bind(
                layerInput,
                () =>
                {
                    UpdateLayerAPIs();
                    return layerApis;
                },
                selectedIndex,
                () => layerDropdown
            ).AddTo(this);

            UpdateLayerAPIs();

            // Allowing one connection keeps a single texture source per target layer.
            renderTextureInput.Port.MaxConnections = 1;
            
            // RenderTexture入力を監視してターゲットレイヤーにレンダリング
            renderTextureInput.OnRenderTextureChanged
                .Where(renderTex => renderTex != null)
                .Subscribe(RenderInputToTarget)
                .AddTo(this);
            
            // 切断時はターゲットレイヤーへのレンダリングを停止
            renderTextureInput.OnDisconnect.Subscribe(_ =>
            {
                // Clearing the value after stopping means a later reconnect arrives as a new
                // texture change and restarts rendering.
                targetLayerAPI?.TryStopRenderContent();
                renderTextureInput.Value = null;
            }).AddTo(this);

            // Dropdownの値変更イベント
            selectedIndex.Subscribe(value => { OnDropdownChange(value); }).AddTo(this);
            
            if (!string.IsNullOrEmpty(layerInOutModuleData.layerGUID))
            {
                TryInitConnection(layerInOutModuleData.layerGUID).Forget();
            }
        }

        private async UniTaskVoid TryInitConnection(string layerGUID)
        {
            // The three-frame delay gives the layer provider time to populate before the GUID is
            // resolved; if the list is still empty, the restore is abandoned.
            await UniTask.DelayFrame(3);
            if(layerApis.Count < 1)return;
            var index = GetIndexByGUID(layerGUID);
            if(index < 0 || index >= layerApis.Count)return;
            selectedIndex.SetValueAndForceNotify(index);
        }

        /// <summary>
        /// 最新のレイヤー情報に更新します
        /// </summary>
        private void UpdateLayerAPIs()
        {
            // Indices in layerApis are the same as the dropdown choice indices, so every
            // index-based lookup must follow this refresh.
            layerApis = LayerAPIProvider.Instance.LayerAPIList;
            
            // ドロップダウンの選択肢を更新
            UpdateDropdownOptions();
        }
        
        /// <summary>
        /// ドロップダウンのオプションを更新
        /// </summary>
        private void UpdateDropdownOptions()
        {
            if (layerDropdown == null) return;
            
            // レイヤー名のリストを作成
            var layerNames = new List<string>();
            foreach (var layer in layerApis)
            {
                layerNames.Add(layer.GetLayerName().Value);
            }
            
            // ドロップダウンのオプションを更新
            layerDropdown.choices = layerNames.Count > 0 ? layerNames : new List<string> { "No Layers" };
            
            // 現在選択中のレイヤーがあれば、その位置を表示
            if (targetLayerAPI != null)
            {
                int currentIndex = GetIndexByGUID(targetLayerAPI.GetGUID());
                if (currentIndex >= 0 && currentIndex < layerNames.Count)
                {
                    layerDropdown.SetValueWithoutNotify(layerNames[currentIndex]);
                }
            }
            else
            {
                // "None" is not one of the choices, so it is only shown and never raises a change.
                layerDropdown.SetValueWithoutNotify("None");
            }
        }
        /// <summary>
        /// layerGUIDから配列のインデックスを取得
        /// </summary>
        private int GetIndexByGUID(string guid)
        {
            // Linear scan that returns the first match, so duplicate GUIDs resolve to the lowest
            // index; -1 means not found.
            for (int i = 0; i < layerApis.Count; i++)
            {
                if (layerApis[i].GetGUID() == guid)
                {
                    return i;
                }
            }
            return -1;
        }
        
        /// <summary>
        /// ドロップダウン変更時の処理
        /// </summary>
        private void OnDropdownChange(int value)
        {
            // 有効なインデックスかチェック
            if (value < 0 || value >= layerApis.Count)
            {
                // Out-of-range selection resets the node completely: no target, an empty saved
                // GUID, a null output and a hidden In port.
                targetLayerAPI = null;
                oldIndex = -1;
                
                // GUIDも空に設定
                if (layerInOutModuleData != null)
                {
                    layerInOutModuleData.layerGUID = "";
                }
                selectedLayerGUID.Value = "";
                renderTextureOutput.OnNext(null);
                
                // In ポートを非表示
                var hiddenInPort = GeneratedNode?.FindPort("In", false);
                if (hiddenInPort != null)
                {
                    hiddenInPort.style.display = DisplayStyle.None;
                }
                return;
            }
            
            Debug.Log($"LayerInOut dropdown changed: {value}");
            
            var prevTarget = targetLayerAPI;
            // ドロップダウンの値は配列のインデックスに対応
            var newTarget = layerApis[value];
            
            // Both checks are needed: with oldIndex 2 and value 2, a refreshed list that now holds
            // a different layer at index 2 still counts as a change.
            bool islayerSelectionUpdated = oldIndex != value || prevTarget != newTarget;
            bool isInputConnected = renderTextureInput.Port.Connections.Count > 0;
            
            targetLayerAPI = newTarget;
            // 配列のインデックスを保存
            oldIndex = value;
            
            // The In port is shown only for layers that are not groups; a group renders no content
            // itself.
            var inPort = GeneratedNode?.FindPort("In", false);
            if (inPort != null)
            {
                bool isGroup = targetLayerAPI.GetIsLayerGroup();
                inPort.style.display = isGroup ? DisplayStyle.None : DisplayStyle.Flex;
            }
            
            // The input is re-rendered only when the target actually changed and a live texture is
            // connected; otherwise the layer already has the content.
            if (islayerSelectionUpdated & isInputConnected && renderTextureInput.Value != null)
            {
                RenderInputToTarget(renderTextureInput.Value);
            }
            
            // 新しいターゲットレイヤーの現在の出力テクスチャを手動でSubjectに送信
            var currentOutput = targetLayerAPI.GetOutputTexture().Value;
            if (currentOutput != null)
            {
                renderTextureOutput.OnNext(currentOutput);
            }
        }

        /// <summary>
        /// Input RenderTextureをターゲットレイヤーにレンダリング
        /// </summary>
        private void RenderInputToTarget(RenderTexture renderTex)
        {
            if (renderTex == null || targetLayerAPI == null)
                return;
            
            // Group layers render no content of their own, so the input is dropped for them.
            if (targetLayerAPI.GetIsLayerGroup())
                return;
            
            // CustomContentDataを作成して登録
            var customContentData = new Content.CustomContentData()
            {
                uniqueName = layerInOutModuleData.guidStr + "CustomContent",
                contentType = Content.ContentType.Custom,
                renderTexture = renderTex,
            };
            targetLayerAPI.TryRenderContent(customContentData);
        }

        public override void InitCustomUI()
        {
            UpdateLayerAPIs();

            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");
            
            var layerNames = new List<string>();
            foreach (var layer in layerApis)
            {
                layerNames.Add(layer.GetLayerName().Value);
            }
            
            // The dropdown is created at index 0, but the next line shows "None" without
            // notifying, so nothing is selected until the user or the saved GUID picks a layer.
            layerDropdown = new DropdownField("Layer", layerNames.Count > 0 ? layerNames : new List<string> { "No Layers" }, 0) { };
            layerDropdown.SetValueWithoutNotify("None");
            
            if (!string.IsNullOrEmpty(selectedLayerGUID.Value))
            {
                int indexFromGUID = GetIndexByGUID(selectedLayerGUID.Value);
                if (indexFromGUID >= 0 && indexFromGUID < layerNames.Count)
                {
                    layerDropdown.SetValueWithoutNotify(layerNames[indexFromGUID]);
                    // Forcing the notification runs OnDropdownChange even when selectedIndex
                    // already holds this index.
                    selectedIndex.SetValueAndForceNotify(indexFromGUID);
                }
            }
            
            layerDropdown.RegisterValueChangedCallback(evt =>
            {
                // Choices are matched by name, so layers that share a name all map to the first
                // one's index.
                int value = layerDropdown.choices.IndexOf(evt.newValue);
                if (value >= 0)
                {
                    selectedIndex.SetValueAndForceNotify(value);
                }
            });
            
            layerDropdown.RegisterCallback<PointerEnterEvent>(evt =>
            {
                // Refreshing on hover updates the choices just before the user opens the list.
                UpdateLayerAPIs();
            });
            
            container.Add(layerDropdown);
            ControlEndpointAnchors.Register(this, "layer", layerDropdown);

            // --- プレビュー ---
            var previewContainer = new VisualElement();
            previewContainer.style.width = 80;
            previewContainer.style.height = 45;
            previewContainer.style.backgroundColor = new Color(0.1f, 0.1f, 0.1f, 1f);
            previewContainer.style.marginTop = 4;
            previewContainer.style.alignSelf = Align.Center;
            previewContainer.style.borderTopLeftRadius = 2;
            previewContainer.style.borderTopRightRadius = 2;
            previewContainer.style.borderBottomLeftRadius = 2;
            previewContainer.style.borderBottomRightRadius = 2;

            // The preview polls every frame and rebuilds the background from the target's current
            // output, so it follows texture swaps without a subscription per layer.
            Observable.EveryUpdate()
                .Where(_ => targetLayerAPI != null && targetLayerAPI.GetOutputTexture().Value != null)
                .Subscribe(_ =>
                {
                    var texture = targetLayerAPI.GetOutputTexture().Value;
                    previewContainer.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(texture));
                })
                .AddTo(this);

            container.Add(previewContainer);

            GeneratedNode.AddContent(container);
        }
        
        /// <summary>
        /// Yields the base endpoints and then one layer-selection endpoint, whose selection and
        /// list callbacks both refresh layerApis first.
        /// </summary>
        public override IEnumerable<ControlEndpoint> GetControlEndpoints()
        {
            foreach (var endpoint in base.GetControlEndpoints())
            {
                yield return endpoint;
            }

            yield return LayerSelectionEndpoint.Create(
                layerInput,
                () => targetLayerAPI,
                LayerTargetPort.SelectByGuid(
                    selectedIndex,
                    () =>
                        {
                            UpdateLayerAPIs();
                            return layerApis;
                        })
                ,
                selectedIndex,
                () =>
                    {
                        UpdateLayerAPIs();
                        return layerApis;
                    });
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            layerInOutModuleData = (LayerInOutModuleData)md;
            // With no target the GUID already held in the data is kept; OnDropdownChange sets it
            // to "" when the selection is cleared.
            if (targetLayerAPI != null)
            {
                layerInOutModuleData.layerGUID = targetLayerAPI.GetGUID();
            }
            md = layerInOutModuleData;
            return md;
        }

        /// <summary>
        /// Gives a larger preview than the node's own preview, using the same per-frame polling of
        /// the target's output.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var root = new VisualElement();

            // --- プレビュー ---
            var previewContainer = new VisualElement();
            previewContainer.style.width = 160;
            previewContainer.style.height = 90;
            previewContainer.style.backgroundColor = new Color(0.1f, 0.1f, 0.1f, 1f);
            previewContainer.style.marginTop = 4;
            previewContainer.style.borderTopLeftRadius = 4;
            previewContainer.style.borderTopRightRadius = 4;
            previewContainer.style.borderBottomLeftRadius = 4;
            previewContainer.style.borderBottomRightRadius = 4;

            Observable.EveryUpdate()
                .Where(_ => targetLayerAPI != null && targetLayerAPI.GetOutputTexture().Value != null)
                .Subscribe(_ =>
                {
                    var texture = targetLayerAPI.GetOutputTexture().Value;
                    previewContainer.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(texture));
                })
                .AddTo(this);

            root.Add(previewContainer);
            
            return root;
        }
        
    }
}
