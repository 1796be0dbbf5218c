/*
 * Binds a graph node to one layer and reads and writes that layer's blend mode as an integer index
 * into the BlendMode names. The layer is picked through the Layer port, the node's layer dropdown
 * or a control endpoint, each of which is handed selectedLayerIndex; OnDropdownChange then
 * switches the target layer and subscribes to its blend mode, copying each value into currentBlend
 * and the Out port. Blend values from the In port or either blend dropdown are wrapped into range,
 * stored in currentBlend and pushed to the target layer. Saved data keeps the layer GUID and blend
 * index; ApplyLoadedState replays them, and GetDerivedModuleData refreshes them from the live
 * layer before they are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SymeVex.Layer;
using SymeVex.SynapseApps;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Layer", "LayerBlendMode", "LayerBlendMode", 0, "LayerBlendMode")]
    public class LayerBlendModeModule : Module
    {
        [SerializeField]
        LayerBlendModeModuleData layerBlendModeModuleData;

        [Serializable]
        public class LayerBlendModeModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// An empty GUID means no layer is selected; OnDropdownChange writes it back to empty
            /// when the selection falls out of range.
            /// </summary>
            public string layerGUID;
            /// <summary>
            /// Stored as a raw index and only wrapped when read, so a saved value outside the enum
            /// range still loads.
            /// </summary>
            public int    blendMode;
        }
        
        // UI references
        ILayerAPI      targetLayerAPI;
        DropdownField  layerDropdown;
        DropdownField  blendDropdown;
        IDisposable    layerSubscription;
        
        /// <summary>
        /// Indexes from the dropdowns and ports are cast straight to BlendMode, so a name's
        /// position in this array is treated as its enum value.
        /// </summary>
        static readonly string[] BlendNames = Enum.GetNames(typeof(BlendMode));
        static readonly int BlendCount = BlendNames.Length;

        /// <summary>
        /// Wraps an arbitrary integer into the valid range [0..BlendCount).
        /// </summary>
        static int WrapIndex(int v) => ((v % BlendCount) + BlendCount) % BlendCount;

        /// <summary>
        /// Builds fresh data with no layer and blend 0, and syncs currentBlend so the UI starts on
        /// the first blend name.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            layerBlendModeModuleData = new LayerBlendModeModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID   = id,
                layerGUID  = "",
                blendMode  = 0
            };

            currentBlend.Value = layerBlendModeModuleData.blendMode;
            return layerBlendModeModuleData;
        }

        /// <summary>
        /// Returns false for data of another type, so the caller can try a different handler; a
        /// loaded blend of -1 becomes BlendCount - 1 through WrapIndex.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // only handle when it’s our own LayerBlendModeModuleData
            if (!PolymorphicModuleData.TryCast<LayerBlendModeModuleData>(baseData, rawJson, out var md))
                return false;

            // cache it
            layerBlendModeModuleData = md;

            // wrap the loaded blend mode index back into [0..BlendCount)
            currentBlend.Value = WrapIndex(layerBlendModeModuleData.blendMode);

            // Points the base module's data at this loaded instance, so later saves start from it.
            moduleData               = layerBlendModeModuleData;
            return true;
        }

        /// <summary>
        /// Subscriptions are registered before ApplyLoadedState so that its forced notifications
        /// reach OnDropdownChange.
        /// </summary>
        protected override void SetupEvent()
        {
            // 1) Target Layer selection
            LayerTargetPort.Bind(
                layerInput,
                () =>
                {
                    // The layer list is refreshed before it is handed to the port, so a connection
                    // sees layers added since the last refresh.
                    UpdateLayerAPIs();
                    return layerApis;
                },
                selectedLayerIndex,
                () => layerDropdown).AddTo(this);

            // 2) Blend mode from the IntInput updates targetLayerAPI
            intInput.OnIntChanged.Subscribe(value =>
            {
                // A value of BlendCount + 1 wraps to 1, and a negative value wraps from the end.
                var wrapped = WrapIndex(value);
                currentBlend.Value = wrapped;
                if (targetLayerAPI != null)
                    targetLayerAPI.SetBlendMode((BlendMode)wrapped);
            }).AddTo(this);

            // 3) Layer dropdown selection
            selectedLayerIndex
                .Subscribe(value => { OnDropdownChange(value); })
                .AddTo(this);

            // Passes false so the first setup does not overwrite the layer's current blend mode
            // with the saved one.
            ApplyLoadedState(false); // first time module is set up or data is loaded
        }

        public override void RefreshFromData()
        {
            ApplyLoadedState(true);
        }

        /// <summary>
        /// Resolves the saved GUID to an index, or -1 when it is empty or no longer found, and
        /// force-notifies so OnDropdownChange runs even if the index did not change.
        /// </summary>
        void ApplyLoadedState(bool pushBlendToLayer)
        {
            UpdateLayerAPIs();

            var idx = string.IsNullOrEmpty(layerBlendModeModuleData.layerGUID)
                ? -1
                : GetIndexByGUID(layerBlendModeModuleData.layerGUID);
            selectedLayerIndex.SetValueAndForceNotify(idx);

            var blend = WrapIndex(layerBlendModeModuleData.blendMode);
            currentBlend.SetValueAndForceNotify(blend);

            // Skip on first setup so the layer's own value is not overwritten.
            if (pushBlendToLayer && idx >= 0 && targetLayerAPI != null)
                targetLayerAPI.SetBlendMode((BlendMode)blend);
        }

        /// <summary>
        /// Adds one layer-selection endpoint to the base endpoints; selecting by GUID refreshes the
        /// layer list first so new layers can be matched.
        /// </summary>
        public override IEnumerable<ControlEndpoint> GetControlEndpoints()
        {
            foreach (var c in base.GetControlEndpoints()) yield return c;
            yield return LayerSelectionEndpoint.Create(
                layerInput,
                () => targetLayerAPI,
                LayerTargetPort.SelectByGuid(selectedLayerIndex, () =>
                {
                    UpdateLayerAPIs();
                    return layerApis;
                }),
                selectedLayerIndex,
                () => { UpdateLayerAPIs(); return layerApis; });
        }

        void UpdateLayerAPIs()
        {
            // Takes the provider's current list, then rebuilds the dropdown choices from it.
            layerApis = LayerAPIProvider.Instance.LayerAPIList;
            UpdateDropdownOptions();
        }

        void UpdateDropdownOptions()
        {
            // Before InitCustomUI has run there is no dropdown, so only the list is refreshed.
            if (layerDropdown == null) return;

        // Choice positions line up with layerApis, which lets dropdown indexes be used as layer
        // indexes.
        var opts = layerApis.Select(l => l.GetLayerName().Value).ToList();
            layerDropdown.choices = opts.Count > 0 ? opts : new List<string> { "No Layers" };

            if (targetLayerAPI != null)
            {
                var idx = GetIndexByGUID(targetLayerAPI.GetGUID());
                if (idx >= 0 && idx < opts.Count)
                    layerDropdown.SetValueWithoutNotify(opts[idx]);
            }
            else
            {
                // "None" is not among the choices; it is shown without notifying so no selection
                // change fires.
                layerDropdown.SetValueWithoutNotify("None");
            }
        }

        /// <summary>
        /// Linear search returning the first match, or -1 when no layer has the GUID.
        /// </summary>
        int GetIndexByGUID(string guid)
        {
            for (var i = 0; i < layerApis.Count; i++)
                if (layerApis[i].GetGUID() == guid) return i;
            return -1;
        }

        /// <summary>
        /// Any index outside the list, including -1, clears the target, outputs 0 and forgets the
        /// saved GUID.
        /// </summary>
        void OnDropdownChange(int value)
        {
            if (value < 0 || value >= layerApis.Count)
            {
                layerSubscription?.Dispose();
                layerSubscription = null;
                targetLayerAPI    = null;
                oldIndex = value;
                intOutput.OnNext(0);

                if (layerBlendModeModuleData != null)
                {
                    layerBlendModeModuleData.layerGUID = "";
                }
                    
                return;
            }

            // The previous layer's blend subscription is dropped before the new one is made, so
            // only the selected layer feeds currentBlend and the Out port.
            layerSubscription?.Dispose();
            var lastLayerAPI = targetLayerAPI;
            targetLayerAPI   = layerApis[value];

            if (targetLayerAPI != null)
            {
                layerSubscription = targetLayerAPI.GetBlendMode()
                    .Subscribe(mode =>
                    {
                        currentBlend.Value = (int)mode;
                        intOutput.OnNext((int)mode);
                    });
            }

            // Re-bind upstream/downstream only when the selected layer actually changed.
            if (!ReferenceEquals(lastLayerAPI, targetLayerAPI))
            {
                // Reconnecting both ports lets upstream and downstream nodes re-read values from
                // the newly selected layer.
                this.intInput.Port?.ReconnectFromIn();
                this.intOutput.Port?.ReconnectFromOut();
            }

            oldIndex = value;
        }

        /// <summary>
        /// Builds the in-node UI: a layer dropdown and a blend dropdown, both kept in step with the
        /// reactive properties.
        /// </summary>
        public override void InitCustomUI()
        {
            if (layerApis == null)
                layerApis = new List<ILayerAPI>();
            
            UpdateLayerAPIs();

            var root = new VisualElement
            {
                style = { flexDirection = FlexDirection.Column }
            };
            root.AddToClassList("non-draggable-node-ui");

            var labelList = layerApis.Count > 0
                ? layerApis.Select(l => l.GetLayerName().Value).ToList()
                : new List<string> { "No Layers" };

            // Starts at index 0, then shows "None" until a saved GUID is matched below.
            layerDropdown = new DropdownField("Layer", labelList, 0);
            layerDropdown.SetValueWithoutNotify("None");

            if (layerBlendModeModuleData != null && !string.IsNullOrEmpty(layerBlendModeModuleData.layerGUID))
            {
                var idx = GetIndexByGUID(layerBlendModeModuleData.layerGUID);
                if (idx >= 0 && idx < labelList.Count)
                {
                    layerDropdown.SetValueWithoutNotify(labelList[idx]);
                    selectedLayerIndex.SetValueAndForceNotify(idx);
                }
            }

            layerDropdown.RegisterValueChangedCallback(evt =>
            {
                // With no layers the only choice is "No Layers", giving index 0; OnDropdownChange
                // then sees 0 >= 0 layers and clears the target.
                var idx = layerDropdown.choices.IndexOf(evt.newValue);
                if (idx >= 0)
                    selectedLayerIndex.SetValueAndForceNotify(idx);
            });
            // Refreshing on hover keeps the choices current with layers created or renamed since
            // the last open.
            layerDropdown.RegisterCallback<PointerEnterEvent>(_ =>
            {
                UpdateLayerAPIs();
            });
            root.Add(layerDropdown);
            // Registers the dropdown as the on-screen anchor for the "layer" control endpoint.
            ControlEndpointAnchors.Register(this, "layer", layerDropdown);

            blendDropdown = new DropdownField("Blend", BlendNames.ToList(), WrapIndex(currentBlend.Value));
            blendDropdown.RegisterValueChangedCallback(evt =>
            {
                var idx = blendDropdown.choices.IndexOf(evt.newValue);
                if (idx >= 0)
                {
                    currentBlend.Value = idx;
                    if (targetLayerAPI != null)
                        targetLayerAPI.SetBlendMode((BlendMode)idx);
                }
            });
            // SetValueWithoutNotify keeps this update from firing the dropdown callback and
            // writing currentBlend back again.
            currentBlend.Subscribe(v =>
            {
                blendDropdown.SetValueWithoutNotify(BlendNames[WrapIndex(v)]);
            }).AddTo(this);
            root.Add(blendDropdown);

            GeneratedNode.AddContent(root);
        }

        /// <summary>
        /// A live target layer wins over stored values; with no target, the GUID and blend already
        /// in the data are returned unchanged.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            layerBlendModeModuleData = (LayerBlendModeModuleData)md;

            if (this.targetLayerAPI != null)
            {
                layerBlendModeModuleData.layerGUID = this.targetLayerAPI.GetGUID();
                layerBlendModeModuleData.blendMode = (int)this.targetLayerAPI.GetBlendMode().Value;
            }

            md = layerBlendModeModuleData;
            return md;
        }

        /// <summary>
        /// Builds a separate blend dropdown for control surfaces; it shares currentBlend with the
        /// in-node dropdown, so a change in either shows in both.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var root = new VisualElement();
            var dropdown = new DropdownField("Blend", BlendNames.ToList(), WrapIndex(currentBlend.Value));
            dropdown.RegisterValueChangedCallback(evt =>
            {
                var idx = dropdown.choices.IndexOf(evt.newValue);
                if (idx >= 0)
                {
                    currentBlend.Value = idx;
                    if (targetLayerAPI != null)
                        targetLayerAPI.SetBlendMode((BlendMode)idx);
                }
            });
            currentBlend.Subscribe(v =>
            {
                dropdown.SetValueWithoutNotify(BlendNames[WrapIndex(v)]);
            }).AddTo(this);
            root.Add(dropdown);
            return root;
        }

        /// <summary>
        /// Order -1 places the Layer port ahead of the BlendMode ports.
        /// </summary>
        [InputPort("Layer", "Layer", -1)]
        public LayerInput layerInput = new LayerInput();

        [InputPort("In", "BlendMode", 0)]
        public IntInput intInput = new IntInput(false);

        [OutputPort("Out", "BlendMode", 0)]
        public IntOutput intOutput = new IntOutput();

        List<ILayerAPI> layerApis = new List<ILayerAPI>();
        /// <summary>
        /// Shared blend index written by the ports, both dropdowns and the layer subscription.
        /// </summary>
        public ReactiveProperty<int> currentBlend = new ReactiveProperty<int>(0);

        /// <summary>
        /// Holds -1 when no layer is selected.
        /// </summary>
        [NotAppSettable]
        public ReactiveProperty<int> selectedLayerIndex = new ReactiveProperty<int>(-1);

        int oldIndex = -1;

        /// <summary>
        /// The layer subscription is disposed here; subscriptions added with AddTo(this) are tied
        /// to the module's lifetime instead.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            layerSubscription?.Dispose();
        }
    }
}
