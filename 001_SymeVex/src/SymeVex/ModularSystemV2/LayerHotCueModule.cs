/*
 * Links a node-graph module to one layer, picked by its index in the shared layer list, and lets
 * eight trigger inputs or eight on-screen pads fire or clear that layer's content player hot cues.
 * The selected index is a reactive property, and the dropdown, the layer port and saved data all
 * change it. Every change runs through OnDropdownChange, which resolves the layer, subscribes to
 * its eight hot cue observables and repaints every attached pad row. A successful fire emits the
 * cue index and then a trigger. The layer is saved by GUID and restored by looking that GUID up in
 * the current list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.Layer;
using SymeVex.Content;
using SymeVex.SynapseApps;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// 레이어 Hot Cue 모듈 - 선택한 레이어의 Hot Cue 8개를 <see cref="ContentPlayer"/>에 직접 구독/실행.
    /// </summary>
    [NodeCategory("Layer", "LayerHotCue", "Layer hot cue pads (fire / set / clear)", 0, "LayerHotCue", false)]
    public class LayerHotCueModule : Module
    {
        /// <summary>
        /// Passed with selectedLayerIndex to LayerTargetPort.Bind in SetupEvent and to the layer
        /// selection endpoint.
        /// </summary>
        [InputPort("Layer", "Layer", -1)] public LayerInput layerInput = new LayerInput();

        /// <summary>
        /// The position of each input in CueInputs() is the hot cue index it fires: A is 0 and H is
        /// 7, matching the port order numbers.
        /// </summary>
        [InputPort("A", "Cue A", 0)] public TriggerInput cueAInput = new TriggerInput(true);
        [InputPort("B", "Cue B", 1)] public TriggerInput cueBInput = new TriggerInput(true);
        [InputPort("C", "Cue C", 2)] public TriggerInput cueCInput = new TriggerInput(true);
        [InputPort("D", "Cue D", 3)] public TriggerInput cueDInput = new TriggerInput(true);
        [InputPort("E", "Cue E", 4)] public TriggerInput cueEInput = new TriggerInput(true);
        [InputPort("F", "Cue F", 5)] public TriggerInput cueFInput = new TriggerInput(true);
        [InputPort("G", "Cue G", 6)] public TriggerInput cueGInput = new TriggerInput(true);
        [InputPort("H", "Cue H", 7)] public TriggerInput cueHInput = new TriggerInput(true);

        /// <summary>
        /// Driven only by FireCue, and only after the content player accepts the fire.
        /// </summary>
        [OutputPort("Fired", "Fired", 0)] public TriggerOutput firedOutput = new TriggerOutput();
        [OutputPort("Index", "Fired Index", 1)] public FloatOutput firedIndexOutput = new FloatOutput();

        /// <summary>
        /// Replaced as a whole by UpdateLayerAPIs with the provider's list. selectedLayerIndex is a
        /// position in this list, so the layer behind a given index can change when the provider
        /// list changes, which is why the GUID is what gets saved.
        /// </summary>
        List<ILayerAPI> layerApis = new List<ILayerAPI>();

        /// <summary>
        /// -1 means no layer. The code sets this with SetValueAndForceNotify, so choosing the same
        /// index again still reruns OnDropdownChange.
        /// </summary>
        [NotAppSettable]
        public ReactiveProperty<int> selectedLayerIndex = new ReactiveProperty<int>(-1);

        [SerializeField]
        private LayerHotCueModuleData layerHotCueModuleData;
        private ILayerAPI targetLayerAPI;
        private DropdownField layerDropdown;
        private int oldIndex = -1;
        /// <summary>
        /// ClearSelectedLayer pushes -1, and the subscriber OnDropdownChange would call
        /// ClearSelectedLayer again for it, recursing without end. This flag makes that callback
        /// return at once.
        /// </summary>
        private bool clearingSelectedLayer;

        /// <summary>
        /// Holds the eight ObserveHotCue subscriptions for the current layer. It is cleared on each
        /// switch so it can be reused, and disposed only when the module is destroyed.
        /// </summary>
        private CompositeDisposable cueSubscriptions = new CompositeDisposable();

        // 활성화된 패드 행들의 버튼 참조 (색상 업데이트용)
        private readonly List<Button[]> padRows = new List<Button[]>();

        // 빈 패드 스타일
        private static readonly Color PadUnsetColor = new Color(0.25f, 0.25f, 0.25f, 0.8f);
        private static readonly Color PadUnsetTextColor = new Color(0.6f, 0.6f, 0.6f);

        #region Serialized Data
        [Serializable]
        public class LayerHotCueModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// An empty string means no layer is selected.
            /// </summary>
            public string layerGUID;
        }
        #endregion

        #region Module Lifecycle
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            layerHotCueModuleData = new LayerHotCueModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                layerGUID = "",
            };
            return layerHotCueModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<LayerHotCueModuleData>(baseData, rawJson, out var data))
            {
                layerHotCueModuleData = data;
                // Points the base moduleData at the same loaded object, so both fields refer to
                // one instance.
                moduleData = layerHotCueModuleData;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Refreshes the layer list before the GUID lookup so the lookup uses current layers. A
        /// GUID that is no longer found clears the selection but leaves the GUID in the data.
        /// </summary>
        private void ApplySelectedLayerFromData()
        {
            if (layerHotCueModuleData == null) return;

            UpdateLayerAPIs();

            var guid = layerHotCueModuleData.layerGUID;
            if (string.IsNullOrEmpty(guid))
            {
                ClearSelectedLayer();
                return;
            }

            var index = GetIndexByGUID(guid);
            if (index >= 0)
                selectedLayerIndex.SetValueAndForceNotify(index);
            else
                ClearSelectedLayer();
        }

        /// <summary>
        /// Drops the cue subscriptions and paints all eight pads as unset before -1 is published.
        /// </summary>
        private void ClearSelectedLayer()
        {
            cueSubscriptions.Clear();
            for (var i = 0; i < 8; i++) ApplyPadStyle(i, -1f);
            targetLayerAPI = null;
            oldIndex = -1;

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

        /// <summary>
        /// The selectedLayerIndex subscription is added last, after the layer list and cue inputs
        /// are set up.
        /// </summary>
        protected override void SetupEvent()
        {
            // Layer 입력 Port
            LayerTargetPort.Bind(layerInput, () =>
            {
                UpdateLayerAPIs();
                return layerApis;
            }, selectedLayerIndex, () => layerDropdown).AddTo(this);

            // 초기에 레이어 목록 업데이트
            UpdateLayerAPIs();

            // 입력 포트 연결
            foreach (var (input, index) in CueInputs().Select((input, index) => (input, index)))
            {
                // Each input captures its own index from Select, so any emission from that input
                // fires only its cue.
                input.OnTriggerChanged.Subscribe(_ => FireCue(index)).AddTo(this);
            }

            // UniRx's ReactiveProperty sends its current value on Subscribe, so OnDropdownChange
            // runs at once. With the initial -1 it takes the clearing branch.
            selectedLayerIndex.Subscribe(value => OnDropdownChange(value)).AddTo(this);
        }

        private TriggerInput[] CueInputs()
        {
            return new[] { cueAInput, cueBInput, cueCInput, cueDInput, cueEInput, cueFInput, cueGInput, cueHInput };
        }

        private ContentPlayer GetTargetContentPlayer()
        {
            if (targetLayerAPI == null) return null;
            // If the layer object has no Layer component, this returns null, and firing or
            // clearing a cue does nothing.
            var layer = targetLayerAPI.GetGameObject().GetComponent<Layer.Layer>();
            return layer != null ? layer.ContentPlayer : null;
        }

        private void FireCue(int index)
        {
            var player = GetTargetContentPlayer();
            if (player == null) return;

            // When the player reports that the fire did not go through, neither output is driven.
            if (!player.FireHotCue(index)) return;

            // The index output is written before the Fired trigger, so a listener on Fired sees
            // the new index.
            firedIndexOutput.OnNext(index);
            firedOutput.OnNext();
        }

        private void ClearCue(int index)
        {
            GetTargetContentPlayer()?.ClearHotCue(index);
        }

        #endregion

        #region Control Endpoints

        /// <summary>
        /// Yields the base endpoints first, then one layer selection endpoint. Both of its list
        /// callbacks refresh layerApis on each call, so GUID lookups see current layers.
        /// </summary>
        public override IEnumerable<ControlEndpoint> GetControlEndpoints()
        {
            foreach (var e in base.GetControlEndpoints()) yield return e;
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

        #endregion

        #region Layer API Management

        private void UpdateLayerAPIs()
        {
            layerApis = LayerAPIProvider.Instance.LayerAPIList;
            UpdateDropdownOptions();
        }

        /// <summary>
        /// Does nothing until InitCustomUI has created the dropdown. Example: with layers [Bg, Fx]
        /// and Fx targeted, GetIndexByGUID returns 1 and the dropdown shows "Fx".
        /// </summary>
        private void UpdateDropdownOptions()
        {
            if (layerDropdown == null) return;

            var layerNames = new List<string>();
            foreach (var layer in layerApis)
                layerNames.Add(layer.GetLayerName().Value);

            // An empty list shows the single choice "No Layers". With no target, the displayed
            // "None" is not one of the choices.
            layerDropdown.choices = layerNames.Count > 0 ? layerNames : new List<string> { "No Layers" };

            if (targetLayerAPI != null)
            {
                var index = GetIndexByGUID(targetLayerAPI.GetGUID());
                if (index >= 0 && index < layerNames.Count)
                    layerDropdown.SetValueWithoutNotify(layerNames[index]);
            }
            else
            {
                layerDropdown.SetValueWithoutNotify("None");
            }
        }

        /// <summary>
        /// Linear search where the first match wins. It returns -1 when the GUID is absent.
        /// </summary>
        private int GetIndexByGUID(string guid)
        {
            for (var i = 0; i < layerApis.Count; i++)
                if (layerApis[i].GetGUID() == guid) return i;
            return -1;
        }

        /// <summary>
        /// A negative value from outside ClearSelectedLayer is a real deselection, so the saved
        /// GUID is also blanked.
        /// </summary>
        private void OnDropdownChange(int value)
        {
            if (value < 0)
            {
                if (clearingSelectedLayer) return;
                if (layerHotCueModuleData != null) layerHotCueModuleData.layerGUID = "";
                ClearSelectedLayer();
                return;
            }

            // An out-of-range index is ignored and the previous layer is kept. Example: with 3
            // layers, a value of 3 returns here with nothing changed.
            if (layerApis.Count == 0 || value >= layerApis.Count) return;

            cueSubscriptions.Clear();

            var prevAPI = targetLayerAPI;
            targetLayerAPI = layerApis[value];

            // 선택한 레이어의 ContentPlayer에 Hot Cue Observable 구독
            var player = GetTargetContentPlayer();
            if (player != null)
            {
                for (var i = 0; i < 8; i++)
                {
                    var index = i;
                    // Each position update for cue index repaints that pad in every attached row.
                    player.ObserveHotCue(index).Subscribe(position => ApplyPadStyle(index, position)).AddTo(cueSubscriptions);
                }
            }
            else
            {
                for (var i = 0; i < 8; i++) ApplyPadStyle(i, -1f);
            }

            // 선택이 바뀌었으면 입력 포트 연결을 갱신
            if (!ReferenceEquals(prevAPI, targetLayerAPI))
            {
                foreach (var input in CueInputs())
                {
                    input.Port?.ReconnectFromIn();
                }
                firedOutput.Port?.ReconnectFromOut();
                firedIndexOutput.Port?.ReconnectFromOut();
            }

            oldIndex = value;
        }

        public override void InitCustomUI()
        {
            if (layerApis == null) layerApis = new List<ILayerAPI>();
            UpdateLayerAPIs();

            var container = new VisualElement
            {
                style = { flexDirection = FlexDirection.Column }
            };
            container.AddToClassList("non-draggable-node-ui");
            container.Add(CreateLayerDropdown());
            container.Add(CreatePadRow());

            var helpLabel = new Label("left: jump / set   right: clear")
            {
                style = { fontSize = 9, marginTop = 2, color = PadUnsetTextColor }
            };
            container.Add(helpLabel);

            GeneratedNode.AddContent(container);
        }

        private VisualElement CreateLayerDropdown()
        {
            var layerNames = layerApis.Count > 0
                ? layerApis.Select(l => l.GetLayerName().Value).ToList()
                : new List<string> { "No Layers" };

            // Starts at choice 0, then shows "None" without notifying, so building the UI by
            // itself selects no layer.
            layerDropdown = new DropdownField("Layer", layerNames, 0);
            layerDropdown.SetValueWithoutNotify("None");

            // 저장된 값 반영
            if (layerHotCueModuleData != null && !string.IsNullOrEmpty(layerHotCueModuleData.layerGUID))
            {
                var index = GetIndexByGUID(layerHotCueModuleData.layerGUID);
                if (index >= 0 && index < layerNames.Count)
                {
                    layerDropdown.SetValueWithoutNotify(layerNames[index]);
                    // Restoring the saved GUID publishes the index, which runs OnDropdownChange
                    // and subscribes to that layer's cues.
                    selectedLayerIndex.SetValueAndForceNotify(index);
                }
            }

            layerDropdown.RegisterValueChangedCallback(evt =>
            {
                // Maps the picked name back to its position, so duplicate names resolve to the
                // first match. Picking the "No Layers" placeholder gives 0, which OnDropdownChange
                // ignores because the list is empty.
                var idx = layerDropdown.choices.IndexOf(evt.newValue);
                if (idx >= 0) selectedLayerIndex.SetValueAndForceNotify(idx);
            });

            // 포인터가 들어오면 목록 갱신
            layerDropdown.RegisterCallback<PointerEnterEvent>(_ => UpdateLayerAPIs());

            ControlEndpointAnchors.Register(this, "layer", layerDropdown);
            return layerDropdown;
        }

        private VisualElement CreatePadRow()
        {
            var row = new VisualElement
            {
                style = { flexDirection = FlexDirection.Row, marginTop = 4 }
            };
            var rowPads = new Button[8];
            // A row joins padRows only while attached to a panel. The Contains check stops a
            // second add when the row is attached again. The first paint reads the player's
            // current values, so a row attached after a layer was chosen shows the existing cues.
            row.RegisterCallback<AttachToPanelEvent>(_ =>
            {
                if (padRows.Contains(rowPads)) return;
                padRows.Add(rowPads);
                // 행 생성 시점(활성 레이어 기준)으로 저장된 Hot Cue 상태 표시
                var player = GetTargetContentPlayer();
                for (var i = 0; i < 8; i++)
                    ApplyPadStyle(rowPads, i, player != null ? player.GetHotCue(i) : -1f);
            });
            // Once detached, a row is no longer repainted.
            row.RegisterCallback<DetachFromPanelEvent>(_ => padRows.Remove(rowPads));

            for (var i = 0; i < 8; i++)
            {
                var index = i;
                var pad = new Button
                {
                    text = CuePointOverlay.HotCueLabels[index],
                    style =
                    {
                        flexGrow = 1,
                        height = 26,
                        marginRight = 2,
                        fontSize = 11,
                        unityFontStyleAndWeight = FontStyle.Bold,
                    }
                };
                pad.AddToClassList("widget-context-passthrough");
                pad.clicked += () => FireCue(index);
                // Button 1 (right) clears the cue, and StopPropagation keeps the event from
                // reaching parent elements. A left click reaches FireCue through clicked.
                pad.RegisterCallback<MouseDownEvent>(evt =>
                {
                    if (evt.button != 1) return; // right-click: clear
                    ClearCue(index);
                    evt.StopPropagation();
                });
                rowPads[index] = pad;
                row.Add(pad);
            }
            return row;
        }

        /// <summary>
        /// 모든 활성 패드 행의 index 스타일 업데이트 (&lt; 0 = 비어 있음/레이어 미연결)
        /// </summary>
        private void ApplyPadStyle(int index, float position)
        {
            foreach (var rowPads in padRows)
                ApplyPadStyle(rowPads, index, position);
        }

        /// <summary>
        /// Any position of 0 or more counts as set. Example: position 0 for index 2 gives
        /// HotCueColors[2] with white text, while -1 gives the grey unset style.
        /// </summary>
        private static void ApplyPadStyle(Button[] rowPads, int index, float position)
        {
            var pad = rowPads[index];
            if (pad == null) return;

            var set = position >= 0f;
            pad.style.backgroundColor = set ? CuePointOverlay.HotCueColors[index] : PadUnsetColor;
            pad.style.color = set ? Color.white : PadUnsetTextColor;
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The GUID is overwritten only when a layer is targeted. With no target, the GUID
            // already in the data is kept.
            layerHotCueModuleData = (LayerHotCueModuleData)md;
            if (targetLayerAPI != null)
                layerHotCueModuleData.layerGUID = targetLayerAPI.GetGUID();
            return layerHotCueModuleData;
        }

        #endregion

        #region Control UI (재생중 Hot Cue UI / 프로퍼티 패널용 컨트롤 UI)
        /// <summary>
        /// 레이어 드롭다운 없이 Hot Cue 패드 행만 표시하는 컨트롤 UI.
        /// 대상 레이어(targetLayerAPI)의 Hot Cue 상태에 반응합니다.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            // Each call builds a new pad row, which updates alongside the node's own row once
            // attached.
            var container = new VisualElement();
            container.Add(CreatePadRow());
            return container;
        }
        #endregion

        #region Cleanup
        protected override void OnModuleDestroy()
        {
            // Releases the current layer's hot cue subscriptions.
            cueSubscriptions.Dispose();
        }
        #endregion
    }
}
