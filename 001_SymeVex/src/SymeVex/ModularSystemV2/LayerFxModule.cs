/*
 * Applies a chain of effect steps to one camera, either the master output camera or a layer's FX
 * camera, by attaching a LayerEffectsManager component to it and handing it the steps. Each
 * dynamic input slot keeps its own step list and on/off flag, and every change rebuilds the chain
 * by joining the enabled slots' steps in slot order. The layer is picked through
 * selectedLayerIndex, where 0 is Master and N is layerApis[N-1]; the same N indexes
 * layerFxCameras. Slot IDs, the chosen layer's GUID and the on/off state are saved in
 * LayerFxModuleData. Connections keep one empty slot at the end, and disconnected slots are
 * removed on a deferred tick.
 */
#nullable enable
using SymeVex.Layer;
using System;
using System.Collections.Generic;
using System.Linq;
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Layer", "LayerFx", "LayerFx")]
    public class LayerFxModule : Module
    {
        // =================================================================
        // Serializable Data Class
        // =================================================================

        [Serializable]
        public class LayerFxModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// An empty GUID means Master, because GetLayerIndex returns 0 for an empty or unknown
            /// GUID.
            /// </summary>
            public string layerGUID = "";
            /// <summary>
            /// Set on save to true exactly when no layer API is targeted, so it mirrors whether
            /// layerGUID is empty.
            /// </summary>
            public bool isMasterFx = true;
            /// <summary>
            /// Pushed into the isOn reactive property on load and into the Enable input during
            /// SetupEvent.
            /// </summary>
            public bool isOn = true;
            /// <summary>
            /// Used only when effectSlotIds is empty. RefreshFromData clamps it to 1..MAX_EFFECTS,
            /// and InitCustomUI falls back to 1 when it is not positive.
            /// </summary>
            public int effectSlotCount = 1;
            /// <summary>
            /// Kept in slot order, so restoring them rebuilds the slots with the same IDs and the
            /// same Effect 1..n labels.
            /// </summary>
            public List<string> effectSlotIds = new List<string>();  // 保存/复原用的插槽 PortID 列表
        }

        // =================================================================
        // Input Ports
        // =================================================================

        [InputPort("Enable")]
        public BoolInput enableInput = new BoolInput(true);

        // =================================================================
        // Constants
        // =================================================================

        private const int MAX_EFFECTS = 64;  // 防止过度使用

        // =================================================================
        // Internal State
        // =================================================================

        [SerializeField]
        private LayerFxModuleData layerFxModuleData;

        /// <summary>
        /// The camera that receives the LayerEffectsManager; while it is null, RebuildEffectChain
        /// only logs a warning.
        /// </summary>
        private Camera? targetCamera;
        /// <summary>
        /// Null means Master is targeted; GetDerivedModuleData and the layer endpoint read it to
        /// report the current layer.
        /// </summary>
        private ILayerAPI? targetLayerAPI;

        // 动态 Fx 输入端口列表
        private List<DynamicFxInput> fxInputPorts = new List<DynamicFxInput>();

        // 每个槽位的 FxStep 列表管理
        private Dictionary<DynamicFxInput, List<IFxChainStep>> slotMaterials = new Dictionary<DynamicFxInput, List<IFxChainStep>>();
        /// <summary>
        /// A slot missing from this map counts as enabled when the chain is rebuilt.
        /// </summary>
        private Dictionary<DynamicFxInput, bool> slotEnabled = new Dictionary<DynamicFxInput, bool>();

        // 图层可用 Camera 列表
        private List<Camera> layerFxCameras = new List<Camera>();
        /// <summary>
        /// Replaced by UpdateFxCameras each time it runs; entry i matches dropdown index i+1 and
        /// layerFxCameras[i+1].
        /// </summary>
        private List<ILayerAPI> layerApis = new List<ILayerAPI>();

        // 当前 LayerEffectsManager（附加到目标 Camera）
        private LayerEffectsManager? currentEffectsManager;

        // Layer 选择
        private DropdownField? layerDropdown;
        /// <summary>
        /// Every emitted value drives both OnLayerChanged and SyncLayerDropdownDisplay.
        /// </summary>
        public ReactiveProperty<int> selectedLayerIndex = new ReactiveProperty<int>(0);
        /// <summary>
        /// Every change rebuilds the effect chain, and the value is saved as the data's isOn.
        /// </summary>
        public ReactiveProperty<bool> isOn = new ReactiveProperty<bool>(true);

        // =================================================================
        // Data Management
        // =================================================================

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // effectSlotIds is left empty here, so InitCustomUI creates effectSlotCount slots with
            // freshly numbered IDs.
            layerFxModuleData = new LayerFxModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                isMasterFx = true,
                isOn = true,
                layerGUID = "",
                effectSlotCount = 1
            };
            isOn.Value = layerFxModuleData.isOn;
            return layerFxModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // If the cast fails, the method returns false and the current data object stays
            // untouched.
            if (PolymorphicModuleData.TryCast<LayerFxModuleData>(baseData, rawJson, out var typedData))
            {
                layerFxModuleData = typedData;
                isOn.Value = layerFxModuleData.isOn;
                // Points the base class's moduleData at the same instance, so changes made through
                // either field are seen by both.
                moduleData = layerFxModuleData;
                return true;
            }
            return false;
        }

        // =================================================================
        // Event Setup
        // =================================================================

        protected override void SetupEvent()
        {
            // Fills layerFxCameras before a default is picked; index 0 is the master output camera
            // and may be null.
            UpdateFxCameras();

            if (layerFxCameras.Count > 0)
            {
                targetCamera = layerFxCameras[0];
            }

            // Layer 切换
            selectedLayerIndex
                .Subscribe(OnLayerChanged)
                .AddTo(this);

            // 下拉框显示自动刷新
            selectedLayerIndex
                .Subscribe(SyncLayerDropdownDisplay)
                .AddTo(this);

            // Enable 输入同步到 isOn
            enableInput.OnBoolChanged
                .Subscribe(value => isOn.Value = value)
                .AddTo(this);

            // isOn 变化时重建效果链
            isOn
                .Subscribe(_ => RebuildEffectChain())
                .AddTo(this);

            // A UniRx ReactiveProperty pushes its current value when subscribed, so the handlers
            // above have already run once. SetValueAndForceNotify runs them again even if the
            // saved layer resolves to the index already held; an unknown GUID resolves to 0, which
            // is Master.
            if (!string.IsNullOrEmpty(layerFxModuleData.layerGUID))
            {
                var index = GetLayerIndex(layerFxModuleData.layerGUID);
                selectedLayerIndex.SetValueAndForceNotify(index);
            }

            // Shows the saved state on the Enable port; changes from that port reach isOn through
            // the subscription above.
            enableInput.Value = layerFxModuleData.isOn;
        }

        public override void InitCustomUI()
        {
            CreateCustomUI();
            // Runs before any AddEffectSlot call, because AddEffectSlot adds its row into these
            // containers.
            GeneratedNode!.InitDynamicPortContainers();

            // 恢复插槽：按保存的 PortID 恢复
            if (layerFxModuleData?.effectSlotIds != null && layerFxModuleData.effectSlotIds.Count > 0)
            {
                // Saved IDs are reused in saved order. Any beyond MAX_EFFECTS are refused by
                // AddEffectSlot with a warning.
                foreach (var portId in layerFxModuleData.effectSlotIds)
                {
                    AddEffectSlot(portId);
                }
            }
            else
            {
                // 新节点：添加初始空插槽
                var initialCount = layerFxModuleData?.effectSlotCount > 0 ? layerFxModuleData.effectSlotCount : 1;
                // For a new node, effectSlotCount decides how many empty slots are made, or one if
                // it is not positive.
                for (int i = 0; i < initialCount; i++)
                {
                    AddEffectSlot();
                }
            }
        }

        // =================================================================
        // UI Creation
        // =================================================================

        private void CreateCustomUI()
        {
            // Refreshes the layer list so the dropdown is built from the layers that exist now.
            UpdateFxCameras();

            var content = new VisualElement();
            content.style.flexDirection = FlexDirection.Row;
            content.AddToClassList("non-draggable-node-ui");

            // "Master" sits at index 0 and layer names follow in layerApis order, so dropdown
            // index, selectedLayerIndex and layerFxCameras index all line up.
            var choices = new List<string> { "Master" };
            choices.AddRange(layerApis.Select(l => l.GetLayerName().Value));

            layerDropdown = new DropdownField("Target", choices, 0);

            // GUID から index を復元
            if (!string.IsNullOrEmpty(layerFxModuleData.layerGUID))
            {
                var savedIndex = GetLayerIndex(layerFxModuleData.layerGUID);
                // GetLayerIndex returns at most layerApis.Count, which is choices.Count - 1.
                // Force-notify reapplies the camera even when the index is unchanged.
                if (savedIndex >= 0 && savedIndex < choices.Count)
                {
                    layerDropdown.SetValueWithoutNotify(choices[savedIndex]);
                    selectedLayerIndex.SetValueAndForceNotify(savedIndex);
                }
            }

            layerDropdown.RegisterValueChangedCallback(evt =>
            {
                // Force-notify means picking the entry that is already selected still tears down
                // and reattaches the effects manager.
                selectedLayerIndex.SetValueAndForceNotify(layerDropdown.index);
            });

            // Pointer entry refreshes the choices so layers added since creation appear; the
            // selected index stays as it is.
            layerDropdown.RegisterCallback<PointerEnterEvent>(_ =>
            {
                UpdateFxCameras();
                UpdateLayerDropdownOptions();
            });

            content.Add(layerDropdown);

            GeneratedNode!.AddContent(content);
        }

        private void UpdateLayerDropdownOptions()
        {
            if (layerDropdown == null) return;
            var choices = new List<string> { "Master" };
            choices.AddRange(layerApis.Select(l => l.GetLayerName().Value));
            // Only the choice list is swapped; the displayed value is left alone and gets
            // realigned by SyncLayerDropdownDisplay.
            layerDropdown.choices = choices;
        }

        // =================================================================
        // Display Refresh
        // =================================================================

        public override void RefreshFromData()
        {
            // Nothing to restore before data has been initialized or loaded.
            if (layerFxModuleData == null) return;

            // 从 effectSlotIds 恢复插槽
            var savedIds = layerFxModuleData.effectSlotIds;
            if (savedIds != null && savedIds.Count > 0)
            {
                // A restore is needed when the count differs or any ID differs at the same
                // position. For example, ports fx_0, fx_2 against saved fx_0, fx_1 differ at index
                // 1, so every slot is rebuilt.
                var needsRestore = fxInputPorts.Count != savedIds.Count;
                if (!needsRestore)
                {
                    for (var i = 0; i < savedIds.Count; ++i)
                    {
                        if (fxInputPorts[i].PortID != savedIds[i])
                        {
                            needsRestore = true;
                            break;
                        }
                    }
                }
                if (needsRestore)
                {
                    // 清理旧插槽
                    while (fxInputPorts.Count > 0)
                    {
                        // Slots are removed from the end, so the index passed in is always valid
                        // and no relabeling of later slots is wasted.
                        RemoveEffectSlot(fxInputPorts.Count - 1);
                    }
                    foreach (var portId in savedIds)
                    {
                        AddEffectSlot(portId);
                    }
                }
            }
            else
            {
                // 兼容旧数据：没有 effectSlotIds，按 effectSlotCount 恢复
                var targetCount = Mathf.Clamp(layerFxModuleData.effectSlotCount, 1, MAX_EFFECTS);
                // Example: effectSlotCount 0 becomes 1 and 100 becomes 64, and slots are then
                // added or trimmed from the end to match.
                while (fxInputPorts.Count < targetCount)
                {
                    AddEffectSlot();
                }
                while (fxInputPorts.Count > targetCount)
                {
                    RemoveEffectSlot(fxInputPorts.Count - 1);
                }
            }

            // Must run before GetLayerIndex, which searches the refreshed layerApis.
            UpdateFxCameras();

            var index = GetLayerIndex(layerFxModuleData.layerGUID);

            if (layerDropdown != null && index >= 0 && index < layerDropdown.choices.Count)
            {
                // Sets the shown value without firing the dropdown callback; the forced notify
                // below does the switch instead.
                layerDropdown.SetValueWithoutNotify(layerDropdown.choices[index]);
            }

            // OnLayerChanged destroys the current effects manager and attaches a new one on the
            // camera for this index.
            selectedLayerIndex.SetValueAndForceNotify(index);
        }

        // =================================================================
        // Dynamic Port Management
        // =================================================================

        private DynamicFxInput? AddEffectSlot()
        {
            // 分配新 PortID，避免与已删除的端口冲突
            var newId = NextSlotId();
            // Returns null when MAX_EFFECTS slots already exist.
            return AddEffectSlot(newId);
        }

        /// <summary>
        /// Takes the highest numeric suffix among IDs of the form fx_&lt;int&gt;, skipping any
        /// other IDs, and adds one. For example, fx_0, fx_3 and foo give fx_4, and no slots gives
        /// fx_0.
        /// </summary>
        private string NextSlotId()
        {
            int maxIndex = -1;
            foreach (var port in fxInputPorts)
            {
                var id = port.PortID;
                if (id != null && id.StartsWith("fx_") && int.TryParse(id.Substring(3), out var num))
                {
                    maxIndex = Mathf.Max(maxIndex, num);
                }
            }
            return $"fx_{maxIndex + 1}";
        }

        private DynamicFxInput? AddEffectSlot(string portId)
        {
            // The cap is checked before anything is created, so a refused call leaves no
            // half-registered slot behind.
            if (fxInputPorts.Count >= MAX_EFFECTS)
            {
                Debug.LogWarning($"[LayerFxModule] Max effects ({MAX_EFFECTS}) reached");
                return null;
            }

            var index = fxInputPorts.Count;
            // The label comes from the slot's position, while the ID is kept as given, so labels
            // and IDs can diverge after removals.
            var fxInput = new DynamicFxInput($"Effect {index + 1}", portId);

            // 初始化 Step 列表
            slotMaterials[fxInput] = new List<IFxChainStep>();
            // A new slot starts with no steps and counts as enabled.
            slotEnabled[fxInput] = true;

            // Connection 变化（处理 Step 列表和自动补充空插槽）
            fxInput.OnConnected += OnSlotConnected;
            // These are plain event handlers, so RemoveEffectSlot and OnModuleDestroy detach them
            // by hand. The Rx subscriptions below are tied to the module through AddTo(this).
            fxInput.OnDisconnected += OnSlotDisconnected;

            // Step 集合变化
            fxInput.OnMaterialListAdd
                .Subscribe(steps => OnMaterialsAdd(fxInput, steps))
                .AddTo(this);

            fxInput.OnMaterialListRemove
                .Subscribe(steps => OnMaterialsRemove(fxInput, steps))
                .AddTo(this);

            // Fx 开关
            fxInput.OnFxEnableChanged
                .Subscribe(enable =>
                {
                    // Records the toggle first, so the rebuild includes or skips this slot's
                    // steps.
                    slotEnabled[fxInput] = enable;
                    RebuildEffectChain();
                })
                .AddTo(this);

            fxInputPorts.Add(fxInput);
            // The port is added to the list before its row, so fxInputPorts order matches the row
            // order shown.
            GeneratedNode!.AddDynamicPortRow(fxInput.Row, isOutput: false);

            // Refresh edges and subscriptions to draw connections for the newly added port
            EdgeManager.instance?.RefreshPortSubscriptions();
            EdgeManager.instance?.connectionManager?.SubscribeToAllPorts(EdgeManager.instance.projectManager.ActiveProject.nodeContainer);

            return fxInput;
        }

        private void RemoveEffectSlot(int index)
        {
            // Out-of-range indexes are ignored.
            if (index < 0 || index >= fxInputPorts.Count) return;

            var fxInput = fxInputPorts[index];

            // 清理事件
            fxInput.OnConnected -= OnSlotConnected;
            fxInput.OnDisconnected -= OnSlotDisconnected;
            slotMaterials.Remove(fxInput);
            // Dropping the map entries takes this slot's steps out of every later rebuild.
            slotEnabled.Remove(fxInput);

            GeneratedNode!.RemoveDynamicPortRow(fxInput.Row);

            fxInputPorts.RemoveAt(index);
            // Labels are renumbered afterwards, so the remaining slots read Effect 1..n again.
            fxInput.Dispose();

            // 重新编号 Label
            UpdatePortLabels();
        }

        /// <summary>
        /// 紧凑处理中标志，处理期间忽略断开事件
        /// </summary>
        private bool isCompacting;

        /// <summary>
        /// Trims trailing empty slots while the one before is also empty. For example, [A
        /// connected, B, C, D] loses D and then C, ending as [A, B], with B as the one empty tail.
        /// The Count &gt; 1 loop condition means secondLast is never null.
        /// </summary>
        private void CompactEffectSlots()
        {
            // 反复移除末尾未连接且前一个也未连接的双空尾插槽，直到只剩末尾一个空槽
            while (fxInputPorts.Count > 1)
            {
                var last = fxInputPorts[fxInputPorts.Count - 1];
                var secondLast = fxInputPorts.Count > 1 ? fxInputPorts[fxInputPorts.Count - 2] : null;
                if (last.IsConnected || secondLast == null || secondLast.IsConnected)
                    break;
                RemoveEffectSlot(fxInputPorts.Count - 1);
            }
            EnsureEmptySlot();
        }

        private void EnsureEmptySlot()
        {
            // All returns true for an empty list, so having no slots also leads to adding one
            // here; a slot is added only when none is free and the cap allows.
            if (fxInputPorts.All(p => p.IsConnected))
            {
                if (fxInputPorts.Count < MAX_EFFECTS)
                {
                    AddEffectSlot();
                }
            }
            else
            {
                // 至少保留 1 个空插槽
                if (fxInputPorts.Count == 0)
                {
                    AddEffectSlot();
                }
            }
        }

        private void UpdatePortLabels()
        {
            for (int i = 0; i < fxInputPorts.Count; i++)
            {
                // Labels follow position, counted from 1.
                fxInputPorts[i].SetLabel($"Effect {i + 1}");
            }
        }

        // =================================================================
        // Slot Connection Events
        // =================================================================

        private void OnSlotConnected(DynamicFxInput fxInput)
        {
            // Keeps a free slot after the connected ones, up to MAX_EFFECTS.
            EnsureEmptySlot();
        }

        /// <summary>
        /// 当端口断开时，清理 Step 列表，
        /// 并在下一帧删除该插槽，使之后的插槽左移。
        /// </summary>
        private void OnSlotDisconnected(DynamicFxInput fxInput)
        {
            // isCompacting is true only while the deferred compaction below runs, so disconnects
            // raised during that removal do not queue more removals.
            if (isCompacting) return;

            // The slot's steps are dropped and the slot is re-enabled, so a later connection
            // starts clean.
            if (slotMaterials.ContainsKey(fxInput))
            {
                slotMaterials[fxInput].Clear();
            }
            if (slotEnabled.ContainsKey(fxInput))
            {
                slotEnabled[fxInput] = true;
            }

            // 延迟到下一帧处理插槽紧凑。
            GeneratedNode?.schedule.Execute(() =>
            {
                // The slot may have been removed or reconnected in the meantime; in either case
                // nothing is done.
                if (fxInput == null || !fxInputPorts.Contains(fxInput)) return;
                if (fxInput.IsConnected) return;

                // 紧凑：删除被断开端口，
                // 之后的所有插槽自动左移一位
                isCompacting = true;
                try
                {
                    var index = fxInputPorts.IndexOf(fxInput);
                    // A slot in the middle is removed and later slots shift left. For example, in
                    // [A, B, C empty], disconnecting B leaves [A, C], labeled Effect 1 and Effect
                    // 2. The last slot is handled by compaction instead, which keeps one empty
                    // tail.
                    if (index >= 0 && index < fxInputPorts.Count - 1)
                    {
                        RemoveEffectSlot(index);
                    }
                    else
                    {
                        CompactEffectSlots();
                    }
                }
                finally
                {
                    // The flag is cleared in finally, so an exception cannot leave later
                    // disconnects ignored.
                    isCompacting = false;
                }

                // The port set has changed, so edge subscriptions are refreshed and the chain is
                // rebuilt without the removed slot.
                EdgeManager.instance?.RefreshPortSubscriptions();
                EdgeManager.instance?.connectionManager?.SubscribeToAllPorts(EdgeManager.instance.projectManager.ActiveProject.nodeContainer);
                RebuildEffectChain();
            });

            // Immediate rebuild, so the cleared steps stop applying before the deferred removal
            // runs.
            RebuildEffectChain();
        }

        // =================================================================
        // Effect Chain Management
        // =================================================================

        private void OnMaterialsAdd(DynamicFxInput fxInput, List<IFxChainStep> steps)
        {
            // A slot whose map entry is gone gets a new empty list instead of throwing.
            if (!slotMaterials.ContainsKey(fxInput))
            {
                slotMaterials[fxInput] = new List<IFxChainStep>();
            }

            // Steps are appended in arrival order without duplicate checks.
            slotMaterials[fxInput].AddRange(steps);
            Debug.Log($"[LayerFxModule] Steps added to {fxInput.PortID}: {steps.Count}");

            RebuildEffectChain();
        }

        private void OnMaterialsRemove(DynamicFxInput fxInput, List<IFxChainStep> steps)
        {
            if (slotMaterials.ContainsKey(fxInput))
            {
                foreach (var step in steps)
                {
                    // List.Remove drops only the first equal step, and steps that are not present
                    // are ignored.
                    slotMaterials[fxInput].Remove(step);
                }
            }
            Debug.Log($"[LayerFxModule] Steps removed from {fxInput.PortID}: {steps.Count}");

            RebuildEffectChain();
        }

        private void RebuildEffectChain()
        {
            // Happens when the provider is missing or the selected layer has no FX camera.
            if (targetCamera == null)
            {
                Debug.LogWarning($"[LayerFxModule] targetCamera is null");
                return;
            }

            if (currentEffectsManager == null)
            {
                // Attached lazily, at most one per module at a time; it is dropped again on a
                // layer change or when the module is destroyed.
                currentEffectsManager = targetCamera.gameObject.AddComponent<LayerEffectsManager>();
            }

            if (!isOn.Value)
            {
                // When off, the existing steps stay assigned and forceDisable is set on the
                // manager instead.
                currentEffectsManager!.forceDisable = true;
                Debug.Log($"[LayerFxModule] Effect chain disabled (isOn = false)");
                return;
            }

            currentEffectsManager!.forceDisable = false;

            // 按连接顺序组装所有启用的 Step
            var allSteps = new List<IFxChainStep>();
            // Joins the steps in slot order, skipping disabled slots. For example, slot 1 [a, b]
            // on, slot 2 [c] off and slot 3 [d] on give [a, b, d].
            foreach (var port in fxInputPorts)
            {
                if (!slotEnabled.TryGetValue(port, out var enabled) || enabled)
                {
                    if (slotMaterials.ContainsKey(port))
                    {
                        allSteps.AddRange(slotMaterials[port]);
                    }
                }
            }

            // 设置 FxSteps
            currentEffectsManager!.FxSteps = allSteps;
        }

        // =================================================================
        // Layer Management (FX Camera 版)
        // =================================================================

        private void OnLayerChanged(int index)
        {
            // Unity's Object.Destroy removes the component only at the end of the frame, so its
            // steps are emptied first and the field is cleared right away.
            if (currentEffectsManager != null)
            {
                currentEffectsManager.FxSteps = new List<IFxChainStep>();
                UnityEngine.Object.Destroy(currentEffectsManager);
                currentEffectsManager = null;
            }

            if (index == 0)
            {
                targetLayerAPI = null;
                // Master falls back to null when there are no cameras, and then the rebuild only
                // warns.
                targetCamera = layerFxCameras.Count > 0 ? layerFxCameras[0] : null;
            }
            else
            {
                // An out-of-range index keeps the previous target, and the rebuild reattaches a
                // manager to that camera.
                if (index - 1 < layerApis.Count && index < layerFxCameras.Count)
                {
                    targetLayerAPI = layerApis[index - 1];
                    targetCamera = layerFxCameras[index];
                }
            }

            Debug.Log($"[LayerFxModule] Layer changed to index {index}, camera: {targetCamera?.name}");

            RebuildEffectChain();
        }

        private void UpdateFxCameras()
        {
            layerFxCameras.Clear();

            var provider = LayerAPIProvider.Instance;
            // Without a provider the camera list stays empty and layerApis keeps its last value.
            if (provider == null) return;

            layerApis = provider.LayerAPIList ?? new List<ILayerAPI>();

            // Entries are kept even when null so that index N stays aligned with layerApis[N-1].
            layerFxCameras.Add(provider.MasterOutputCamera!);

            // Each layer adds exactly one entry, null or not, keeping layerFxCameras one longer
            // than layerApis.
            foreach (var l in layerApis)
            {
                var cam = l.GetFxCamera();
                layerFxCameras.Add(cam!);
            }
        }

        private void SyncLayerDropdownDisplay(int index)
        {
            if (layerDropdown == null) return;

            // Options are refreshed first, so a newly added layer's index has a matching choice.
            UpdateLayerDropdownOptions();

            if (index >= 0 && index < layerDropdown.choices.Count)
            {
                // Sets the display without a value-changed callback, so no loop back into
                // selectedLayerIndex occurs.
                layerDropdown.SetValueWithoutNotify(layerDropdown.choices[index]);
            }
        }

        // =================================================================
        // Control Endpoints
        // =================================================================

        public override System.Collections.Generic.IEnumerable<ControlEndpoint> GetControlEndpoints()
        {
            foreach (var ep in base.GetControlEndpoints()) yield return ep;

            // The endpoint reads the targeted layer, selects a layer by GUID, shares
            // selectedLayerIndex, and lists the layers after a refresh. Selecting by GUID sets
            // Value without forcing, so choosing the current layer emits nothing, and an unknown
            // GUID selects Master.
            yield return LayerSelectionEndpoint.Create(
                    () => targetLayerAPI,
                    guid =>
                    {
                        UpdateFxCameras();
                        var index = GetLayerIndex(guid);
                        if (index >= 0)
                        {
                            selectedLayerIndex.Value = index;
                        }
                    },
                    selectedLayerIndex,
                    () =>
                    {
                        UpdateFxCameras();
                        return layerApis;
                    }
                );
        }

        /// <summary>
        /// GUIDからドロップダウンのインデックス（0起点、Masterが0）を取得する
        /// </summary>
        private int GetLayerIndex(string guid)
        {
            // Empty means Master.
            if (string.IsNullOrEmpty(guid))
            {
                return 0;
            }

            // layerApisリストを検索し、GUIDが一致するインデックスを見つける
            for (int i = 0; i < layerApis.Count; i++)
            {
                // Plain string equality on GUIDs. For example, with layerApis [L1, L2], L2's GUID
                // gives 1 + 1 = 2.
                if (layerApis[i].GetGUID() == guid)
                {
                    return i + 1; // Masterが0なので、リストのインデックスに1を足す
                }
            }

            // 見つからない場合はMasterを返す
            return 0;
        }

        // =================================================================
        // Data Persistence
        // =================================================================

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws if md is not LayerFxModuleData.
            layerFxModuleData = (LayerFxModuleData)md;

            // The GUID comes from the live target, not from the dropdown, so a failed index switch
            // saves the previous layer.
            if (targetLayerAPI != null)
            {
                layerFxModuleData.layerGUID = targetLayerAPI.GetGUID();
                layerFxModuleData.isMasterFx = false;
            }
            else
            {
                layerFxModuleData.layerGUID = "";
                layerFxModuleData.isMasterFx = true;
            }

            layerFxModuleData.isOn = isOn.Value;
            layerFxModuleData.effectSlotCount = fxInputPorts.Count;
            // IDs are saved in slot order; the count is saved alongside them for data that has no
            // ID list.
            layerFxModuleData.effectSlotIds = fxInputPorts.Select(p => p.PortID).ToList();

            return layerFxModuleData;
        }

        protected override void OnModuleDestroy()
        {
            // Handlers are detached before each port is disposed, then every map is emptied.
            foreach (var port in fxInputPorts)
            {
                port.OnConnected -= OnSlotConnected;
                port.OnDisconnected -= OnSlotDisconnected;
                port.Dispose();
            }
            fxInputPorts.Clear();
            slotMaterials.Clear();
            slotEnabled.Clear();

            // The component is removed from the camera so the effects stop applying once the
            // module is gone.
            if (currentEffectsManager != null)
            {
                UnityEngine.Object.Destroy(currentEffectsManager);
                currentEffectsManager = null;
            }
        }
    }
} // namespace SymeVex.ModularSystemV2
