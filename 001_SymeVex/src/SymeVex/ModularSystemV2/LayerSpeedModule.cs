/*
 * Binds a node to one layer from the shared list and relays that layer's speed. A float input, the
 * node's field or the control slider write speed into the layer. The layer's own speed stream is
 * forwarded to floatOutput and currentSpeed. The layer is chosen through selectedLayerIndex, which
 * is set by the Layer input binding, the dropdown, a control endpoint or a saved GUID.
 * OnDropdownChange resolves that index, swaps the speed subscription and reconnects the float
 * ports when the target changes. GetDerivedModuleData copies the target's GUID and live speed into
 * layerSpeedModuleData before saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.Layer;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Layerのスピードを制御するModule
    /// </summary>
    [SymeVex.UIToolkit.NodeCategory("Layer", "LayerSpeed", "LayerSpeed")]
    public class LayerSpeedModule : Module
    {
        [InputPort("Layer", "Layer", -1)]
        public UIToolkit.LayerInput layerInput = new ();

        [InputPort("In", "Speed", 0)]
        public UIToolkit.FloatInput floatInput = new UIToolkit.FloatInput(autoConnect: false);

        [OutputPort("Out", "Speed", 0)]
        public UIToolkit.FloatOutput floatOutput = new();

        private List<ILayerAPI> layerApis = new ();

        private ILayerAPI targetLayerAPI;

        [Serializable]
        public class LayerSpeedModuleData : PolymorphicModuleData
        {
            public string layerGUID;
            /// <summary>
            /// Default speed used for a new module and as currentSpeed's starting value.
            /// </summary>
            public float speed = 1f;
        }

        [SerializeField] private LayerSpeedModuleData layerSpeedModuleData;

        /// <summary>
        /// Shared by the node field, the control slider and the layer subscription. Each UI pushes
        /// its edits here and mirrors changes back without notify.
        /// </summary>
        public ReactiveProperty<float> currentSpeed = new ReactiveProperty<float>(1f);

        /// <summary>
        /// Stays null until InitCustomUI runs, so UpdateDropdownOptions does nothing before then.
        /// </summary>
        DropdownField layerDropdown;
        /// <summary>
        /// Subscription to the current target's speed stream. It is replaced on each selection and
        /// disposed on clear or destroy.
        /// </summary>
        System.IDisposable layerSubscription;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            layerSpeedModuleData = new LayerSpeedModuleData();
            layerSpeedModuleData.moduleType = ModuleType.Normal;
            layerSpeedModuleData.moduleID = id;
            layerSpeedModuleData.layerGUID = "";
            layerSpeedModuleData.speed = 1f;
            currentSpeed.Value = layerSpeedModuleData.speed;
            return layerSpeedModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<LayerSpeedModuleData>(baseData, rawJson, out var loaded))
            {
                layerSpeedModuleData = loaded;
                currentSpeed.Value = layerSpeedModuleData.speed;
                moduleData = layerSpeedModuleData;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // The dropdown is passed as a getter because it does not exist yet when SetupEvent
            // runs.
            LayerTargetPort.Bind(layerInput, () =>
            {
                UpdateLayerAPIs();
                return layerApis;
            }, selectedLayerIndex, () => layerDropdown).AddTo(this);
            UpdateLayerAPIs();

            // Input speed always updates currentSpeed, but it reaches a layer only when one is
            // targeted.
            floatInput.OnFloatChanged.Subscribe(value =>
            {
                currentSpeed.Value = value;
                if (targetLayerAPI != null)
                {
                    var layer = targetLayerAPI.GetGameObject().GetComponent<Layer.Layer>();
                    layer?.SetSpeed(value);
                }
            }).AddTo(this);

            // Subscribed before the restore below so the restored index reaches OnDropdownChange.
            selectedLayerIndex.Subscribe(value => OnDropdownChange(value)).AddTo(this);

            if (!string.IsNullOrEmpty(layerSpeedModuleData.layerGUID))
            {
                // If the GUID is not in the list yet, the index is -1 and OnDropdownChange clears
                // the stored GUID.
                int restoredIndex = GetIndexByGUID(layerSpeedModuleData.layerGUID);
                selectedLayerIndex.SetValueAndForceNotify(restoredIndex);
            }

            // Forces the saved speed into currentSpeed, replacing the value the selected layer's
            // speed may have just put there, so UI mirrors show the saved value.
            currentSpeed.SetValueAndForceNotify(layerSpeedModuleData.speed);
        }

        public override System.Collections.Generic.IEnumerable<UIToolkit.ControlEndpoint> GetControlEndpoints()
        {
            foreach (UIToolkit.ControlEndpoint endpoint in base.GetControlEndpoints())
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
            layerApis = LayerAPIProvider.Instance.LayerAPIList;
            UpdateDropdownOptions();
        }

        private void UpdateDropdownOptions()
        {
            // Does nothing until InitCustomUI has created the dropdown.
            if (layerDropdown == null) return;

            List<string> newOptions = new List<string>();
            foreach (var layerAPI in layerApis)
            {
                newOptions.Add(layerAPI.GetLayerName().Value);
            }
            // An empty list still gets one placeholder choice, so the dropdown always has an
            // option.
            layerDropdown.choices = newOptions.Count > 0 ? newOptions : new List<string> { "No Layers" };

            if (targetLayerAPI != null)
            {
                int index = GetIndexByGUID(targetLayerAPI.GetGUID());
                // If the target is no longer in the list, the shown value is left unchanged.
                if (index >= 0 && index < newOptions.Count)
                {
                    layerDropdown.SetValueWithoutNotify(newOptions[index]);
                }
            }
            else
            {
                // "None" is set as the value even though it is not among the choices.
                layerDropdown.SetValueWithoutNotify("None");
            }
        }

        /// <summary>
        /// Linear scan that returns the first matching position, or -1 when no layer has the GUID.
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

        [SynapseApps.NotAppSettable]
        public ReactiveProperty<int> selectedLayerIndex = new ReactiveProperty<int>(-1);
        int oldIndex = -1;
        /// <summary>
        /// ドロップダウンの値もしくはGUIDが変更された際にSpeedの値を変える
        /// </summary>
        /// <param name="value"></param>
        private void OnDropdownChange(int value)
        {
            // An index outside the list clears the target, stops following its speed, emits 0 on
            // the output and erases the stored GUID.
            if (value < 0 || value >= layerApis.Count)
            {
                layerSubscription?.Dispose();
                layerSubscription = null;
                targetLayerAPI = null;
                oldIndex = -1;
                floatOutput.OnNext(0f);
                if (layerSpeedModuleData != null)
                {
                    layerSpeedModuleData.layerGUID = "";
                }
                return;
            }
            // The previous layer's speed subscription is dropped before the new layer is resolved,
            // so only one layer feeds the output.
            layerSubscription?.Dispose();
            var prev = targetLayerAPI;
            targetLayerAPI = layerApis[value];
            var layer = targetLayerAPI.GetGameObject().GetComponent<Layer.Layer>();
            if (layer != null)
            {
                // The current speed is pushed immediately, then changes are relayed as the layer
                // reports them.
                floatOutput.OnNext(layer.GetSpeed().Value);
                currentSpeed.Value = layer.GetSpeed().Value;
                layerSubscription = layer.GetSpeed().Subscribe(speed =>
                {
                    currentSpeed.Value = speed;
                    floatOutput.OnNext(speed);
                });
            }

            // Ports are reconnected only when the target actually changes. Re-selecting the same
            // layer keeps existing connections.
            if (prev != targetLayerAPI)
            {
                floatInput.Port?.ReconnectFromIn();
                floatOutput.Port?.ReconnectFromOut();
            }
            oldIndex = value;
        }

        public override void InitCustomUI()
        {
            if (layerApis == null) layerApis = new List<ILayerAPI>();
            UpdateLayerAPIs();

            VisualElement wrapper = new VisualElement();
            wrapper.style.flexDirection = FlexDirection.Column;
            wrapper.AddToClassList("non-draggable-node-ui");

            // Options are built in layerApis order, so a choice's position equals the layer index.
            List<string> options = layerApis.Count>0 ? layerApis.Select(l => l.GetLayerName().Value).ToList() :
                new List<string> { "No Layers" };
            layerDropdown = new DropdownField("Layer", options, defaultIndex: 0);
            layerDropdown.SetValueWithoutNotify("None");

            // Restores the saved layer into both the dropdown and the selection when the GUID is
            // found.
            if (layerSpeedModuleData != null && !string.IsNullOrEmpty(layerSpeedModuleData.layerGUID))
            {
                int restoredIndex = GetIndexByGUID(layerSpeedModuleData.layerGUID);
                if (restoredIndex >= 0 && restoredIndex < options.Count)
                {
                    layerDropdown.SetValueWithoutNotify(options[restoredIndex]);
                    selectedLayerIndex.SetValueAndForceNotify(restoredIndex);
                }
            }

            layerDropdown.RegisterValueChangedCallback((evt) =>
            {
                // With duplicate layer names, IndexOf picks the first layer that has the chosen
                // name.
                int index = layerDropdown.choices.IndexOf(evt.newValue);
                if (index >= 0) selectedLayerIndex.SetValueAndForceNotify(index);
            });

            // Hovering rebuilds the choices from the provider's current list.
            layerDropdown.RegisterCallback<PointerEnterEvent>((evt) =>
            {
                UpdateLayerAPIs();
            });

            wrapper.Add(layerDropdown);
            UIToolkit.ControlEndpointAnchors.Register(this, "layer", layerDropdown);

            VisualElement speedRow = new VisualElement();
            speedRow.style.flexDirection = FlexDirection.Row;
            speedRow.style.alignItems = Align.Center;
            speedRow.style.marginTop = 4;

            Label speedLabel = new Label("Speed");
            speedLabel.style.width = 50;
            speedRow.Add(speedLabel);

            FloatField speedField = new FloatField();
            speedField.value = currentSpeed.Value;
            speedField.style.flexGrow = 1;

            // Field edits write to the target layer, whose speed stream then feeds currentSpeed
            // and the output again.
            speedField.RegisterValueChangedCallback((evt) =>
            {
                currentSpeed.Value = evt.newValue;
                if (targetLayerAPI != null)
                {
                    var layer = targetLayerAPI.GetGameObject().GetComponent<Layer.Layer>();
                    layer?.SetSpeed(evt.newValue);
                }
            });

            // Mirrors without notify so updating the field does not re-run its change callback.
            currentSpeed.Subscribe(v => speedField.SetValueWithoutNotify(v)).AddTo(this);

            speedRow.Add(speedField);
            wrapper.Add(speedRow);

            GeneratedNode.AddContent(wrapper);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            layerSpeedModuleData = (LayerSpeedModuleData)md;
            if (targetLayerAPI != null)
            {
                layerSpeedModuleData.layerGUID = targetLayerAPI.GetGUID();
                var layer = targetLayerAPI.GetGameObject().GetComponent<Layer.Layer>();
                if (layer != null)
                {
                    // The saved speed is read from the layer, not from currentSpeed. Without a
                    // target, the previously stored GUID and speed are kept.
                    layerSpeedModuleData.speed = layer.GetSpeed().Value;
                }
            }
            md = layerSpeedModuleData;
            return md;
        }

        public override VisualElement CreateControlUI()
        {
            VisualElement wrapper = new VisualElement();

            // The slider spans 0 to 4, with an input field for typed values.
            var slider = new Slider("Speed", 0f, 4f, SliderDirection.Horizontal, 0f);
            slider.value = currentSpeed.Value;
            slider.showInputField = true;

            slider.RegisterValueChangedCallback((evt) =>
            {
                currentSpeed.Value = evt.newValue;
                if (targetLayerAPI != null)
                {
                    var layer = targetLayerAPI.GetGameObject().GetComponent<Layer.Layer>();
                    layer?.SetSpeed(evt.newValue);
                }
            });

            // Keeps the slider in step with speed changes from any source without firing its own
            // callback.
            currentSpeed.Subscribe(v => slider.SetValueWithoutNotify(v)).AddTo(this);

            wrapper.Add(slider);

            return wrapper;
        }

        protected override void OnModuleDestroy()
        {
            // Stops following the target layer's speed once the module is destroyed.
            layerSubscription?.Dispose();
        }
    }
}
