/*
 * Keeps one selected entry of the shared layer list and publishes it as a layer reference and an
 * index. The entry can be chosen by an integer input, by previous/next triggers, by a node
 * dropdown or by a control endpoint. Every path ends in a forced set of selectedLayerIndex, whose
 * subscriber OnSelectionChanged resolves the index against layerApis, records the GUID in
 * selectData and emits both outputs. A saved GUID or an index that arrives before a matching layer
 * exists is parked in pendingLayerGuid or pendingIndexInput, and Update applies it once the list
 * allows. SelectorView rebuilds its choices from the same list whenever the selection changes or
 * layerListChanged fires.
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
    /// Selects a Layer by index or by stepping to adjacent Layers.
    /// </summary>
    [SymeVex.UIToolkit.NodeCategory("Layer", "LayerSelect", "Pick a target layer and send it to Layer ports (index / prev / next)")]
    public class LayerSelectModule : Module
    {
        [InputPort("Index", "Index", 0)]
        public UIToolkit.IntInput indexInput = new(false);
        [InputPort("Prev", "Prev", 1)]
        public UIToolkit.TriggerInput prevInput = new(true);
        [InputPort("Next", "Next", 2)]
        public UIToolkit.TriggerInput nextInput = new(true);
        [OutputPort("Layer", "Layer", 0)]
        public UIToolkit.LayerOutput layerOutput = new();
        [OutputPort("Index", "Index", 1)]
        public UIToolkit.IntOutput indexOutput = new();

        [SynapseApps.NotAppSettable]
        public ReactiveProperty<int> selectedLayerIndex = new ReactiveProperty<int>(-1);

        [SerializeField] private LayerSelectModuleData selectData;
        /// <summary>
        /// Non-empty only while a saved GUID has not yet been found in the layer list; Update keeps
        /// looking for it each frame.
        /// </summary>
        private string pendingLayerGuid = "";
        /// <summary>
        /// An index that came in while the layer list was empty, or -1 when none is waiting.
        /// </summary>
        private int pendingIndexInput = -1;
        private List<ILayerAPI> layerApis = new ();
        private ILayerAPI targetLayerAPI;
        /// <summary>
        /// Guards SyncIndexToLayerOrder against re-entry. Its forced set runs OnSelectionChanged,
        /// which fires layerListChanged, whose view refresh calls UpdateLayerAPIs and would sync
        /// again.
        /// </summary>
        private bool syncingIndex;
        /// <summary>
        /// Fired after each processed selection so attached SelectorViews redraw.
        /// </summary>
        private readonly Subject<Unit> layerListChanged = new ();

        [Serializable]
        public class LayerSelectModuleData : PolymorphicModuleData
        {
            public string layerGUID;
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            selectData = new LayerSelectModuleData();
            selectData.moduleType = ModuleType.Normal;
            selectData.moduleID = id;
            selectData.layerGUID = "";
            return selectData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<LayerSelectModuleData>(baseData, rawJson, out var loaded))
            {
                selectData = loaded;
                moduleData = selectData;
                // Re-resolves the loaded GUID at once so the outputs match the restored data.
                RestoreSavedGuid();
                return true;
            }
            return false;
        }

        public override void RefreshFromData()
        {
            RestoreSavedGuid();
        }

        /// <summary>
        /// The selection subscriber is attached before any input or restore can set the index, so
        /// every later set reaches OnSelectionChanged.
        /// </summary>
        protected override void SetupEvent()
        {
            UpdateLayerAPIs();

            selectedLayerIndex
                .Subscribe(OnSelectionChanged)
                .AddTo(this);

            // Skip(1) drops the first value the stream delivers, so only later index changes pick
            // a layer.
            indexInput.OnIntChanged
                .Skip(1)
                .Subscribe(index =>
                {
                    UpdateLayerAPIs();
                    // With no layers the request is parked, and Update applies it when layers
                    // appear.
                    if (layerApis.Count == 0)
                    {
                        pendingIndexInput = index;
                        return;
                    }

                    pendingIndexInput = -1;
                    pendingLayerGuid = "";
                    // Out-of-range requests are clamped rather than rejected: with 3 layers, 7
                    // selects 2 and -4 selects 0.
                    selectedLayerIndex.SetValueAndForceNotify(Mathf.Clamp(index, 0, layerApis.Count - 1));
                })
                .AddTo(this);

            prevInput.OnTriggerChanged.Subscribe(_ => Step(-1)).AddTo(this);
            nextInput.OnTriggerChanged.Subscribe(_ => Step(1)).AddTo(this);

            // A saved GUID is restored only if one exists; otherwise the selection stays at its
            // initial -1.
            if (!string.IsNullOrEmpty(selectData.layerGUID))
            {
                RestoreSavedGuid();
            }
        }

        /// <summary>
        /// Wraps around the list. With 4 layers, next from 3 gives (3+1+4)%4 = 0 and prev from 0
        /// gives (0-1+4)%4 = 3. With no current layer, next picks 0 and prev picks 3.
        /// </summary>
        private void Step(int direction)
        {
            UpdateLayerAPIs();
            int count = layerApis.Count;
            if (count == 0) return;

            // Clears any pending GUID so Update does not later replace the user's step with the
            // restored layer.
            pendingLayerGuid = "";
            int current = targetLayerAPI != null ? LayerTargetPort.IndexOf(layerApis, targetLayerAPI.GetGUID()) : -1;
            int next = current < 0
                ? (direction > 0 ? 0 : count - 1)
                : ((current + direction + count) % count);
            selectedLayerIndex.SetValueAndForceNotify(next);
        }

        /// <summary>
        /// Used by serialized controls and in-app control surfaces so they share the node dropdown's validation.
        /// </summary>
        private void SelectByGuid(string guid)
        {
            UpdateLayerAPIs();
            pendingLayerGuid = "";
            // If IndexOf yields a negative index for an unknown or empty GUID, OnSelectionChanged
            // clears the selection.
            selectedLayerIndex.SetValueAndForceNotify(LayerTargetPort.IndexOf(layerApis, guid));
        }

        private void RestoreSavedGuid()
        {
            UpdateLayerAPIs();
            string savedGuid = selectData?.layerGUID;
            int index = LayerTargetPort.IndexOf(layerApis, savedGuid);
            // A GUID that is not found is kept as pending so the layer can be picked up when it
            // appears. An empty GUID leaves nothing pending.
            pendingLayerGuid = index < 0 && !string.IsNullOrEmpty(savedGuid) ? savedGuid : "";
            selectedLayerIndex.SetValueAndForceNotify(index);
        }

        private void OnSelectionChanged(int value)
        {
            if (value < 0 || value >= layerApis.Count)
            {
                targetLayerAPI = null;
                // While a restore is pending the stored GUID is kept, so saving during that time
                // does not lose it.
                if (string.IsNullOrEmpty(pendingLayerGuid))
                {
                    selectData.layerGUID = "";
                }
                // Downstream ports receive LayerRef.None and index -1 for "no layer".
                layerOutput.OnNext(LayerRef.None);
                indexOutput.OnNext(-1);
                RefreshDisplay();
                return;
            }

            targetLayerAPI = layerApis[value];
            pendingLayerGuid = "";
            // The GUID, not the index, is what gets persisted, because indices shift when layers
            // are reordered.
            selectData.layerGUID = targetLayerAPI.GetGUID();
            layerOutput.OnNext(LayerRef.FromGuid(selectData.layerGUID));
            indexOutput.OnNext(value);
            RefreshDisplay();
        }

        private void RefreshDisplay()
        {
            layerListChanged.OnNext(Unit.Default);
        }

        private void UpdateLayerAPIs()
        {
            // Takes the provider's current list, then re-derives the index in case the selected
            // layer has moved.
            layerApis = LayerAPIProvider.Instance.LayerAPIList;
            SyncIndexToLayerOrder();
        }

        /// <summary>
        /// Runs each frame with a fixed priority: a parked index first, then a pending GUID, and
        /// only then re-syncing the index to the chosen layer's position.
        /// </summary>
        private void Update()
        {
            layerApis = LayerAPIProvider.Instance.LayerAPIList;

            if (pendingIndexInput >= 0 && layerApis.Count > 0)
            {
                int requested = pendingIndexInput;
                pendingIndexInput = -1;
                pendingLayerGuid = "";
                selectedLayerIndex.SetValueAndForceNotify(Mathf.Clamp(requested, 0, layerApis.Count - 1));
                return;
            }

            if (!string.IsNullOrEmpty(pendingLayerGuid))
            {
                int index = LayerTargetPort.IndexOf(layerApis, pendingLayerGuid);
                if (index >= 0)
                {
                    // Only a found GUID is applied. OnSelectionChanged then clears
                    // pendingLayerGuid, which ends the per-frame search.
                    selectedLayerIndex.SetValueAndForceNotify(index);
                }
                return;
            }

            if (targetLayerAPI == null) return;

            SyncIndexToLayerOrder();
        }

        /// <summary>
        /// If the selected layer moved from position 2 to 0, the index becomes 0 and outputs are
        /// re-emitted. If the layer left the list, the negative index clears the selection.
        /// </summary>
        private void SyncIndexToLayerOrder()
        {
            if (syncingIndex || targetLayerAPI == null) return;

            int index = LayerTargetPort.IndexOf(layerApis, targetLayerAPI.GetGUID());
            // Skips when nothing moved, so per-frame calls emit nothing in the steady state.
            if (index == selectedLayerIndex.Value) return;

            syncingIndex = true;
            try
            {
                selectedLayerIndex.SetValueAndForceNotify(index);
            }
            finally
            {
                syncingIndex = false;
            }
        }

        public override void InitCustomUI()
        {
            UpdateLayerAPIs();
            var nodeUI = new SelectorView(this, compact: true);
            // Registers the compact node dropdown as the anchor for the "layer" control endpoint.
            UIToolkit.ControlEndpointAnchors.Register(this, "layer", nodeUI.Dropdown);
            GeneratedNode.AddContent(nodeUI);
        }

        public override VisualElement CreateControlUI()
        {
            UpdateLayerAPIs();
            // Non-compact view for control surfaces; its name label is hidden.
            return new SelectorView(this, compact: false);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            selectData = (LayerSelectModuleData)md;
            // Without a current target, the stored GUID is left as is, so a pending restore GUID
            // is still saved.
            if (targetLayerAPI != null)
            {
                selectData.layerGUID = targetLayerAPI.GetGUID();
            }
            return selectData;
        }

        public override IEnumerable<UIToolkit.ControlEndpoint> GetControlEndpoints()
        {
            foreach (UIToolkit.ControlEndpoint endpoint in base.GetControlEndpoints())
            {
                yield return endpoint;
            }

            // The endpoint reads the current target, selects through SelectByGuid and observes
            // selectedLayerIndex against a freshly updated list.
            yield return LayerSelectionEndpoint.Create(
                () => targetLayerAPI,
                SelectByGuid,
                selectedLayerIndex,
                () =>
                {
                    UpdateLayerAPIs();
                    return layerApis;
                });
        }

        /// <summary>
        /// optionGuids runs parallel to the dropdown choices: index 0 is "None" with an empty GUID,
        /// and later entries follow layerApis order.
        /// </summary>
        private sealed class SelectorView : VisualElement
        {
            public DropdownField Dropdown { get; }
            private readonly LayerSelectModule owner;
            private readonly Label nameLabel;
            private readonly CompositeDisposable disposables = new CompositeDisposable();
            private readonly List<string> optionGuids = new List<string>();

            public SelectorView(LayerSelectModule owner, bool compact)
            {
                this.owner = owner;
                AddToClassList("non-draggable-node-ui");
                style.flexDirection = FlexDirection.Column;

                Dropdown = new DropdownField("Layer", new List<string> { "None" }, 0);
                Dropdown.name = "layer-dropdown";
                Dropdown.SetValueWithoutNotify("None");
                Dropdown.RegisterValueChangedCallback(evt =>
                {
                    // Maps the chosen text back to a position. IndexOf returns the first choice
                    // with that text.
                    int index = Dropdown.choices.IndexOf(evt.newValue);
                    if (index >= 0 && index < optionGuids.Count)
                    {
                        // Choosing "None" passes an empty GUID, which clears the selection.
                        owner.SelectByGuid(optionGuids[index]);
                    }
                });
                // Hovering refreshes the choices so layers added since the last refresh show up.
                Dropdown.RegisterCallback<PointerEnterEvent>(_ => Refresh());
                Add(Dropdown);

                nameLabel = new Label("None");
                nameLabel.style.fontSize = 14;
                nameLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
                nameLabel.style.marginTop = 4;
                nameLabel.style.alignSelf = Align.Center;
                nameLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
                nameLabel.pickingMode = PickingMode.Ignore;
                nameLabel.style.display = compact ? DisplayStyle.Flex : DisplayStyle.None;
                Add(nameLabel);

                // Subscriptions live only while the view is attached. Detach disposes them and a
                // later attach binds them again.
                RegisterCallback<AttachToPanelEvent>(_ => Bind());
                RegisterCallback<DetachFromPanelEvent>(_ => disposables.Clear());
            }

            private void Bind()
            {
                owner.selectedLayerIndex.Subscribe(_ => Refresh()).AddTo(disposables);
                owner.layerListChanged.Subscribe(_ => Refresh()).AddTo(disposables);
                // An initial refresh is needed because nothing fires until the selection or the
                // list changes.
                Refresh();
            }

            private void Refresh()
            {
                // Refresh calls UpdateLayerAPIs, which can re-enter selection handling. That is
                // why syncingIndex exists.
                owner.UpdateLayerAPIs();

                var choices = new List<string> { "None" };
                choices.AddRange(LayerTargetPort.UniqueLayerNames(owner.layerApis));

                optionGuids.Clear();
                optionGuids.Add("");
                foreach (var layer in owner.layerApis)
                {
                    optionGuids.Add(layer.GetGUID());
                }

                Dropdown.choices = choices;
                // The position is looked up by GUID in optionGuids, which already includes the
                // leading "None" slot.
                int selected = owner.targetLayerAPI != null ? optionGuids.IndexOf(owner.targetLayerAPI.GetGUID()) : -1;
                if (selected < 0 && !string.IsNullOrEmpty(owner.pendingLayerGuid))
                {
                    // While a saved GUID is still unresolved, the view shows a placeholder that is
                    // not one of the choices, instead of "None".
                    Dropdown.SetValueWithoutNotify("Restoring...");
                    nameLabel.text = "Restoring...";
                    return;
                }
                if (selected < 0) selected = 0;

                // With no target and nothing pending, selected is 0 and the view shows "None".
                Dropdown.SetValueWithoutNotify(choices[selected]);
                nameLabel.text = choices[selected];
            }
        }
    }
}
