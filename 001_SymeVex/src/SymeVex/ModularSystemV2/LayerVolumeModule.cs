/*
 * Binds one layer, chosen by dropdown, layer port or control endpoint, to a volume and mute state
 * that input ports, the node slider, the control UI and persisted data all write into. Each change
 * to that state pushes mute and volume to the selected layer's content player and emits the
 * effective volume on the output port. Setup subscribes to the reactive state before forcing the
 * saved values through it, so the first notification already reaches the bound layer.
 * GetDerivedModuleData writes the live state back into the serialized data, and TryLoadModuleData
 * or RefreshFromData apply it again.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using SymeVex.Content;
using SymeVex.Layer;
using SymeVex.SynapseApps;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using FlexDirection = UnityEngine.UIElements.FlexDirection;
using Align = UnityEngine.UIElements.Align;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Per-layer audio gain/mute override, pushed to the target layer's content
    /// player. Only meaningful for content with audio; for layers without an
    /// audio source only the output is driven (to 0).
    ///
    /// Data model: per-layer override via the `layerGUID`, a value (0..1) and a
    /// muted bool. The Volume/Mute inputs drive the node's displayed state and
    /// push their value state to the target layer.
    /// </summary>
    [NodeCategory("Layer", "LayerVolume", "Layer content audio volume / mute", 0)]
    public class LayerVolumeModule : Module
    {
        // ------------ Data Class ------------
        [System.Serializable]
        public class LayerVolumeModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// An empty string means no layer; otherwise it is matched against each layer API's
            /// GUID to recover the dropdown index.
            /// </summary>
            public string layerGUID;
            public float volume = 1f;
            public bool muted = true;
        }
        /// <summary>
        /// Same instance as the base moduleData after a load, so writes in GetDerivedModuleData
        /// land in what gets saved.
        /// </summary>
        [SerializeField] private LayerVolumeModuleData layerVolumeModuleData;

        // ------------ Ports ------------
        [InputPort("Layer", "Layer", -1)]
        public LayerInput layerInput = new LayerInput();

        /// <summary>
        /// Values arriving here are clamped to 0..1 in SetupEvent before they reach currentVolume.
        /// </summary>
        [InputPort("In", "Volume", 0)]
        public FloatInput volumeInput = new FloatInput(false);

        [InputPort("Mute", "Mute", 1)]
        public BoolInput muteInput = new BoolInput(true);

        /// <summary>
        /// Carries the effective volume: 0 when muted, with no target or without audio, otherwise
        /// the clamped volume, e.g. 0.7 unmuted gives 0.7.
        /// </summary>
        [OutputPort("Out", "Volume", 0)]
        public FloatOutput volumeOutput = new FloatOutput();

        // ------------ Public Observables ------------
        public IReadOnlyReactiveProperty<bool> AudioAvailable => audioAvailable;

        // ------------ State ------------
        private List<ILayerAPI> layerApis = new List<ILayerAPI>();
        /// <summary>
        /// Set only in OnDropdownChange and nulled in ClearSelectedLayer; every push and endpoint
        /// query reads it.
        /// </summary>
        ILayerAPI targetLayerAPI;
        private DropdownField layerDropdown;

        /// <summary>
        /// Shared by ports, node slider, control UI and persisted data; its subscription in
        /// SetupEvent performs the push.
        /// </summary>
        public ReactiveProperty<float> currentVolume = new ReactiveProperty<float>(1f);
        public ReactiveProperty<bool> currentMuted = new ReactiveProperty<bool>(true);
        /// <summary>
        /// -1 means no layer selected; every selection change is routed through OnDropdownChange.
        /// </summary>
        [NotAppSettable] public ReactiveProperty<int> selectedLayerIndex = new ReactiveProperty<int>(-1);
        [NotAppSettable] private readonly ReactiveProperty<bool> audioAvailable = new ReactiveProperty<bool>(false);

        /// <summary>
        /// Audio-availability subscription for the current player, disposed and replaced on each
        /// selection.
        /// </summary>
        private System.IDisposable layerSubscription;
        private int oldIndex = -1;
        /// <summary>
        /// Lets OnDropdownChange ignore the -1 notification raised by ClearSelectedLayer itself,
        /// which would otherwise call back into it.
        /// </summary>
        private bool clearingSelectedLayer;

        // ------------ Lifecycle ------------
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            layerVolumeModuleData = new LayerVolumeModuleData();
            layerVolumeModuleData.moduleType = ModuleType.Normal;
            layerVolumeModuleData.moduleID = id;
            layerVolumeModuleData.layerGUID = "";
            layerVolumeModuleData.volume = 1f;
            layerVolumeModuleData.muted = true;
            // Forces the defaults through currentVolume and currentMuted so their subscribers and
            // displays match the new data.
            ApplyPersistentState();
            return layerVolumeModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // A failed cast returns false and leaves the current data and state untouched.
            if (PolymorphicModuleData.TryCast<LayerVolumeModuleData>(baseData, rawJson, out var typed))
            {
                layerVolumeModuleData = typed;
                // Points the base moduleData at the typed instance so both refer to the same
                // object.
                moduleData = layerVolumeModuleData;
                ApplyPersistentState();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Refreshes the layer list first, since the GUID must be resolved against the current
        /// layers; a GUID no longer present clears the selection.
        /// </summary>
        private void ApplySelectedLayerFromData()
        {
            if (layerVolumeModuleData == null) return;
            UpdateLayerAPIs();
            string guid = layerVolumeModuleData.layerGUID;
            if (string.IsNullOrEmpty(guid))
            { ClearSelectedLayer(); return; }
            int idx = GetIndexByGUID(guid);
            if (idx >= 0)
                selectedLayerIndex.SetValueAndForceNotify(idx);
            else
                ClearSelectedLayer();
        }

        private void ClearSelectedLayer()
        {
            // The old availability subscription goes first so the cleared layer can no longer push
            // values or change audioAvailable.
            layerSubscription?.Dispose();
            layerSubscription = null;
            audioAvailable.Value = false;
            volumeOutput.OnNext(0f);
            targetLayerAPI = null;
            oldIndex = -1;
            clearingSelectedLayer = true;
            // Forced notify with the flag set, so OnDropdownChange returns early and keeps
            // layerGUID, unlike a clear chosen from the outside.
            try { selectedLayerIndex.SetValueAndForceNotify(-1); }
            finally { clearingSelectedLayer = false; }
        }

        protected override void SetupEvent()
        {
            // Bind target layer input
            LayerTargetPort.Bind(
                    layerInput,
                    () => { UpdateLayerAPIs(); return layerApis; },
                    selectedLayerIndex,
                    () => layerDropdown
                )
                .AddTo(this);
            // Fills layerApis now so the saved GUID below can be matched.
            UpdateLayerAPIs();

            // Forward incoming port values into our own state, so they can be
            // used as inputs and displayed.
            volumeInput.OnFloatChanged.Subscribe(value => currentVolume.Value = Mathf.Clamp01(value)).AddTo(this);
            muteInput.OnBoolChanged.Subscribe(value => currentMuted.Value = value).AddTo(this);

            // Sync local state changes to both displayed value and the target layer.
            currentVolume.Subscribe(value =>
            {
                // Writes the value back to the port so the node shows it, then pushes it to the
                // layer.
                volumeInput.Value = value;
                PushToLayer();
            }).AddTo(this);

            currentMuted.Subscribe(value =>
            {
                muteInput.Value = value;
                PushToLayer();
            }).AddTo(this);

            selectedLayerIndex.Subscribe(value => OnDropdownChange(value)).AddTo(this);

            // If the saved GUID is not found, matchedIndex is -1; OnDropdownChange(-1) then runs
            // with the flag unset, empties layerGUID and clears the selection.
            if (!string.IsNullOrEmpty(layerVolumeModuleData.layerGUID))
            {
                int matchedIndex = GetIndexByGUID(layerVolumeModuleData.layerGUID);
                selectedLayerIndex.SetValueAndForceNotify(matchedIndex);
            }

            // Runs after all subscriptions exist so the forced values reach the layer selected
            // just above.
            ApplyPersistentState();
        }

        private void ApplyPersistentState()
        {
            if (layerVolumeModuleData == null) return;
            // Clamped because saved data may hold any float.
            currentVolume.SetValueAndForceNotify(Mathf.Clamp01(layerVolumeModuleData.volume));
            currentMuted.SetValueAndForceNotify(layerVolumeModuleData.muted);
        }

        public override void RefreshFromData()
        {
            // State before selection, so the push triggered by selecting a layer uses the restored
            // volume and mute.
            ApplyPersistentState();
            ApplySelectedLayerFromData();
        }

        private void PushToLayer()
        {
            var player = GetTargetContentPlayer();
            // Without a player or audio support, only the output is driven to 0; the player is
            // left as it was.
            if (player == null || !player.SupportsAudio())
            {
                volumeOutput.OnNext(0f);
                return;
            }
            // Mute is sent separately from volume, so muted with 0.8 outputs 0 but keeps 0.8 on
            // the player and unmuting restores it.
            volumeOutput.OnNext(currentMuted.Value ? 0f : Mathf.Clamp01(currentVolume.Value));
            player.SetMuted(currentMuted.Value);
            player.SetVolume(currentVolume.Value);
        }

        private ContentPlayer GetTargetContentPlayer()
        {
            if (targetLayerAPI == null) return null;
            // The content player is read from the Layer component on the layer's GameObject; no
            // component yields null.
            var layer = targetLayerAPI.GetGameObject().GetComponent<Layer.Layer>();
            return layer != null ? layer.ContentPlayer : null;
        }

        public override IEnumerable<ControlEndpoint> GetControlEndpoints()
        {
            // Base endpoints come first, then one endpoint for layer selection that refreshes the
            // layer list each time it is queried.
            foreach (var e in base.GetControlEndpoints()) yield return e;
            yield return LayerSelectionEndpoint.Create(layerInput,
                () => targetLayerAPI,
                LayerTargetPort.SelectByGuid(selectedLayerIndex, () => { UpdateLayerAPIs(); return layerApis; }),
                selectedLayerIndex,
                () => { UpdateLayerAPIs(); return layerApis; });
        }

        private void UpdateLayerAPIs()
        {
            // Re-reads the provider's list on every call so added or removed layers are picked up
            // before any index lookup.
            layerApis = LayerAPIProvider.Instance.LayerAPIList;
            UpdateDropdownOptions();
        }

        private void UpdateDropdownOptions()
        {
            if (layerDropdown == null) return;
            var choices = new List<string>();
            foreach (var layer in layerApis) choices.Add(layer.GetLayerName().Value);
            // A placeholder entry keeps the dropdown non-empty when no layers exist.
            layerDropdown.choices = choices.Count > 0 ? choices : new List<string> { "No Layers" };
            if (targetLayerAPI != null)
            {
                var index = GetIndexByGUID(targetLayerAPI.GetGUID());
                // SetValueWithoutNotify keeps the refresh from firing the change callback and
                // reselecting.
                if (index >= 0 && index < choices.Count) layerDropdown.SetValueWithoutNotify(choices[index]);
            }
            else
            {
                // "None" is not among the choices; it only shows that no layer is targeted.
                layerDropdown.SetValueWithoutNotify("None");
            }
        }

        private int GetIndexByGUID(string guid)
        {
            // Linear search; returns the first match, or -1 if absent.
            for (int i = 0; i < layerApis.Count; i++)
                if (layerApis[i].GetGUID() == guid) return i;
            return -1;
        }

        private void OnDropdownChange(int value)
        {
            if (value < 0)
            {
                if (clearingSelectedLayer) return;
                // A clear from outside wipes the saved GUID, so the next save keeps no layer.
                if (layerVolumeModuleData != null) layerVolumeModuleData.layerGUID = "";
                ClearSelectedLayer();
                return;
            }
            // An out-of-range index is ignored and keeps the previous target, e.g. index 3 with
            // two layers.
            if (layerApis.Count == 0 || value >= layerApis.Count) return;

            layerSubscription?.Dispose();

            // prevGUID holds the previous layer API itself, compared by reference below.
            var prevGUID = targetLayerAPI;
            targetLayerAPI = layerApis[value];
            var player = GetTargetContentPlayer();
            if (player != null)
            {
                // Availability drives both the no-audio label and whether values are pushed;
                // turning true pushes the current volume and mute at once.
                layerSubscription = player.ObserveAudioAvailability()
                    .Subscribe(available =>
                    {
                        // Persisted node state (Volume / Mute) is kept as-is; only
                        // the push to the target layer is gated on availability.
                        audioAvailable.Value = available;
                        if (available) PushToLayer();
                        else volumeOutput.OnNext(0f);
                    });
            }
            else
            {
                audioAvailable.Value = false;
                volumeOutput.OnNext(0f);
            }
            // Reselecting the same layer skips reconnecting the ports.
            if (prevGUID != targetLayerAPI)
            {
                volumeInput.Port?.ReconnectFromIn();
                muteInput.Port?.ReconnectFromIn();
                volumeOutput.Port?.ReconnectFromOut();
            }
            oldIndex = value;
        }

        // ------------ UI ------------
        public override void InitCustomUI()
        {
            if (layerApis == null) layerApis = new List<ILayerAPI>();
            UpdateLayerAPIs();

            VisualElement root = new VisualElement { style = { flexDirection = UnityEngine.UIElements.FlexDirection.Column } };
            root.AddToClassList("non-draggable-node-ui");

            var layerChoices = layerApis.Count > 0
                ? layerApis.Select(l => l.GetLayerName().Value).ToList()
                : new List<string> { "No Layers" };
            // Index 0 is only a starting choice; the next line shows "None" until a saved GUID
            // matches.
            layerDropdown = new DropdownField("Layer", layerChoices, 0);
            layerDropdown.SetValueWithoutNotify("None");
            if (layerVolumeModuleData != null && !string.IsNullOrEmpty(layerVolumeModuleData.layerGUID))
            {
                var idx = GetIndexByGUID(layerVolumeModuleData.layerGUID);
                if (idx >= 0 && idx < layerChoices.Count)
                {
                    layerDropdown.SetValueWithoutNotify(layerChoices[idx]);
                    // Forcing the index runs OnDropdownChange, which resolves targetLayerAPI and
                    // subscribes to audio availability.
                    selectedLayerIndex.SetValueAndForceNotify(idx);
                }
            }
            layerDropdown.RegisterValueChangedCallback(evt =>
            {
                // Maps the chosen label back by IndexOf, so with duplicate layer names the first
                // match wins, and "No Layers" with no layers gives index 0, which OnDropdownChange
                // ignores.
                int idx = layerDropdown.choices.IndexOf(evt.newValue);
                if (idx >= 0) selectedLayerIndex.SetValueAndForceNotify(idx);
            });
            // Refresh dropdown when the pointer enters it so newly-added layers appear.
            layerDropdown.RegisterCallback<PointerEnterEvent>(evt => { UpdateLayerAPIs(); });
            root.Add(layerDropdown);
            // Registered under the key "layer" so control endpoints can anchor to this dropdown.
            ControlEndpointAnchors.Register(this, "layer", layerDropdown);

            // Bound to the module's lifetime, so the UI subscriptions end with the module.
            var disposables = new CompositeDisposable().AddTo(this);

            // Volume row: Slider + readout
            root.Add(CreateVolumeRow(disposables));

            // No-audio indicator (visible only when target layer has no audio content)
            var noAudioLabel = new Label("no audio in this content");
            noAudioLabel.style.fontSize = 9;
            noAudioLabel.style.marginTop = 2;
            noAudioLabel.style.color = NoAudioColor;
            audioAvailable.Subscribe(available =>
            {
                // The label shows exactly when audioAvailable is false, including when no layer is
                // selected.
                noAudioLabel.style.display = available ? DisplayStyle.None : DisplayStyle.Flex;
            }).AddTo(disposables);
            root.Add(noAudioLabel);

            GeneratedNode.AddContent(root);
        }

        private static readonly Color NoAudioColor = new UnityEngine.Color(0.6f, 0.6f, 0.62f);

        // ------------ Row builders ------------
        private VisualElement CreateVolumeRow(CompositeDisposable disposables)
        {
            var row = new VisualElement
            {
                style =
                {
                    flexDirection = UnityEngine.UIElements.FlexDirection.Row,
                    alignItems = Align.Center,
                    marginTop = 4
                }
            };

            var label = new Label("Vol");
            label.style.width = 30;
            label.style.fontSize = 10;
            row.Add(label);

            // Range 0..1 matches the clamp applied to port input.
            var slider = new Slider(0f, 1f)
            {
                style = { flexGrow = 1 }
            };
            slider.SetValueWithoutNotify(currentVolume.Value);
            slider.RegisterValueChangedCallback(evt => { currentVolume.Value = evt.newValue; });
            currentVolume.Subscribe(v => slider.SetValueWithoutNotify(v)).AddTo(disposables);
            row.Add(slider);

            var valueLabel = new Label { style = { width = 34, fontSize = 10, unityTextAlign = UnityEngine.TextAnchor.MiddleRight } };
            // Shown as a rounded percentage, e.g. 0.456 becomes 46%.
            currentVolume.Subscribe(v => valueLabel.text = $"{Mathf.RoundToInt(Mathf.Clamp01(v) * 100)}%").AddTo(disposables);
            row.Add(valueLabel);

            return row;
        }

        // ------------ Control UI ------------
        // A volume slider with an input field and a mute toggle, rebuilt each time
        // the container is attached. Both write into the same reactive state as the node UI.
        public override VisualElement CreateControlUI()
        {
            var container = new VisualElement();
            var disposables = new CompositeDisposable();

            // Rebuilt on each attach; clearing the old subscriptions first stops detached widgets
            // from being updated.
            container.RegisterCallback<AttachToPanelEvent>(_ =>
            {
                disposables.Clear();
                container.Clear();

                var slider = new Slider("Volume", 0f, 1f)
                {
                    value = currentVolume.Value,
                    showInputField = true
                };
                slider.RegisterValueChangedCallback(evt => currentVolume.Value = evt.newValue);
                currentVolume.Subscribe(v => slider.SetValueWithoutNotify(v)).AddTo(disposables);
                container.Add(slider);

                var muteToggle = new Toggle("Mute");
                muteToggle.SetValueWithoutNotify(currentMuted.Value);
                muteToggle.RegisterValueChangedCallback(evt => currentMuted.Value = evt.newValue);
                currentMuted.Subscribe(v => muteToggle.SetValueWithoutNotify(v)).AddTo(disposables);
                container.Add(muteToggle);
            });
            // Detaching drops the subscriptions while the container may be attached again later.
            container.RegisterCallback<DetachFromPanelEvent>(_ => disposables.Clear());

            return container;
        }

        protected override void OnModuleDestroy()
        {
            // Other subscriptions are tied to the module with AddTo; this one is replaced on every
            // selection, so it is disposed here.
            layerSubscription?.Dispose();
        }

        // ------------ Node 数据获取 -----------
        //====================================================
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            layerVolumeModuleData = (LayerVolumeModuleData)md;
            // With no target the existing GUID is kept, so a layer missing at save time still
            // restores once it exists again.
            if (targetLayerAPI != null) layerVolumeModuleData.layerGUID = targetLayerAPI.GetGUID();
            layerVolumeModuleData.volume = currentVolume.Value;
            layerVolumeModuleData.muted = currentMuted.Value;
            md = layerVolumeModuleData;
            return md;
        }
    }
}
