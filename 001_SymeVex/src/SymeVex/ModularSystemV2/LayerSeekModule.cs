/*
 * Seeks a chosen layer's content player to a position in the 0..1 range and reports that layer's
 * playback position on the output. Layer selection is carried in selectedLayerIndex, whose
 * subscriber OnDropdownChange swaps targetLayerAPI and starts a 50 ms poll that streams playback
 * position out. Incoming positions are clamped and stored in currentPosition, then applied by the
 * seek trigger, or at once when continuous seek is on. Layer GUID, position and the continuous
 * flag are written to LayerSeekModuleData on save and pushed back into the reactive properties on
 * load and refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.Layer;
using SymeVex.SynapseApps;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Layer", "LayerSeek", "LayerSeek", 0, "LayerSeek", false, null)]
    public class LayerSeekModule : Module
    {
        [Serializable]
        public class LayerSeekModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// An empty GUID means no layer is selected.
            /// </summary>
            public string layerGUID;
            /// <summary>
            /// Stored as saved and clamped to 0..1 only when read back in ApplyPersistentState.
            /// </summary>
            public float position;
            public bool continuousSeek;
        }

        [InputPort("Layer", "Layer", -1)]
        public LayerInput layerInput = new LayerInput();

        [InputPort("In", "Position", 0)] public FloatInput floatInput = new FloatInput(false);
        [InputPort("Seek", "Seek Trigger", 1)] public TriggerInput seekTrigger = new TriggerInput(true);
        /// <summary>
        /// Carries both the echoed seek target and the polled playback position.
        /// </summary>
        [OutputPort("Out", "Position", 0)] public FloatOutput floatOutput = new FloatOutput();
        [Endpoint("continuous", "Continuous", 0)]
        public ReactiveProperty<bool> continuousSeek = new ReactiveProperty<bool>(false);

        [SerializeField] private LayerSeekModuleData layerSeekModuleData;
        /// <summary>
        /// Replaced wholesale by the provider's list on every refresh, so an index in
        /// selectedLayerIndex is only meaningful against the latest list.
        /// </summary>
        private List<ILayerAPI> layerApis = new List<ILayerAPI>();
        /// <summary>
        /// While null, ApplySeek does nothing and the poll is not running.
        /// </summary>
        private ILayerAPI targetLayerAPI;
        public ReactiveProperty<float> currentPosition = new ReactiveProperty<float>(0f);
        // A position given through the port or the Pos field waits here for the seek trigger.
        private bool seekPending;

        [NotAppSettable]
        public ReactiveProperty<int> selectedLayerIndex = new ReactiveProperty<int>(-1);

        private int oldIndex = -1;
        private DropdownField layerDropdown;
        /// <summary>
        /// Poll of the target's playback position; it is disposed on every selection change and on
        /// destroy, so at most one runs.
        /// </summary>
        private IDisposable layerSubscription;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            layerSeekModuleData = new LayerSeekModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                layerGUID = "",
                position = 0f,
                continuousSeek = false
            };
            // Pushes the defaults into currentPosition and continuousSeek so the UI and ports
            // start from the data.
            ApplyPersistentState();
            return layerSeekModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // On a failed cast the current data is left untouched and false is returned.
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out LayerSeekModuleData data))
            {
                layerSeekModuleData = data;
                // The base class gets the same instance, so later edits to layerSeekModuleData are
                // what it saves.
                moduleData = layerSeekModuleData;
                ApplyPersistentState();
                return true;
            }

            return false;
        }

        protected override void SetupEvent()
        {
            // The getter refreshes the list before returning it, so the port resolves layers
            // against the provider's current set.
            LayerTargetPort.Bind(layerInput, () =>
            {
                UpdateLayerAPIs();
                return layerApis;
            }, selectedLayerIndex, () => layerDropdown)
                .AddTo(this);

            UpdateLayerAPIs();

            // Each value is clamped, e.g. 1.4 becomes 1 and -0.2 becomes 0, and marked pending so
            // the poll stops overwriting it until a seek uses it.
            floatInput.OnFloatChanged.Subscribe(value =>
            {
                currentPosition.Value = Mathf.Clamp01(value);
                seekPending = true;
                if (continuousSeek.Value) ApplySeek();
            }).AddTo(this);

            seekTrigger.OnTriggerChanged.Subscribe(_ => ApplySeek()).AddTo(this);

            // A UniRx ReactiveProperty emits its current value on subscribe, so this runs
            // OnDropdownChange(-1) straight away, clearing the target and sending 0 to the output.
            selectedLayerIndex.Subscribe(value => OnDropdownChange(value)).AddTo(this);

            // Restore saved layer on load
            if (!string.IsNullOrEmpty(layerSeekModuleData.layerGUID))
            {
                // A GUID that is no longer in the list gives -1, which takes the clearing branch
                // and also wipes the saved GUID; the forced notify reruns the handler even if the
                // index is unchanged.
                int savedIndex = GetIndexByGUID(layerSeekModuleData.layerGUID);
                selectedLayerIndex.SetValueAndForceNotify(savedIndex);
            }

            // Selecting a layer above overwrote currentPosition with its playback position, so
            // this puts the saved position back.
            ApplyPersistentState();
        }

        private void ApplyPersistentState()
        {
            if (layerSeekModuleData == null)
            {
                return;
            }

            currentPosition.Value = Mathf.Clamp01(layerSeekModuleData.position);
            continuousSeek.Value = layerSeekModuleData.continuousSeek;
        }

        public override void RefreshFromData()
        {
            ApplyPersistentState();
        }

        private void ApplySeek()
        {
            // With no target or no content player, seekPending stays set and the value waits for
            // the next seek.
            if (targetLayerAPI == null) return;

            var layer = targetLayerAPI.GetGameObject().GetComponent<Layer.Layer>();
            if (layer?.ContentPlayer != null)
            {
                float pos = Mathf.Clamp01(currentPosition.Value);
                layer.ContentPlayer.SeekTo(pos);
                // Clearing the flag lets the poll resume copying playback into currentPosition.
                seekPending = false;
                floatOutput.OnNext(pos);
            }
        }

        private void UpdateLayerAPIs()
        {
            layerApis = LayerAPIProvider.Instance.LayerAPIList;
            UpdateDropdownOptions();
        }

        private void UpdateDropdownOptions()
        {
            if (layerDropdown == null) return;

            List<string> choices = new List<string>();
            foreach (var api in layerApis)
            {
                choices.Add(api.GetLayerName().Value);
            }

            // An empty list still gets one placeholder entry so the dropdown always has a choice.
            layerDropdown.choices = choices.Count > 0 ? choices : new List<string> { "No Layers" };

            // Restore selection by target's GUID (independent from selectedLayerIndex)
            if (targetLayerAPI != null)
            {
                // Matched by GUID rather than by the stored index because the provider's order can
                // change between refreshes; if the target is missing, the dropdown keeps whatever
                // it showed.
                int idx = GetIndexByGUID(targetLayerAPI.GetGUID());
                if (idx >= 0 && idx < choices.Count)
                {
                    layerDropdown.SetValueWithoutNotify(choices[idx]);
                    return;
                }
            }
            else
            {
                // "None" is not among the choices; it is only the displayed value.
                layerDropdown.SetValueWithoutNotify("None");
            }
        }

        private int GetIndexByGUID(string guid)
        {
            for (int i = 0; i < layerApis.Count; i++)
            {
                // Returns the first match, or -1 when none matches.
                if (layerApis[i].GetGUID() == guid) return i;
            }

            return -1;
        }

        private void OnDropdownChange(int value)
        {
            // Covers -1 as well as stale indices, e.g. index 3 after the list shrank to two
            // layers.
            if (value < 0 || value >= layerApis.Count)
            {
                layerSubscription?.Dispose();
                layerSubscription = null;
                targetLayerAPI = null;
                oldIndex = -1;
                floatOutput.OnNext(0f);

                if (layerSeekModuleData != null)
                {
                    layerSeekModuleData.layerGUID = "";
                }

                return;
            }

            // The old poll is stopped first so two layers never feed the output at once.
            layerSubscription?.Dispose();

            var oldApi = targetLayerAPI;
            targetLayerAPI = layerApis[value];

            var layer = targetLayerAPI.GetGameObject().GetComponent<Layer.Layer>();
            if (layer?.ContentPlayer != null)
            {
                // The output gets the layer's position right away instead of waiting for the first
                // tick.
                float pos = layer.ContentPlayer.GetPlaybackPosition();
                currentPosition.Value = pos;
                floatOutput.OnNext(pos);

                // Ticks every 50 ms, about twenty times a second, reading the layer captured at
                // selection time.
                layerSubscription = Observable.Interval(TimeSpan.FromMilliseconds(50))
                    .Subscribe(_ =>
                    {
                        // If the captured layer loses its player, ticks are skipped rather than
                        // reselecting.
                        if (layer?.ContentPlayer == null) return;
                        float p = layer.ContentPlayer.GetPlaybackPosition();
                        floatOutput.OnNext(p);
                        // With continuous seek on, incoming positions own currentPosition, so the
                        // poll only reports playback and leaves the stored seek target alone;
                        // otherwise the field tracks playback once a pending target has been used.
                        if (!continuousSeek.Value && !seekPending)
                            currentPosition.Value = p;
                    });
            }

            // Ports are reconnected only when the target actually changed, not when the same layer
            // is reselected.
            if (oldApi != targetLayerAPI)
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

            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            var choices = layerApis.Count > 0
                ? layerApis.Select(l => l.GetLayerName().Value).ToList()
                : new List<string> { "No Layers" };

            // Index 0 is only a constructor default; the shown value is replaced by "None" at
            // once.
            layerDropdown = new DropdownField("Layer", choices, 0);
            layerDropdown.SetValueWithoutNotify("None");

            // Restore state from saved data on UI creation
            if (layerSeekModuleData != null && !string.IsNullOrEmpty(layerSeekModuleData.layerGUID))
            {
                // The forced notify runs OnDropdownChange, so the target and poll are set up as
                // the node UI appears.
                int savedIdx = GetIndexByGUID(layerSeekModuleData.layerGUID);
                if (savedIdx >= 0 && savedIdx < choices.Count)
                {
                    layerDropdown.SetValueWithoutNotify(choices[savedIdx]);
                    selectedLayerIndex.SetValueAndForceNotify(savedIdx);
                }
            }

            layerDropdown.RegisterValueChangedCallback(evt =>
            {
                // The layer is found by display name, so duplicate names resolve to the first;
                // with no layers, "No Layers" gives index 0, which OnDropdownChange treats as out
                // of range and clears.
                int idx = layerDropdown.choices.IndexOf(evt.newValue);
                if (idx >= 0)
                    selectedLayerIndex.SetValueAndForceNotify(idx);
            });

            // Hovering refreshes the list so the choices follow layers added or removed since the
            // last refresh.
            layerDropdown.RegisterCallback<PointerEnterEvent>(evt =>
            {
                UpdateLayerAPIs();
            });

            container.Add(layerDropdown);
            ControlEndpointAnchors.Register(this, "layer", layerDropdown);

            // Position field
            var posRow = new VisualElement();
            posRow.style.flexDirection = FlexDirection.Row;
            posRow.style.alignItems = Align.Center;
            posRow.style.marginTop = 4;

            var posLabel = new Label("Pos");
            posLabel.style.width = 30;
            posRow.Add(posLabel);

            var posField = new FloatField();
            posField.value = currentPosition.Value;
            posField.style.flexGrow = 1;
            // Typing a position only stores it and marks it pending; the seek trigger or
            // continuous mode applies it.
            posField.RegisterValueChangedCallback(evt =>
            {
                currentPosition.Value = Mathf.Clamp01(evt.newValue);
                seekPending = true;
            });

            // Incoming values, polled playback and loaded state all show up here without firing
            // the change callback.
            currentPosition.Subscribe(v => posField.SetValueWithoutNotify(v)).AddTo(this);
            posRow.Add(posField);

            container.Add(posRow);

            // Continuous seek toggle
            var contRow = new VisualElement();
            contRow.style.flexDirection = FlexDirection.Row;
            contRow.style.alignItems = Align.Center;
            contRow.style.marginTop = 4;

            var contLabel = new Label("Cont.");
            contLabel.style.width = 30;
            contLabel.style.fontSize = 10;
            contRow.Add(contLabel);

            var contToggle = new SynapseToggle();
            contToggle.name = "continuous-seek-toggle";
            contToggle.BorderColor = Color.white;
            contToggle.OnColor = Color.white;
            contToggle.SetValueWithoutNotify(continuousSeek.Value);
            // The toggle and the property update each other with SetValueWithoutNotify on the way
            // back, so there is no feedback loop.
            contToggle.OnValueChanged.Subscribe(value =>
            {
                continuousSeek.Value = value;
            }).AddTo(this);

            continuousSeek.Subscribe(value =>
            {
                contToggle.SetValueWithoutNotify(value);
            }).AddTo(this);

            contRow.Add(contToggle);
            ControlEndpointAnchors.Register(this, "continuous", contRow);

            container.Add(contRow);
            GeneratedNode.AddContent(container);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws if the base passes data of another type.
            layerSeekModuleData = (LayerSeekModuleData)md;
            if (targetLayerAPI != null)
            {
                // With no target, the GUID already in the data is kept; OnDropdownChange empties
                // it when a selection is cleared.
                layerSeekModuleData.layerGUID = targetLayerAPI.GetGUID();
            }

            // Saved unclamped; clamping happens on load.
            layerSeekModuleData.position = currentPosition.Value;
            layerSeekModuleData.continuousSeek = continuousSeek.Value;

            md = layerSeekModuleData;
            return md;
        }

        public override IEnumerable<ControlEndpoint> GetControlEndpoints()
        {
            foreach (var endpoint in base.GetControlEndpoints())
            {
                yield return endpoint;
            }

            // The endpoint's getter refreshes the layer list before GUIDs are resolved.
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

        public override VisualElement CreateControlUI()
        {
            var root = new VisualElement();

            // Unlike the Pos field, moving the slider seeks immediately, whatever the continuous
            // setting.
            var slider = new Slider("Position", 0f, 1f, SliderDirection.Horizontal);
            slider.value = currentPosition.Value;
            slider.showInputField = true;
            slider.RegisterValueChangedCallback(evt =>
            {
                currentPosition.Value = evt.newValue;
                ApplySeek();
            });

            currentPosition.Subscribe(v => slider.SetValueWithoutNotify(v)).AddTo(this);
            root.Add(slider);

            return root;
        }

        protected override void OnModuleDestroy()
        {
            layerSubscription?.Dispose();
        }
    }

    internal static class LayerSelectionEndpoint
    {
        /// <summary>
        /// Without a port, manual selections are never ignored.
        /// </summary>
        public static OptionsEndpoint Create(Func<ILayerAPI> getTarget, Action<string> setByGuid, ReactiveProperty<int> selectedLayerIndex,
            Func<List<ILayerAPI>> refreshAndGetApis)
        {
            return Create(null, getTarget, setByGuid, selectedLayerIndex, refreshAndGetApis);
        }

        public static OptionsEndpoint Create(SymeVex.UIToolkit.LayerInput layerInput, Func<ILayerAPI> getTarget, Action<string> setByGuid, ReactiveProperty<int> selectedLayerIndex,
            Func<List<ILayerAPI>> refreshAndGetApis)
        {
            return new OptionsEndpoint(
                "layer",
                "Layer",
                () => getTarget()?.GetGUID() ?? "",
                guid =>
                {
                    // If port is connected, ignore manual selection — port drives it.
                    if (layerInput != null && layerInput.Connected.Value) return;
                    setByGuid(guid);
                },
                selectedLayerIndex.Select(_ => getTarget()?.GetGUID() ?? ""),
                () =>
                {
                    // The "None" option with an empty GUID always comes first, ahead of the
                    // refreshed layers.
                    var list = new List<ControlOption> { new ControlOption("", "None") };
                    list.AddRange(refreshAndGetApis().Select(l => new ControlOption(l.GetGUID(), l.GetLayerName().Value)));
                    return list;
                },
                parameterIndex: 0);
        }
    }
}
