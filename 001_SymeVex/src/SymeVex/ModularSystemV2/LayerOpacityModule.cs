/*
 * Connects one graph node to a single layer from the shared layer list and keeps that layer's
 * opacity, the node's ports and its UI in step. Opacity written from the input port, the inline
 * float field or the control slider lands in currentOpacity and is sent to the targeted layer. The
 * layer's own opacity stream feeds currentOpacity and the output port in turn. The layer is chosen
 * by index into layerApis but saved by GUID, so SetupEvent and InitCustomUI map the saved GUID
 * back to an index. Switching layers disposes the old opacity subscription before subscribing to
 * the new layer.
 */
using SymeVex.Layer;
using SymeVex.SynapseApps;
using SymeVex.UIToolkit;
using System;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Layer", "LayerOpacity", "LayerOpacity", 0, "LayerOpacity", false, null)]
    public class LayerOpacityModule : Module
    {
        /// <summary>
        /// Saved state: the selected layer's GUID, where an empty string means no layer, and the
        /// last opacity. Initialization, loading and GetDerivedModuleData each replace it as a
        /// whole.
        /// </summary>
        [SerializeField] private LayerOpacityModuleData layerOpacityModuleData;
        private ILayerAPI targetLayerAPI;
        private DropdownField layerDropdown;
        /// <summary>
        /// Subscription to the targeted layer's opacity stream. It is disposed whenever the target
        /// changes or the module is destroyed, so only one layer at a time feeds the output through
        /// it.
        /// </summary>
        private IDisposable layerSubscription;

        // 入力ポート - レイヤー選択
        [InputPort("Layer", "Layer", -1)]
        public LayerInput layerInput = new LayerInput();

        // 入力ポート - 不透明度値
        [InputPort("In", "Opacity", 0)]
        public FloatInput floatInput = new FloatInput(false);

        // 出力ポート - 不透明度値
        [OutputPort("Out", "Opacity", 0)]
        public FloatOutput floatOutput = new FloatOutput();

        // レイヤーAPIのリスト
        private List<ILayerAPI> layerApis = new List<ILayerAPI>();

        /// <summary>
        /// Shared opacity value that the input port, inline field, slider and layer stream all
        /// write, and that the field and slider mirror.
        /// </summary>
        public ReactiveProperty<float> currentOpacity = new ReactiveProperty<float>(1.0f);
        /// <summary>
        /// Position in layerApis, not a stable id, so -1 or any out-of-range value means no layer.
        /// Every change to it runs OnDropdownChange.
        /// </summary>
        [NotAppSettable] public ReactiveProperty<int> selectedLayerIndex = new ReactiveProperty<int>(-1);

        private int oldIndex = -1;

        [Serializable]
        public class LayerOpacityModuleData : PolymorphicModuleData
        {
            public string layerGUID;
            public float opacity = 1.0f;
        }

        /// <summary>
        /// Fresh data selects no layer through an empty GUID and starts fully opaque at 1.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            layerOpacityModuleData = new LayerOpacityModuleData();
            layerOpacityModuleData.moduleType = ModuleType.Normal;
            layerOpacityModuleData.moduleID = id;
            layerOpacityModuleData.layerGUID = "";
            layerOpacityModuleData.opacity = 1.0f;
            currentOpacity.Value = layerOpacityModuleData.opacity;
            return layerOpacityModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out LayerOpacityModuleData data))
            {
                layerOpacityModuleData = data;
                currentOpacity.Value = layerOpacityModuleData.opacity;
                // Points the base class's moduleData at the same object, so later saves and this
                // module share one instance.
                moduleData = layerOpacityModuleData;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // 入力ポートの選択変更を監視
            LayerTargetPort.Bind(layerInput, () =>
            {
                // The list is refreshed on each call, so the binding sees layers added or removed
                // since setup.
                UpdateLayerAPIs();
                return layerApis;
            }, selectedLayerIndex, () => layerDropdown).AddTo(this);

            // レイヤー一覧を初期化
            UpdateLayerAPIs();

            // 不透明度入力を監視
            floatInput.OnFloatChanged
                .Subscribe(value =>
                {
                    // Input values reach the layer without clamping. With no target they only
                    // update currentOpacity.
                    currentOpacity.Value = value;
                    if (targetLayerAPI != null)
                    {
                        targetLayerAPI.SetOpacity(value);
                    }
                }).AddTo(this);

            // ドロップダウン選択の監視
            selectedLayerIndex.Subscribe(value => { OnDropdownChange(value); }).AddTo(this);

            // 初期レイヤーを設定
            if (!string.IsNullOrEmpty(layerOpacityModuleData.layerGUID))
            {
                // A GUID that is no longer in the list yields -1, which OnDropdownChange treats as
                // no selection, so the saved GUID is cleared. ForceNotify makes the handler run
                // even when the index equals the current value.
                int index = GetIndexByGUID(layerOpacityModuleData.layerGUID);
                selectedLayerIndex.SetValueAndForceNotify(index);
            }

            // 初期不透明度を適用
            currentOpacity.SetValueAndForceNotify(layerOpacityModuleData.opacity);
        }

        /// <summary>
        /// Yields the base endpoints first, then one layer-selection endpoint whose GUID lookup and
        /// layer list both refresh from the provider before use.
        /// </summary>
        public override IEnumerable<ControlEndpoint> GetControlEndpoints()
        {
            foreach (ControlEndpoint endpoint in base.GetControlEndpoints())
            {
                yield return endpoint;
            }

            yield return LayerSelectionEndpoint.Create(
                layerInput,
                () => targetLayerAPI,
                LayerTargetPort.SelectByGuid(selectedLayerIndex, () =>
                {
                    UpdateLayerAPIs();
                    return layerApis;
                }),
                selectedLayerIndex,
                () =>
                {
                    UpdateLayerAPIs();
                    return layerApis;
                });
        }

        private void UpdateLayerAPIs()
        {
            // Takes the provider's list as it stands and rebuilds the dropdown choices. Every
            // caller refreshes through here.
            layerApis = LayerAPIProvider.Instance.LayerAPIList;
            UpdateDropdownOptions();
        }

        private void UpdateDropdownOptions()
        {
            // Before InitCustomUI has built the dropdown, only the list is refreshed.
            if (layerDropdown == null) return;

            var layerNames = new List<string>();
            foreach (var layer in layerApis)
            {
                layerNames.Add(layer.GetLayerName().Value);
            }

            // With no layers the only choice is No Layers. Picking it gives index 0, which
            // OnDropdownChange rejects because 0 >= Count 0, so nothing is selected.
            layerDropdown.choices = layerNames.Count > 0 ? layerNames : new List<string> { "No Layers" };

            // Finds the target again by GUID, because its index may shift after layers are added
            // or removed. If the layer is gone, the shown value is left unchanged.
            if (targetLayerAPI != null)
            {
                int index = GetIndexByGUID(targetLayerAPI.GetGUID());
                if (index >= 0 && index < layerNames.Count)
                {
                    layerDropdown.SetValueWithoutNotify(layerNames[index]);
                }
            }
            else
            {
                // None is not among the choices. SetValueWithoutNotify shows it without firing the
                // change callback.
                layerDropdown.SetValueWithoutNotify("None");
            }
        }

        /// <summary>
        /// Linear search over layerApis that returns the first match, or -1 when there is none.
        /// </summary>
        private int GetIndexByGUID(string guid)
        {
            for (int i = 0; i < layerApis.Count; i++)
            {
                if (layerApis[i].GetGUID() == guid)
                    return i;
            }
            return -1;
        }

        private void OnDropdownChange(int value)
        {
            // Out of range covers -1 and indexes past a shrunk list. For example, value 2 arriving
            // when only two layers remain clears the target, emits 0 on the output and empties the
            // saved GUID.
            if (value < 0 || value >= layerApis.Count)
            {
                layerSubscription?.Dispose();
                layerSubscription = null;
                targetLayerAPI = null;
                oldIndex = -1;
                floatOutput.OnNext(0f);

                if (layerOpacityModuleData != null)
                {
                    layerOpacityModuleData.layerGUID = "";
                }
                return;
            }

            // The old subscription is disposed first, so the previous layer stops writing
            // currentOpacity and the output.
            layerSubscription?.Dispose();

            var oldLayer = targetLayerAPI;
            targetLayerAPI = layerApis[value];

            if (targetLayerAPI != null)
            {
                // Each opacity the new layer emits updates currentOpacity and is forwarded to the
                // output port.
                layerSubscription = targetLayerAPI.GetOpacity()
                    .Subscribe(opacity =>
                    {
                        currentOpacity.Value = opacity;
                        floatOutput.OnNext(opacity);
                    });
            }

            // ポート接続を再設定（Layerが変更された場合のみ）
            if (oldLayer != targetLayerAPI)
            {
                // Ports are reconnected only when the layer actually changes. Selecting the same
                // layer again leaves existing connections as they are.
                floatInput.Port?.ReconnectFromIn();
                floatOutput.Port?.ReconnectFromOut();
            }

            oldIndex = value;
        }

        public override void InitCustomUI()
        {
            if (layerApis == null)
            {
                layerApis = new List<ILayerAPI>();
            }

            UpdateLayerAPIs();

            VisualElement rootContainer = new VisualElement();
            rootContainer.style.flexDirection = FlexDirection.Column;
            rootContainer.AddToClassList("non-draggable-node-ui");

            List<string> layerNames = layerApis.Count > 0
                ? layerApis.Select(l => l.GetLayerName().Value).ToList()
                : (new List<string> { "No Layers" });

            // Built at index 0, then shown as None until a saved layer is matched.
            layerDropdown = new DropdownField("Layer", layerNames, 0);
            layerDropdown.SetValueWithoutNotify("None");

            // 保存されたレイヤーを選択
            if (layerOpacityModuleData != null && !string.IsNullOrEmpty(layerOpacityModuleData.layerGUID))
            {
                int index = GetIndexByGUID(layerOpacityModuleData.layerGUID);
                // The index is checked against the names just built, so a saved GUID missing from
                // the current list leaves the dropdown showing None.
                if (index >= 0 && index < layerNames.Count)
                {
                    layerDropdown.SetValueWithoutNotify(layerNames[index]);
                    selectedLayerIndex.SetValueAndForceNotify(index);
                }
            }

            layerDropdown.RegisterValueChangedCallback(evt =>
            {
                // Maps the chosen name back to a position. Duplicate layer names resolve to the
                // first match.
                int index = layerDropdown.choices.IndexOf(evt.newValue);
                if (index >= 0)
                {
                    selectedLayerIndex.SetValueAndForceNotify(index);
                }
            });

            // Hovering the dropdown reads the layer list again, so the choices are refreshed
            // before the user can pick one.
            layerDropdown.RegisterCallback<PointerEnterEvent>(evt =>
            {
                UpdateLayerAPIs();
            }, TrickleDown.NoTrickleDown);

            rootContainer.Add(layerDropdown);
            ControlEndpointAnchors.Register(this, "layer", layerDropdown);

            VisualElement opacityContainer = new VisualElement();
            opacityContainer.style.flexDirection = FlexDirection.Row;
            opacityContainer.style.alignItems = Align.Center;
            opacityContainer.style.marginTop = 4;
            
            var label = new Label("Opacity");
            label.style.width = 50;
            opacityContainer.Add(label);
            
            var field = new FloatField();
            field.value = currentOpacity.Value;
            field.style.flexGrow = 1;
            
            // Field edits are not clamped, unlike the control slider's 0 to 1 range.
            field.RegisterValueChangedCallback(evt =>
            {
                currentOpacity.Value = evt.newValue;
                if (targetLayerAPI != null)
                {
                    targetLayerAPI.SetOpacity(evt.newValue);
                }
            });
            
            // SetValueWithoutNotify mirrors outside changes into the field without re-entering its
            // callback, which would call SetOpacity again.
            currentOpacity.Subscribe(v => field.SetValueWithoutNotify(v)).AddTo(this);
            opacityContainer.Add(field);
            
            rootContainer.Add(opacityContainer);

            GeneratedNode.AddContent(rootContainer);
        }

        /// <summary>
        /// With a target, saves its GUID and the layer's live opacity rather than currentOpacity.
        /// Without one, keeps whatever the data already holds.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            layerOpacityModuleData = (LayerOpacityModuleData)md;

            if (targetLayerAPI != null)
            {
                layerOpacityModuleData.layerGUID = targetLayerAPI.GetGUID();
                layerOpacityModuleData.opacity = targetLayerAPI.GetOpacity().Value;
            }

            md = layerOpacityModuleData;
            return md;
        }

        public override VisualElement CreateControlUI()
        {
            VisualElement content = new VisualElement();

            // 不透明度スライダー
            var slider = new Slider("Opacity", 0f, 1f, SliderDirection.Horizontal);
            // The slider limits opacity to the range 0 to 1 and starts from the current value.
            slider.value = currentOpacity.Value;
            slider.showInputField = true;
            slider.RegisterValueChangedCallback(evt =>
            {
                currentOpacity.Value = evt.newValue;
                if (targetLayerAPI != null)
                {
                    targetLayerAPI.SetOpacity(evt.newValue);
                }
            });

            // リアクティブプロパティと同期
            currentOpacity.Subscribe(v => slider.SetValueWithoutNotify(v)).AddTo(this);

            content.Add(slider);

            return content;
        }

        protected override void OnModuleDestroy()
        {
            // Drops the layer opacity subscription, which, unlike the others, is not bound to the
            // module's lifetime through AddTo.
            layerSubscription?.Dispose();
        }
    }
}
