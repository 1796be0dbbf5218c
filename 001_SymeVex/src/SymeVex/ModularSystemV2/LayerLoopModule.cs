/*
 * Lets graph ports, node buttons and a control panel drive an A-B loop on the ContentPlayer of one
 * chosen layer. Picking a layer sets selectedLayerIndex, and OnDropdownChange then binds to that
 * layer's ContentPlayer: it copies its LoopRange into loopRange, which feeds the Active and Length
 * outputs and lights the buttons. Values from the A and B float ports are held as pending edges
 * until the player accepts them as an active range, and they are retried when content loads or the
 * duration changes. The loop itself stays in ContentPlayer; this module keeps only the pending
 * edges and the copied range. The chosen layer is saved as a GUID, written in GetDerivedModuleData
 * and turned back into an index in ApplySelectedLayerFromData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.Content;
using SymeVex.Layer;
using SymeVex.SynapseApps;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Layer A-B push-button loop.
    /// Marks A and B on the target layer's ContentPlayer (IN / OUT / EXIT / halve / double).
    /// Reuses ContentPlayer's loop machinery; does NOT own loop state — ContentPlayer does.
    /// </summary>
    [NodeCategory(category: "Layer", categoryId: "LayerLoop", displayName: "Layer A-B loop (in / out / exit / halve / double)", sortOrder: 0)]
    public class LayerLoopModule : Module
    {
        /// <summary>
        /// Shortest loop ScaleLoopLength will make, measured as span times duration divided by
        /// playback rate; a halve that would go below it is ignored.
        /// </summary>
        private const float MinLoopSeconds = 0.1f;
        /// <summary>
        /// Absolute rates at or below this count as 1 in the length check, so a paused or near-zero
        /// rate cannot blow up the division.
        /// </summary>
        private const float MinRateForLengthCheck = 0.001f;
        private static readonly Color ActiveColor = new Color(0.95f, 0.75f, 0.2f);
        private static readonly Color InactiveColor = new Color(0.25f, 0.25f, 0.25f, 0.8f);
        private static readonly Color InactiveTextColor = new Color(0.6f, 0.6f, 0.6f);
        private static readonly Color ReadoutColor = new Color(0.75f, 0.75f, 0.78f);

        [Serializable]
        public class LayerLoopModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// GUID of the chosen layer; an empty string means no layer.
            /// </summary>
            public string layerGUID;
        }

        /// <summary>
        /// Also assigned to the base moduleData in TryLoadModuleData, so both fields refer to the
        /// same object.
        /// </summary>
        [SerializeField] private LayerLoopModuleData layerLoopModuleData;

        [InputPort("Layer", "Layer", -1)] public LayerInput layerInput = new LayerInput();
        /// <summary>
        /// A and B carry normalized positions; SetLoopEdge clamps them to 0..1.
        /// </summary>
        [InputPort("A", "A", 0)] public FloatInput aInput = new FloatInput(false);
        [InputPort("B", "B", 1)] public FloatInput bInput = new FloatInput(false);
        [InputPort("SetA", "Set A", 2)] public TriggerInput setATrigger = new TriggerInput(true);
        [InputPort("SetB", "Set B", 3)] public TriggerInput setBTrigger = new TriggerInput(true);
        [InputPort("Exit", "Exit", 4)] public TriggerInput exitTrigger = new TriggerInput(true);
        [InputPort("Halve", "Halve", 5)] public TriggerInput halveTrigger = new TriggerInput(true);
        [InputPort("Double", "Double", 6)] public TriggerInput doubleTrigger = new TriggerInput(true);

        /// <summary>
        /// True only while the copied range has start &gt;= 0 and end &gt; start.
        /// </summary>
        [OutputPort("Active", "Active", 0)] public BoolOutput activeOutput = new BoolOutput();
        /// <summary>
        /// Loop span times the player's GetDuration(), or 0 when no loop is active.
        /// </summary>
        [OutputPort("Length", "Length", 1)] public FloatOutput lengthOutput = new FloatOutput();

        /// <summary>
        /// Layer the module is bound to now; null when none is bound.
        /// </summary>
        private ILayerAPI targetLayerAPI;
        /// <summary>
        /// Replaced from LayerAPIProvider on each UpdateLayerAPIs; selectedLayerIndex indexes into
        /// this list, so positions can shift between refreshes.
        /// </summary>
        private List<ILayerAPI> layerApis = new List<ILayerAPI>();
        private int oldIndex = -1;
        DropdownField layerDropdown;
        /// <summary>
        /// Set while ClearSelectedLayer pushes -1, so that OnDropdownChange neither recurses into
        /// ClearSelectedLayer nor wipes the saved GUID.
        /// </summary>
        bool clearingSelectedLayer;

        /// <summary>
        /// -1 means no layer. Callers use SetValueAndForceNotify so that choosing the same index
        /// again still rebinds.
        /// </summary>
        [NotAppSettable] public ReactiveProperty<int> selectedLayerIndex = new ReactiveProperty<int>(-1);
        /// <summary>
        /// Copy of the player's range: (-1,-1) means no loop, x &gt;= 0 with y &lt; 0 means only A
        /// is marked, and y &gt; x means an active loop.
        /// </summary>
        public ReactiveProperty<Vector2> loopRange = new ReactiveProperty<Vector2>(new Vector2(-1f, -1f));

        /// <summary>
        /// Holds the subscriptions to the bound ContentPlayer; disposed on reselect, on clear and
        /// on destroy.
        /// </summary>
        IDisposable layerSubscription;
        /// <summary>
        /// Normalized port edges the player has not yet taken as an active range; -1 means nothing
        /// pending.
        /// </summary>
        float pendingPortStart = -1f;
        float pendingPortEnd = -1f;

        /// <summary>
        /// Fresh data starts with an empty GUID, so no layer is selected.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            layerLoopModuleData = new LayerLoopModuleData();
            layerLoopModuleData.moduleType = ModuleType.Normal;
            layerLoopModuleData.moduleID = id;
            layerLoopModuleData.layerGUID = "";
            return layerLoopModuleData;
        }

        /// <summary>
        /// On a successful cast the derived data and the base moduleData share one object, so base
        /// serialization sees the GUID.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<LayerLoopModuleData>(baseData, rawJson, out var data))
            {
                layerLoopModuleData = data;
                moduleData = layerLoopModuleData;
                return true;
            }
            return false;
        }

        // Called after this node's data has been loaded/replaced.
        void ApplySelectedLayerFromData()
        {
            // The list is refreshed before the GUID lookup so indices match the current layers. If
            // the GUID is not found, the selection is cleared, but ClearSelectedLayer leaves
            // layerGUID untouched, so a later RefreshFromData can still resolve it.
            if (layerLoopModuleData == null) return;

            UpdateLayerAPIs();

            string guid = layerLoopModuleData.layerGUID;
            if (string.IsNullOrEmpty(guid))
            {
                ClearSelectedLayer();
                return;
            }

            int index = GetIndexByGUID(guid);
            if (index >= 0)
            {
                selectedLayerIndex.SetValueAndForceNotify(index);
                return;
            }

            ClearSelectedLayer();
        }

        /// <summary>
        /// Outputs and pending edges are reset before -1 is announced, so subscribers of
        /// selectedLayerIndex never see stale loop state.
        /// </summary>
        void ClearSelectedLayer()
        {
            layerSubscription?.Dispose();
            layerSubscription = null;

            loopRange.Value = new Vector2(-1f, -1f);
            activeOutput.OnNext(false);
            lengthOutput.OnNext(0f);
            pendingPortStart = -1f;
            pendingPortEnd = -1f;
            targetLayerAPI = null;
            oldIndex = -1;

            // Without this flag, the forced -1 would reach OnDropdownChange, which would call
            // ClearSelectedLayer again and clear the saved GUID.
            clearingSelectedLayer = true;
            try
            {
                selectedLayerIndex.SetValueAndForceNotify(-1);
            }
            finally
            {
                clearingSelectedLayer = false;
            }
        }

        public override void RefreshFromData()
        {
            ApplySelectedLayerFromData();
        }

        protected override void SetupEvent()
        {
            // The layer-list getter refreshes from the provider on each call, so the port always
            // resolves against current layers.
            LayerTargetPort.Bind(layerInput, () =>
            {
                UpdateLayerAPIs();
                return layerApis;
            }, selectedLayerIndex, () => layerDropdown).AddTo(this);

            UpdateLayerAPIs();

            // The A port sets the start edge and the B port sets the end edge.
            aInput.OnFloatChanged.Subscribe(value => SetLoopEdge(value, true)).AddTo(this);
            bInput.OnFloatChanged.Subscribe(value => SetLoopEdge(value, false)).AddTo(this);
            setATrigger.OnTriggerChanged.Subscribe(_ => MarkLoopStart()).AddTo(this);
            setBTrigger.OnTriggerChanged.Subscribe(_ => MarkLoopEnd()).AddTo(this);
            exitTrigger.OnTriggerChanged.Subscribe(_ => ExitLoop()).AddTo(this);
            halveTrigger.OnTriggerChanged.Subscribe(_ => ScaleLoopLength(0.5f)).AddTo(this);
            doubleTrigger.OnTriggerChanged.Subscribe(_ => ScaleLoopLength(2f)).AddTo(this);

            // Every change, including a forced repeat of the same index, rebinds through
            // OnDropdownChange.
            selectedLayerIndex.Subscribe(value => OnDropdownChange(value)).AddTo(this);

            // Publishes a no-loop state before any layer is bound.
            activeOutput.OnNext(false);
            lengthOutput.OnNext(0f);
        }

        /// <summary>
        /// Resolves the player through the Layer component on the bound layer's GameObject; returns
        /// null when no layer is bound or the component is absent.
        /// </summary>
        ContentPlayer GetTargetContentPlayer()
        {
            if (targetLayerAPI == null) return null;

            var layer = targetLayerAPI.GetGameObject().GetComponent<Layer.Layer>();
            if (layer == null) return null;

            return layer.ContentPlayer;
        }

        /// <summary>
        /// Marks A at the current play position. If a B port value is already pending and the
        /// player is armed (A set, B not), the range is completed at once from the new A and the
        /// pending B.
        /// </summary>
        void MarkLoopStart()
        {
            var contentPlayer = GetTargetContentPlayer();
            if (contentPlayer == null) return;

            contentPlayer.MarkLoopStartHere();

            if (pendingPortEnd >= 0f && contentPlayer.IsLoopArmed)
            {
                ApplyPortRange(contentPlayer, contentPlayer.LoopRange.Value.x, pendingPortEnd);
            }
        }

        void MarkLoopEnd()
        {
            var contentPlayer = GetTargetContentPlayer();
            if (contentPlayer == null) return;

            // Pending port edges are left as they are; only the player's own range changes.
            contentPlayer.MarkLoopEndHere();
        }

        /// <summary>
        /// Pending edges are cleared before the null check, so stale port values cannot be applied
        /// later even when no player is bound.
        /// </summary>
        void ExitLoop()
        {
            pendingPortStart = -1f;
            pendingPortEnd = -1f;

            var contentPlayer = GetTargetContentPlayer();
            if (contentPlayer == null) return;

            contentPlayer.ClearLoopRange();
        }

        /// <summary>
        /// Pairs the new edge with the other pending edge, or with the player's current edge.
        /// Example: the player range is (0.2,-1) and B sends 1.4, which clamps to 1.0, so
        /// SetLoopRange(0.2, 1.0) is called.
        /// </summary>
        void SetLoopEdge(float value, bool isStart)
        {
            var contentPlayer = GetTargetContentPlayer();
            if (contentPlayer == null) return;

            float normalized = Mathf.Clamp01(value);

            if (isStart)
            {
                pendingPortStart = normalized;
            }
            else
            {
                pendingPortEnd = normalized;
            }

            var range = contentPlayer.LoopRange.Value;
            float start = pendingPortStart >= 0f ? pendingPortStart : range.x;
            float end = pendingPortEnd >= 0f ? pendingPortEnd : range.y;

            // With one edge unknown, only a known start is passed on as SetLoopStart. A lone end
            // does nothing now but stays pending for TryApplyPendingPortRange.
            if (start < 0f || end < 0f)
            {
                if (start >= 0f)
                {
                    contentPlayer.SetLoopStart(start);
                }
                return;
            }

            ApplyPortRange(contentPlayer, start, end);
        }

        /// <summary>
        /// Pending edges are dropped only if the player reports the range as active; otherwise they
        /// are kept to retry on content load or a duration change.
        /// </summary>
        void ApplyPortRange(ContentPlayer contentPlayer, float start, float end)
        {
            contentPlayer.SetLoopRange(start, end);
            if (!contentPlayer.IsLoopRangeActive) return;
            pendingPortStart = -1f;
            pendingPortEnd = -1f;
        }

        /// <summary>
        /// Keeps A fixed and moves B. Example: range (0.2,0.4) with scale 0.5 gives a length of
        /// 0.1. With duration 0.5 at rate 1 that is 0.05, under the minimum, so nothing changes.
        /// With duration 10 it is 1.0, so the range becomes (0.2,0.3).
        /// </summary>
        void ScaleLoopLength(float scale)
        {
            var contentPlayer = GetTargetContentPlayer();
            if (contentPlayer == null || !contentPlayer.IsLoopRangeActive) return;

            var range = contentPlayer.LoopRange.Value;
            float length = (range.y - range.x) * scale;

            float duration = contentPlayer.GetDuration();
            // A non-positive duration gives no basis for the minimum-length check, so scaling is
            // skipped.
            if (duration <= 0f) return;
            float rate = Mathf.Abs(contentPlayer.GetRate());
            float effectiveRate = rate > MinRateForLengthCheck ? rate : 1f;
            if (length * duration / effectiveRate < MinLoopSeconds)
            {
                return;
            }

            contentPlayer.SetLoopRange(range.x, range.x + length);
        }

        /// <summary>
        /// Runs on content load and on duration change. It does nothing if a range is already
        /// active. With both edges pending it applies the range; with only a start pending and the
        /// player not armed it sets A; a lone end stays pending.
        /// </summary>
        void TryApplyPendingPortRange(ContentPlayer contentPlayer)
        {
            if (contentPlayer.IsLoopRangeActive) return;

            if (pendingPortStart >= 0f && pendingPortEnd >= 0f)
            {
                ApplyPortRange(contentPlayer, pendingPortStart, pendingPortEnd);
            }
            else if (pendingPortStart >= 0f && !contentPlayer.IsLoopArmed)
            {
                contentPlayer.SetLoopStart(pendingPortStart);
            }
        }

        /// <summary>
        /// Uses the same active test as the OUT button. Example: range (0.25,0.75) with duration 8
        /// gives a Length of 4.
        /// </summary>
        void PublishLoopOutputs(ContentPlayer contentPlayer, Vector2 range)
        {
            bool active = range.x >= 0f && range.y > range.x;
            activeOutput.OnNext(active);
            lengthOutput.OnNext(active ? (range.y - range.x) * contentPlayer.GetDuration() : 0f);
        }

        public override IEnumerable<ControlEndpoint> GetControlEndpoints()
        {
            // The base endpoints come first, then a layer-selection endpoint whose list getters
            // refresh the layers each time they are read.
            foreach (var endpoint in base.GetControlEndpoints()) yield return endpoint;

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

        /// <summary>
        /// Swaps in the provider's current list and keeps the dropdown choices in step with it.
        /// </summary>
        void UpdateLayerAPIs()
        {
            layerApis = LayerAPIProvider.Instance.LayerAPIList;
            UpdateDropdownOptions();
        }

        void UpdateDropdownOptions()
        {
            // Does nothing before InitCustomUI has made the dropdown.
            if (layerDropdown == null) return;
            var layerNames = new List<string>();
            foreach (var layerApi in layerApis)
            {
                layerNames.Add(layerApi.GetLayerName().Value);
            }

            // "No Layers" is a placeholder choice; it maps to index 0, which OnDropdownChange
            // ignores while the list is empty.
            layerDropdown.choices = layerNames.Count > 0 ? layerNames : new List<string> { "No Layers" };

            // If the bound layer is missing from the new list, the shown value is left unchanged.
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
                layerDropdown.SetValueWithoutNotify("None");
            }
        }

        /// <summary>
        /// Linear search that returns the first matching index, or -1.
        /// </summary>
        int GetIndexByGUID(string guid)
        {
            for (int i = 0; i < layerApis.Count; i++)
            {
                if (layerApis[i].GetGUID() == guid) return i;
            }
            return -1;
        }

        void OnDropdownChange(int value)
        {
            // A negative index from anywhere but ClearSelectedLayer, such as a port or a UI
            // choice, also erases the saved GUID.
            if (value < 0)
            {
                if (clearingSelectedLayer) return;

                if (layerLoopModuleData != null)
                {
                    layerLoopModuleData.layerGUID = "";
                }
                ClearSelectedLayer();
                return;
            }

            // An out-of-range index is ignored and the current binding is kept.
            if (layerApis.Count == 0 || value >= layerApis.Count) return;

            layerSubscription?.Dispose();

            var oldTargetLayerAPI = targetLayerAPI;
            targetLayerAPI = layerApis[value];

            // Pending edges belonged to the previous layer, so they are discarded.
            pendingPortStart = -1f;
            pendingPortEnd = -1f;

            var contentPlayer = GetTargetContentPlayer();
            if (contentPlayer != null)
            {
                // All three subscriptions are grouped so the next selection, a clear or destroy
                // removes them together.
                var disp = new CompositeDisposable();
                layerSubscription = disp;

                contentPlayer.LoopRange
                    .Subscribe(range =>
                    {
                        loopRange.Value = range;

                        // Once the player holds an active range, port edges waiting for it are no
                        // longer needed.
                        if (contentPlayer.IsLoopRangeActive)
                        {
                            pendingPortStart = -1f;
                            pendingPortEnd = -1f;
                        }

                        PublishLoopOutputs(contentPlayer, range);
                    })
                    .AddTo(disp);

                // Content load and duration changes are the moments a pending range that was
                // refused earlier may now be accepted.
                contentPlayer.OnContentLoadCompleted
                    .Subscribe(_ =>
                    {
                        TryApplyPendingPortRange(contentPlayer);
                        PublishLoopOutputs(contentPlayer, contentPlayer.LoopRange.Value);
                    })
                    .AddTo(disp);

                contentPlayer.ObserveDuration()
                    .Subscribe(_ =>
                    {
                        TryApplyPendingPortRange(contentPlayer);
                        PublishLoopOutputs(contentPlayer, contentPlayer.LoopRange.Value);
                    })
                    .AddTo(disp);
            }
            else
            {
                // With no ContentPlayer on the chosen layer, outputs show no loop; no
                // subscriptions are made.
                loopRange.Value = new Vector2(-1f, -1f);
                activeOutput.OnNext(false);
                lengthOutput.OnNext(0f);
            }

            // Connected ports are rewired only when the bound layer actually changes, not when the
            // same layer is picked again.
            if (!ReferenceEquals(oldTargetLayerAPI, targetLayerAPI))
            {
                aInput.Port?.ReconnectFromIn();
                bInput.Port?.ReconnectFromIn();
                activeOutput.Port?.ReconnectFromOut();
                lengthOutput.Port?.ReconnectFromOut();
            }

            oldIndex = value;
        }

        /// <summary>
        /// Builds the node's own UI; its subscriptions live as long as the module.
        /// </summary>
        public override void InitCustomUI()
        {
            if (layerApis == null) layerApis = new List<ILayerAPI>();
            UpdateLayerAPIs();

            var root = new VisualElement { style = { flexDirection = FlexDirection.Column } };
            root.AddToClassList("non-draggable-node-ui");

            root.Add(CreateLayerDropdown());

            var disposables = new CompositeDisposable().AddTo(this);
            root.Add(CreateTransportRow(disposables));
            root.Add(CreateLengthRow(disposables));
            root.Add(CreateReadout(disposables));

            GeneratedNode.AddContent(root);
        }

        VisualElement CreateLayerDropdown()
        {
            // Starts with "None" shown. If the saved GUID resolves, its name is shown and the
            // index is force-notified, so the binding is made while the UI is built.
            var layerNames = layerApis.Count > 0 ? layerApis.Select(l => l.GetLayerName().Value).ToList() : new List<string> { "No Layers" };
            layerDropdown = new DropdownField("Layer", layerNames, 0);
            layerDropdown.SetValueWithoutNotify("None");

            if (layerLoopModuleData != null && !string.IsNullOrEmpty(layerLoopModuleData.layerGUID))
            {
                int index = GetIndexByGUID(layerLoopModuleData.layerGUID);
                if (index >= 0 && index < layerNames.Count)
                {
                    layerDropdown.SetValueWithoutNotify(layerNames[index]);
                    selectedLayerIndex.SetValueAndForceNotify(index);
                }
            }

            layerDropdown.RegisterValueChangedCallback(evt =>
            {
                // Names are mapped back to an index with IndexOf, so duplicate layer names resolve
                // to the first match.
                int newIndex = layerDropdown.choices.IndexOf(evt.newValue);
                if (newIndex >= 0)
                {
                    selectedLayerIndex.SetValueAndForceNotify(newIndex);
                }
            });

            // Hovering the dropdown refreshes the list, so the choices are current before it
            // opens.
            layerDropdown.RegisterCallback<PointerEnterEvent>(evt => UpdateLayerAPIs());

            ControlEndpointAnchors.Register(this, "layer", layerDropdown);

            return layerDropdown;
        }

        /// <summary>
        /// IN lights while only A is marked; OUT lights while the loop is active. Subscriptions go
        /// into the caller's disposables, so the caller sets their lifetime.
        /// </summary>
        VisualElement CreateTransportRow(CompositeDisposable disposables)
        {
            var row = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    marginTop = 4
                }
            };

            var inButton = CreateActionButton("IN", MarkLoopStart);
            loopRange
                .Subscribe(range =>
                {
                    bool armed = range.x >= 0f && range.y < 0f;
                    ApplyLitStyle(inButton, armed);
                })
                .AddTo(disposables);
            row.Add(inButton);

            var outButton = CreateActionButton("OUT", MarkLoopEnd);
            loopRange
                .Subscribe(range =>
                {
                    bool active = range.x >= 0f && range.y > range.x;
                    ApplyLitStyle(outButton, active);
                })
                .AddTo(disposables);
            row.Add(outButton);

            row.Add(CreateActionButton("EXIT", () => ExitLoop()));

            return row;
        }

        VisualElement CreateLengthRow(CompositeDisposable disposables)
        {
            var row = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    marginTop = 4
                }
            };

            // The same halve and double actions as the trigger ports.
            row.Add(CreateActionButton("/2", () => ScaleLoopLength(0.5f)));
            row.Add(CreateActionButton("x2", () => ScaleLoopLength(2f)));

            return row;
        }

        static void ApplyLitStyle(Button button, bool isLit)
        {
            // Lit buttons use the accent colour with black text; unlit buttons use the dim pair
            // that CreateActionButton also starts with.
            button.style.backgroundColor = isLit ? ActiveColor : InactiveColor;
            button.style.color = isLit ? Color.black : InactiveTextColor;
        }

        Button CreateActionButton(string label, Action onClick)
        {
            var button = new Button
            {
                text = label,
                style =
                {
                    flexGrow = 1,
                    height = 22,
                    marginRight = 2,
                    fontSize = 10,
                    unityFontStyleAndWeight = FontStyle.Bold,
                    backgroundColor = InactiveColor,
                    color = InactiveTextColor
                }
            };
            // Any Action is wrapped in a click handler; buttons start in the unlit style until a
            // subscription restyles them.
            button.clicked += () => onClick();
            return button;
        }

        VisualElement CreateReadout(CompositeDisposable disposables)
        {
            var label = new Label
            {
                style =
                {
                    fontSize = 9,
                    marginTop = 4,
                    color = ReadoutColor
                }
            };

            // Three states from the copied range. Example: (0.25,-1) reads "A 0.250  B —", and
            // (-1,-1) reads "no loop".
            loopRange
                .Subscribe(range =>
                {
                    if (range.x < 0f)
                    {
                        label.text = "no loop";
                    }
                    else if (range.y < 0f)
                    {
                        label.text = $"A {range.x:F3}  B —";
                    }
                    else
                    {
                        label.text = $"A {range.x:F3}  B {range.y:F3}";
                    }
                })
                .AddTo(disposables);

            return label;
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The GUID is overwritten only while a layer is bound; otherwise the previous GUID,
            // including one loaded but not resolved, is saved again.
            layerLoopModuleData = (LayerLoopModuleData)md;
            if (targetLayerAPI != null)
            {
                layerLoopModuleData.layerGUID = targetLayerAPI.GetGUID();
            }
            return layerLoopModuleData;
        }

        public override VisualElement CreateControlUI()
        {
            var container = new VisualElement();
            var disposables = new CompositeDisposable();
            // The rows are rebuilt on each attach, after old subscriptions are cleared, so
            // reattaching does not stack handlers.
            container.RegisterCallback<AttachToPanelEvent>(_ =>
            {
                disposables.Clear();
                container.Clear();
                container.Add(CreateTransportRow(disposables));
                container.Add(CreateLengthRow(disposables));
                container.Add(CreateReadout(disposables));
            });
            // Clearing on detach leaves no subscriptions to loopRange from a panel that is not
            // shown.
            container.RegisterCallback<DetachFromPanelEvent>(_ => disposables.Clear());
            return container;
        }

        protected override void OnModuleDestroy()
        {
            // Only the player subscriptions need manual disposal; the rest were tied to the module
            // with AddTo(this).
            layerSubscription?.Dispose();
        }
    }
}
