/*
 * Runs a variable-length chain of effect steps over an input render texture every frame and
 * publishes the result on the output port. Each dynamic input port (a slot) holds the steps pushed
 * by whatever is wired into it, plus an enabled flag; RebuildSteps flattens these, in port order,
 * into orderedSteps, and Update walks that list. Update first sizes the buffers to the input
 * through EnsureBuffers, then premultiplies the input, alternates between two scratch buffers and
 * writes the last step into the output. Wiring a slot can add a free slot, and unwiring one
 * compacts the list on a deferred callback. Slot ids are saved so that reloaded edges find their
 * original ports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SymeVex.Render3D;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// FxShader Node — applies an ordered chain of FxShaders to a RenderTexture.
    /// </summary>
    /// <remarks>
    /// One node carries a whole chain: a variable number of FX slots, each of which
    /// can be plugged with either a single effect or a sub-chain.
    ///
    /// The input is premultiplied into a copy, intermediate stages alternate between
    /// two scratch buffers and the last stage writes the output buffer, which always
    /// matches the input size.
    /// </remarks>
    [NodeCategory("Fx", "Fx Apply", "Apply an FxShader chain to a texture (RT in / RT out)",
        priority: 7, nodeId: "FxApply")]
    public class FxApplyModule : Module
    {
        /// <summary>
        /// Upper bound on slots: AddEffectSlot refuses to go past 16, and both restore paths clamp
        /// a saved count into 1..16.
        /// </summary>
        private const int MaxEffects = 16;

        [Serializable]
        public class FxApplyModuleData : PolymorphicModuleData
        {
            public bool isOn = true;
            /// <summary>
            /// Read only when effectSlotIds is empty, which is the positional restore path; it is
            /// still written on every save.
            /// </summary>
            public int effectSlotCount = 1;
            // Stable port ids, one per slot, so connections survive across sessions
            public List<string> effectSlotIds = new();
        }

        #region Input/Output Ports

        [InputPort("In", "In", 0)]
        public RenderTextureInput input = new();

        [InputPort("Enable", "Enable", 1)]
        public BoolInput enableInput = new(true);

        [OutputPort("Out", "Out", 0)]
        public RenderTextureOutput output = new();

        #endregion

        // The whole chain is toggled with the single node-level Enable input.
        // A disabled node passes its input straight through; effects stay wired.
        public readonly ReactiveProperty<bool> currentOn = new(true);

        [SerializeField]
        private FxApplyModuleData data;

        /// <summary>
        /// Handed downstream through output.OnNext each time EnsureBuffers recreates it; the
        /// reference stays the same between resizes.
        /// </summary>
        private RenderTexture outputBuffer;
        private RenderTexture scratchA;
        /// <summary>
        /// Created lazily in Update, only for chains of three or more steps, and freed together
        /// with the other buffers on any resize.
        /// </summary>
        private RenderTexture scratchB;
        private RenderTexture sourceCopy;
        /// <summary>
        /// Makes the sourceless branch of Update clear the output only once, instead of clearing it
        /// every frame.
        /// </summary>
        private bool clearedWhileSourceless;
        /// <summary>
        /// Raised only while the deferred compaction runs, so that disconnects fired by its own
        /// slot removals skip the step-clearing logic.
        /// </summary>
        private bool isCompacting;

        // Dynamic FX input ports (one per slot) and their resolved step lists
        private readonly List<DynamicFxInput> fxInputPorts = new();
        /// <summary>
        /// Keyed by port instance: an entry is created in AddEffectSlot and removed in
        /// RemoveEffectSlot, it grows with OnMaterialListAdd, and it empties on removal events or a
        /// disconnect.
        /// </summary>
        private readonly Dictionary<DynamicFxInput, List<IFxChainStep>> slotSteps = new();
        /// <summary>
        /// A false value makes RebuildSteps skip the slot while its steps stay stored; a disconnect
        /// resets it to true.
        /// </summary>
        private readonly Dictionary<DynamicFxInput, bool> slotEnabled = new();

        // Ordered steps of the whole chain
        private readonly List<IFxChainStep> orderedSteps = new();

        public RenderTexture OutputTexture => outputBuffer;

        public int SlotCount => fxInputPorts.Count;

        /// <summary>
        /// New nodes start with the class defaults, which are on and one slot; Apply mirrors the on
        /// state into the reactive property and the Enable input.
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new FxApplyModuleData { moduleType = ModuleType.Normal, moduleID = id };
            Apply(data);
            return data;
        }

        /// <summary>
        /// A failed cast returns false and leaves the current data untouched; on success the loaded
        /// data also becomes the base moduleData.
        /// </summary>
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!TryCast<FxApplyModuleData>(baseData, rawJson, out var d))
            {
                return false;
            }

            data = d;
            Apply(data);
            moduleData = data;
            return true;
        }

        /// <summary>
        /// Writes both values directly, so they agree even if the SetupEvent subscriptions are not
        /// yet in place.
        /// </summary>
        private void Apply(FxApplyModuleData value)
        {
            currentOn.Value = value.isOn;
            enableInput.Value = currentOn.Value;
        }

        protected override void SetupEvent()
        {
            // Toggling the node-level Enable input drives the chain's on/off state
            enableInput.OnBoolChanged
                .Subscribe(value => { currentOn.Value = value; })
                .AddTo(this);

            // The chain state drives the node-level Enable input
            currentOn
                .Subscribe(value =>
                {
                    // Skips the write when the input already holds the value (for example when the
                    // change came from the input itself), so the two subscriptions do not echo
                    // each other.
                    if (enableInput.Value != value)
                    {
                        enableInput.Value = value;
                    }
                })
                .AddTo(this);
        }

        #region Buffer / chain lifecycle

        private void Update()
        {
            EnsureBuffers();

            if (outputBuffer == null)
            {
                return;
            }

            var source = input.Value;
            if (source == null)
            {
                // No input texture to drive the chain: clear once, then stay idle
                if (!clearedWhileSourceless)
                {
                    clearedWhileSourceless = true;
                    ClearBuffer(outputBuffer);
                }

                return;
            }

            // Re-arms the one-time clear for the next time the input goes missing.
            clearedWhileSourceless = false;

            // Node disabled or chain empty: copy the input through untouched
            if (!currentOn.Value || orderedSteps.Count == 0)
            {
                // Keeps the output buffer current while disabled, so downstream nodes still see
                // the input.
                Graphics.Blit(source, outputBuffer);
                return;
            }

            // Step i writes scratchA when i is even and scratchB when it is odd, and the last step
            // writes the output, so scratchB is first needed at i = 1 of a chain of at least 3
            // steps.
            if (orderedSteps.Count >= 3 && scratchB == null)
            {
                scratchB = CreateBuffer(outputBuffer.width, outputBuffer.height, outputBuffer.format);
            }

            // Effects work on premultiplied alpha: the source is premultiplied into a
            // copy and the final buffer is converted back to straight alpha.
            AlphaConvert.Premultiply(source, sourceCopy);
            var readBuffer = sourceCopy;

            for (var i = 0; i < orderedSteps.Count; i++)
            {
                // For example, 3 steps go copy→A, A→B, B→out and 2 steps go copy→A, A→out. No step
                // ever reads and writes the same buffer, because consecutive targets differ.
                var target = i == orderedSteps.Count - 1
                    ? outputBuffer
                    : i % 2 == 0 ? scratchA : scratchB;
                orderedSteps[i].Blit(readBuffer, target);
                readBuffer = target;
            }

            AlphaConvert.UnpremultiplyInPlace(outputBuffer);
        }

        /// <summary>
        /// Make sure the output buffer and scratch buffers match the input dimensions and format.
        /// </summary>
        private void EnsureBuffers()
        {
            var source = input.Value;
            // With no input, the size falls back to the global canvas dimensions, each at least 1
            // pixel, and the format to ARGB32.
            var width = source != null ? source.width : Mathf.Max(1, GlobalSettings.Instance.Global_x_width);
            var height = source != null ? source.height : Mathf.Max(1, GlobalSettings.Instance.Global_y_height);
            var format = source != null
                ? source.format
                : RenderTextureFormat.ARGB32;

            // Any change in size or format rebuilds every buffer; scratchB is then left null until
            // Update needs it again.
            if (outputBuffer != null && outputBuffer.width == width && outputBuffer.height == height &&
                outputBuffer.format == format)
            {
                return;
            }

            ReleaseBuffers();

            outputBuffer = CreateBuffer(width, height, format);
            scratchA = CreateBuffer(width, height, format);
            sourceCopy = CreateBuffer(width, height, format);

            ClearBuffer(outputBuffer);
            // Downstream receives the new texture only here, after it has been cleared, so
            // consumers never see uninitialised contents.
            output.OnNext(outputBuffer);
        }

        private static RenderTexture CreateBuffer(int width, int height, RenderTextureFormat format)
        {
            var buffer = new RenderTexture(width, height, 0, format)
            {
                wrapMode = TextureWrapMode.Repeat,
                name = "FxApply Buffer"
            };
            buffer.Create();
            return buffer;
        }

        private static void ClearBuffer(RenderTexture buffer)
        {
            // Restores the previously active render target, so the clear does not redirect later
            // rendering.
            var previous = RenderTexture.active;
            RenderTexture.active = buffer;
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = previous;
        }

        private void ReleaseBuffers()
        {
            ReleaseBuffer(ref outputBuffer);
            ReleaseBuffer(ref scratchA);
            ReleaseBuffer(ref scratchB);
            ReleaseBuffer(ref sourceCopy);
        }

        /// <summary>
        /// Takes the field by ref, so it is nulled after release and destroy, and a later
        /// EnsureBuffers call sees it as missing.
        /// </summary>
        private static void ReleaseBuffer(ref RenderTexture buffer)
        {
            if (buffer == null)
            {
                return;
            }

            buffer.Release();
            Destroy(buffer);
            buffer = null;
        }

        #endregion

        #region Refresh / custom UI

        /// <summary>
        /// With saved ids, the ports are rebuilt only when their count or order differs; for
        /// example, saved [fx_0, fx_2] against ports [fx_0, fx_1, fx_2] removes all three and
        /// re-adds fx_0 and fx_2, each under its saved id.
        /// </summary>
        public override void RefreshFromData()
        {
            if (data == null)
            {
                return;
            }

            currentOn.Value = data.isOn;

            var savedIds = data.effectSlotIds;
            if (savedIds != null && savedIds.Count > 0)
            {
                // Already built from the same ids
                var matches = fxInputPorts.Count == savedIds.Count;
                for (var i = 0; matches && i < savedIds.Count; i++)
                {
                    matches = fxInputPorts[i].PortID == savedIds[i];
                }

                if (matches)
                {
                    return;
                }

                while (fxInputPorts.Count > 0)
                {
                    RemoveEffectSlot(fxInputPorts.Count - 1);
                }

                foreach (var id in savedIds)
                {
                    AddEffectSlot(id);
                }
            }
            else
            {
                // Legacy saves without stable ids: restore positionally
                var target = Mathf.Clamp(data.effectSlotCount, 1, MaxEffects);
                // Grows or trims from the end only, so existing slots keep their position.
                while (fxInputPorts.Count < target)
                {
                    AddEffectSlot();
                }

                while (fxInputPorts.Count > target)
                {
                    RemoveEffectSlot(fxInputPorts.Count - 1);
                }
            }
        }

        private DynamicFxInput AddEffectSlot()
        {
            return AddEffectSlot(NextSlotId());
        }

        /// <summary>Next unused stable id ("fx_0", "fx_1", …)</summary>
        private string NextSlotId()
        {
            // Starts at -1, so an empty list yields fx_0. Ids not of the form fx_<integer> are
            // ignored, and gaps are not reused: fx_0 and fx_3 give fx_4.
            var max = -1;
            foreach (var port in fxInputPorts)
            {
                var id = port.PortID;
                if (id != null && id.StartsWith("fx_") && int.TryParse(id.Substring(3), out var n))
                {
                    max = Mathf.Max(max, n);
                }
            }

            return $"fx_{max + 1}";
        }

        private DynamicFxInput AddEffectSlot(string portId)
        {
            // Returns null at the cap; no caller in this class uses the returned port.
            if (fxInputPorts.Count >= MaxEffects)
            {
                Debug.LogWarning($"[FxApply] Max effects ({MaxEffects}) reached");
                return null;
            }

            var index = fxInputPorts.Count;
            // The label reflects the current position; UpdatePortLabels renumbers the slots after
            // a removal.
            var label = $"Effect {index + 1}";

            var fxInput = new DynamicFxInput(label, portId);
            // A new slot starts with no steps and enabled.
            slotSteps[fxInput] = new List<IFxChainStep>();
            slotEnabled[fxInput] = true;

            fxInput.OnConnected += OnSlotConnected;
            fxInput.OnDisconnected += OnSlotDisconnected;
            // These subscriptions are tied to the module's lifetime through AddTo(this), not to
            // the port's.
            fxInput.OnMaterialListAdd
                .Subscribe(steps =>
                {
                    slotSteps[fxInput].AddRange(steps);
                    RebuildSteps();
                })
                .AddTo(this);
            fxInput.OnMaterialListRemove
                .Subscribe(steps =>
                {
                    foreach (var step in steps)
                    {
                        slotSteps[fxInput].Remove(step);
                    }

                    RebuildSteps();
                })
                .AddTo(this);
            fxInput.OnFxEnableChanged
                .Subscribe(enabled =>
                {
                    slotEnabled[fxInput] = enabled;
                    RebuildSteps();
                })
                .AddTo(this);

            fxInputPorts.Add(fxInput);
            GeneratedNode.AddDynamicPortRow(fxInput.Row, false);

            // Refreshes the edge subscriptions so the new port can be wired and can report
            // connections.
            EdgeManager.instance?.RefreshPortSubscriptions();
            EdgeManager.instance?.connectionManager?.SubscribeToAllPorts(
                EdgeManager.instance.projectManager.ActiveProject.nodeContainer);

            return fxInput;
        }

        private void RemoveEffectSlot(int index)
        {
            // An out-of-range index is ignored.
            if (index < 0 || index >= fxInputPorts.Count)
            {
                return;
            }

            var fxInput = fxInputPorts[index];

            fxInput.OnConnected -= OnSlotConnected;
            fxInput.OnDisconnected -= OnSlotDisconnected;

            // The slot state is dropped before the port is disposed; the final RebuildSteps takes
            // the slot's steps out of the running chain.
            slotSteps.Remove(fxInput);
            slotEnabled.Remove(fxInput);

            GeneratedNode.RemoveDynamicPortRow(fxInput.Row);

            fxInputPorts.RemoveAt(index);
            fxInput.Dispose();

            UpdatePortLabels();
            RebuildSteps();
        }

        private void UpdatePortLabels()
        {
            for (var i = 0; i < fxInputPorts.Count; i++)
            {
                fxInputPorts[i].SetLabel($"Effect {i + 1}");
            }
        }

        private void OnSlotConnected(DynamicFxInput fxInput)
        {
            // Wiring the last free slot adds a new empty one, up to the cap.
            EnsureEmptySlot();
        }

        private void OnSlotDisconnected(DynamicFxInput fxInput)
        {
            // Disconnects raised by our own slot compaction are ignored
            if (isCompacting)
            {
                return;
            }

            // A slot's contribution disappears while its wire is gone
            if (slotSteps.TryGetValue(fxInput, out var steps))
            {
                steps.Clear();
            }

            // A slot wired again later starts enabled.
            if (slotEnabled.ContainsKey(fxInput))
            {
                slotEnabled[fxInput] = true;
            }

            RebuildSteps();

            // Defer compaction until the edge is really gone
            GeneratedNode?.schedule.Execute(() =>
            {
                // The callback runs later, so it checks again that the port still belongs to this
                // node and was not rewired in the meantime.
                if (fxInput == null || !fxInputPorts.Contains(fxInput) || fxInput.IsConnected)
                {
                    return;
                }

                isCompacting = true;
                try
                {
                    // A vacated mid-chain slot is removed; a vacated last slot
                    // trims the trailing empty slots instead.
                    var index = fxInputPorts.IndexOf(fxInput);
                    // For example, in [wired, vacated, wired] the middle slot is removed and the
                    // rest are renumbered Effect 1 and Effect 2; vacating the last slot trims the
                    // tail instead.
                    if (index >= 0 && index < fxInputPorts.Count - 1)
                    {
                        RemoveEffectSlot(index);
                    }
                    else
                    {
                        TrimTrailingEmptySlots();
                    }

                    EnsureEmptySlot();
                }
                finally
                {
                    isCompacting = false;
                }

                // Ports may have been removed or added, so the edge subscriptions are refreshed
                // once compaction ends.
                EdgeManager.instance?.RefreshPortSubscriptions();
                EdgeManager.instance?.connectionManager?.SubscribeToAllPorts(
                    EdgeManager.instance.projectManager.ActiveProject.nodeContainer);
            });
        }

        /// <summary>
        /// Drop trailing unwired slots, keeping a single empty one at the end.
        /// </summary>
        private void TrimTrailingEmptySlots()
        {
            // The loop stops at one slot or when either of the last two slots is wired; for
            // example, [wired, empty, empty, empty] becomes [wired, empty].
            while (fxInputPorts.Count > 1 &&
                   !fxInputPorts[fxInputPorts.Count - 1].IsConnected &&
                   !fxInputPorts[fxInputPorts.Count - 2].IsConnected)
            {
                RemoveEffectSlot(fxInputPorts.Count - 1);
            }
        }

        /// <summary>Grow the chain automatically: always keep one free port for a new stage</summary>
        private void EnsureEmptySlot()
        {
            // An empty list gets one slot; otherwise a slot is added only when every existing one
            // is wired and the cap is not reached.
            if (fxInputPorts.Count == 0)
            {
                AddEffectSlot();
            }
            else if (fxInputPorts.All(port => port.IsConnected) && fxInputPorts.Count < MaxEffects)
            {
                AddEffectSlot();
            }
        }

        #endregion

        #region Chain resolution

        private void RebuildSteps()
        {
            // Steps follow port order, then the order each port's steps were added. A port with no
            // slotEnabled entry counts as enabled.
            orderedSteps.Clear();
            foreach (var fxInput in fxInputPorts)
            {
                if (slotEnabled.TryGetValue(fxInput, out var enabled) && !enabled)
                {
                    continue;
                }

                if (slotSteps.TryGetValue(fxInput, out var steps))
                {
                    orderedSteps.AddRange(steps);
                }
            }
        }

        #endregion

        public override void InitCustomUI()
        {
            // Ports are built here from the saved ids or the saved count, so the later
            // RefreshFromData finds matching ids and returns early.
            GeneratedNode.InitDynamicPortContainers();

            // Ports rebuild before RefreshFromData: start from the saved slot shape
            // so connections can be restored onto their original ports.
            if (data?.effectSlotIds is { Count: > 0 })
            {
                foreach (var id in data.effectSlotIds)
                {
                    AddEffectSlot(id);
                }
            }
            else
            {
                var initialSlots = Mathf.Clamp(data?.effectSlotCount ?? 1, 1, MaxEffects);
                for (var i = 0; i < initialSlots; i++)
                {
                    AddEffectSlot();
                }
            }
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Ids are saved in port order, which is the chain order that InitCustomUI and
            // RefreshFromData rebuild.
            data = (FxApplyModuleData)md;
            data.isOn = currentOn.Value;
            data.effectSlotCount = fxInputPorts.Count;
            data.effectSlotIds = fxInputPorts.Select(port => port.PortID).ToList();
            return data;
        }

        protected override void OnModuleDestroy()
        {
            // Unhooks and disposes every port, then clears the shared state and frees the GPU
            // buffers.
            foreach (var fxInput in fxInputPorts)
            {
                fxInput.OnConnected -= OnSlotConnected;
                fxInput.OnDisconnected -= OnSlotDisconnected;
                fxInput.Dispose();
            }

            fxInputPorts.Clear();
            slotSteps.Clear();
            slotEnabled.Clear();
            orderedSteps.Clear();

            ReleaseBuffers();

            input.Dispose();
            enableInput.Dispose();
        }
    }
}
