/*
 * Sends the value of one of several passthrough input slots, chosen by the Index input, to a
 * single output, for values of any type. Slots are created in InitCustomUI and grow by one when
 * every slot is connected, up to 16. When trailing slots are empty they collapse from the end back
 * to four. The first concrete type seen on a slot or on the output is adopted by every port, and a
 * later slot of another type is disconnected; the type reverts to object once all ports are idle.
 * Each slot's last value is cached so that a change of index can re-emit it at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Operation", "Switch", "Select one of N inputs of any type by index", 17, "SignalSwitch")]
    public class SwitchModule : Module
    {
        /// <summary>
        /// Slot IDs run upward from A, so the cap of 16 keeps them to the single letters A to P.
        /// </summary>
        private const int MinSlots = 2;
        private const int MaxSlots = 16;
        private const int DefaultSlots = 4;

        [InputPort("Index", "Index", 0)]
        public FloatInput indexInput = new FloatInput(true);

        [OutputPort("Index", "CurrentIndex", 0)]
        public IntOutput currentIndexOutput = new IntOutput();

        [OutputPort("Count", "Count", 1)]
        public IntOutput countOutput = new IntOutput();

        [Serializable]
        public class SwitchModuleData : PolymorphicModuleData
        {
            public float index = 0f;
            public float a;
            public float b;
            public float c;
            public float d;
            public int slotCount = DefaultSlots;
        }

        [SerializeField] private SwitchModuleData switchData;

        /// <summary>
        /// These three lists run in parallel: each has one entry per slot in the same order, and
        /// AddSlot and RemoveSlot change all three together.
        /// </summary>
        private readonly List<DynamicPort<PassthroughWrapper>> slots = new List<DynamicPort<PassthroughWrapper>>();
        private readonly List<IDisposable> slotSubscriptions = new List<IDisposable>();
        private readonly List<object> lastValues = new List<object>();
        private DynamicPort<PassthroughWrapper> outPort;
        private Label statusLabel;

        /// <summary>
        /// typeof(object) means no type has been adopted yet; the status label shows it as Any.
        /// </summary>
        private Type adoptedType = typeof(object);
        /// <summary>
        /// Starting at -1 makes the first Publish that has slots emit the index and forward any
        /// cached value.
        /// </summary>
        private int selected = -1;
        /// <summary>
        /// Starting at -1 forces the first Publish to emit a count, even a count of zero.
        /// </summary>
        private int lastCount = -1;

        private static string SlotId(int index) => ((char)('A' + index)).ToString();

        /// <summary>Slot count</summary>
        public int SlotCount => slots.Count;
        /// <summary>Slot input Ports in order; null if out of range</summary>
        public Port SlotPort(int index) => index >= 0 && index < slots.Count ? slots[index].Port : null;
        /// <summary>The output Port</summary>
        public Port OutPort => outPort?.Port;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            switchData = new SwitchModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return switchData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out SwitchModuleData loadedData)) return false;
            switchData = loadedData;
            moduleData = switchData;
            ApplyDataToWrappers();
            return true;
        }

        protected override void SetupEvent()
        {
            // Index drives the choice directly
            indexInput.OnFloatChanged
                .Subscribe(_ => Publish())
                .AddTo(this);

            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (switchData == null) return;
            indexInput.Value = switchData.index;
        }

        public override void InitCustomUI()
        {
            GeneratedNode.InitDynamicPortContainers();

            outPort = new DynamicPort<PassthroughWrapper>("Out", "Selected", PortDirection.Output);
            GeneratedNode.AddDynamicPortRow(outPort.Row, isOutput: true);
            outPort.OnConnected += OnOutConnected;
            outPort.OnDisconnected += _ => DropTypeIfIdle();

            // A saved count outside 2 to 16 is clamped, and a module with no data gets four slots.
            int count = Mathf.Clamp(switchData?.slotCount ?? DefaultSlots, MinSlots, MaxSlots);
            for (int i = 0; i < count; i++) AddSlot();

            statusLabel = new Label("");
            statusLabel.style.fontSize = 9;
            statusLabel.AddToClassList("non-draggable-node-ui");
            GeneratedNode.AddContent(statusLabel);

            Publish();
        }

        private void AddSlot()
        {
            if (slots.Count >= MaxSlots) return;

            int index = slots.Count;
            var slot = new DynamicPort<PassthroughWrapper>(
                SlotId(index),
                SlotId(index),
                PortDirection.Input);

            slot.Port.DataType = adoptedType;   // until the type is dropped, adding here follows live adoption
            slot.OnConnected += OnSlotConnected;
            slot.OnDisconnected += OnSlotDisconnected;

            // Slots are only ever removed from the end, so this captured index always equals the
            // slot's position in the list.
            int captured = index;
            slotSubscriptions.Add(slot.Port.OnValueChanged
                .Subscribe(v => OnSlotValue(captured, v)));
            lastValues.Add(null);

            slots.Add(slot);
            GeneratedNode.AddDynamicPortRow(slot.Row, isOutput: false);
            EdgeManager.instance?.RefreshPortSubscriptions();
        }

        private void RemoveSlot(int index)
        {
            if (index < 0 || index >= slots.Count) return;

            var slot = slots[index];
            slot.OnConnected -= OnSlotConnected;
            slot.OnDisconnected -= OnSlotDisconnected;
            // The value subscription is disposed before the slot itself, so the removed port no
            // longer feeds OnSlotValue.
            slotSubscriptions[index].Dispose();
            slotSubscriptions.RemoveAt(index);
            lastValues.RemoveAt(index);
            GeneratedNode.RemoveDynamicPortRow(slot.Row);
            slots.RemoveAt(index);
            slot.Dispose();
        }

        /// <summary>If every slot and the out are disconnected, revert to the generic "Any" type</summary>
        private void DropTypeIfIdle()
        {
            if (slots.Any(s => s.IsConnected) || outPort.IsConnected) return;
            // Cached values are cleared before the type reverts, so a value of the old type is not
            // forwarded after new connections arrive.
            for (int i = 0; i < lastValues.Count; i++) lastValues[i] = null;
            AdoptType(typeof(object));
        }

        private void OnOutConnected(DynamicPort<PassthroughWrapper> port)
        {
            // Only a switch with no type yet takes its type from the output side. It adopts the
            // type of the port the output feeds, when that type is concrete.
            if (adoptedType != typeof(object)) return;   // slot adoption already pinned the type

            var upstream = port.Port.Connections.Count > 0 ? port.Port.Connections[0].ToPort : null;
            var type = upstream?.DataType;
            if (type != null && type != typeof(object)) AdoptType(type);
        }

        /// <summary>The first connected slot adopts the upstream's concrete type; later slots must match</summary>
        private void OnSlotConnected(DynamicPort<PassthroughWrapper> slot)
        {
            var upstream = slot.Port.Connections.Count > 0 ? slot.Port.Connections[0].FromPort : null;

            // An upstream port typed object neither sets the type nor is rejected, and a subtype
            // of the adopted type is accepted.
            if (adoptedType == typeof(object))
            {
                if (upstream?.DataType != null && upstream.DataType != typeof(object))
                    AdoptType(upstream.DataType);
            }
            else if (upstream?.DataType != null && upstream.DataType != typeof(object)
                     && !adoptedType.IsAssignableFrom(upstream.DataType))
            {
                Debug.LogWarning($"[Switch:{moduleData?.moduleID}] {upstream.DataType.Name} は採用済みの {adoptedType.Name} と合わないため接続を外した");
                // ToList copies the connections because removing them changes the collection.
                // Returning here skips growing and publishing for the rejected link.
                foreach (var connection in slot.Port.Connections.ToList())
                    EdgeManager.instance?.RemoveConnection(connection);
                return;
            }

            // Example: when four slots are all connected, a fifth slot E is added, so there is a
            // free slot until the cap of 16 is reached.
            if (slots.All(s => s.IsConnected) && slots.Count < MaxSlots)
                AddSlot();

            Publish();
        }

        /// <summary>Trailing empty slots collapse down to the floor</summary>
        private void OnSlotDisconnected(DynamicPort<PassthroughWrapper> slot)
        {
            int index = slots.IndexOf(slot);
            // Clearing the cache means that reselecting this slot will not replay a value from the
            // removed link.
            if (index >= 0 && index < lastValues.Count) lastValues[index] = null;

            // The floor is four slots. Example: with six slots where D is connected and E and F
            // are empty, F is removed. The loop then stops because D is connected, which leaves E
            // as the one free trailing slot.
            while (slots.Count > Mathf.Max(MinSlots, DefaultSlots)
                   && !slots[slots.Count - 1].IsConnected
                   && !slots[slots.Count - 2].IsConnected)
            {
                RemoveSlot(slots.Count - 1);
            }

            DropTypeIfIdle();
            Publish();
        }

        private void AdoptType(Type type)
        {
            adoptedType = type ?? typeof(object);
            foreach (var slot in slots)
                slot.Port.DataType = adoptedType;
            if (outPort != null) outPort.Port.DataType = adoptedType;
        }

        /// <summary>Number of slots up to and including the last connected one</summary>
        private int UsedSlotCount()
        {
            // Example: with A and C connected and B empty this returns 3; with nothing connected
            // it returns 0.
            for (int i = slots.Count - 1; i >= 0; i--)
                if (slots[i].IsConnected) return i + 1;
            return 0;
        }

        private int SelectedIndex()
        {
            if (slots.Count == 0) return -1;
            // Example: an index of 2.7 with four slots floors to 2, which is slot C. An index of
            // -1 clamps to 0, and 9 clamps to 3.
            return Mathf.Clamp(Mathf.FloorToInt(indexInput.Value), 0, slots.Count - 1);
        }

        private void OnSlotValue(int index, object value)
        {
            // Ignores a value that arrives for a slot whose cache entry no longer exists.
            if (index >= lastValues.Count) return;

            if (value is UniRx.Unit)
            {
                // Bang re-emits only on its own trigger, so it must pass now rather than on selection change
                if (index == SelectedIndex()) outPort?.Port.FireEvent(value);
                return;
            }

            // A slot that is not selected only updates its cache, and Publish forwards that value
            // when the index moves to it.
            lastValues[index] = value;
            if (index == SelectedIndex()) Forward(value);
        }

        private void Publish()
        {
            int selectedIndex = SelectedIndex();
            if (selectedIndex != selected)
            {
                selected = selectedIndex;
                // The cached value is forwarded only when the selection changes. If the newly
                // selected slot has produced no value yet, nothing is forwarded and the output
                // keeps its previous value.
                if (selectedIndex >= 0 && selectedIndex < lastValues.Count && lastValues[selectedIndex] != null)
                    Forward(lastValues[selectedIndex]);
                // Sends 0 rather than -1 when there are no slots.
                currentIndexOutput.OnNext(Mathf.Max(0, selectedIndex));
            }

            int count = UsedSlotCount();
            if (count != lastCount)
            {
                lastCount = count;
                // This count is the number of slots in use, not the number of slot ports.
                countOutput.OnNext(count);
            }

            if (statusLabel != null)
            {
                string typeName = adoptedType == typeof(object) ? "Any" : adoptedType.Name;
                // Example: the third of five slots, with float adopted as the type, reads "C (3/5)
                // Single".
                statusLabel.text = selectedIndex >= 0
                    ? $"{SlotId(selectedIndex)} ({selectedIndex + 1}/{slots.Count}) {typeName}"
                    : "";
            }
        }

        private void Forward(object value)
        {
            if (outPort == null || value == null) return;
            // Ordinary values go through the port's reactive value, while bangs use FireEvent in
            // OnSlotValue.
            outPort.Port.Value.Value = value;
        }

        public override void RefreshFromData()
        {
            if (switchData == null) return;

            // Slots are added or removed at the end to match the saved count, clamped to 2 to 16.
            int target = Mathf.Clamp(switchData.slotCount, MinSlots, MaxSlots);
            while (slots.Count < target) AddSlot();
            while (slots.Count > target) RemoveSlot(slots.Count - 1);

            ApplyDataToWrappers();
            Publish();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            switchData = (SwitchModuleData)md;
            switchData.index = indexInput.Value;
            // Saving never records fewer than two slots.
            switchData.slotCount = Mathf.Max(MinSlots, slots.Count);
            return switchData;
        }

        protected override void OnModuleDestroy()
        {
            // Subscriptions are disposed before the slots and the output port they belong to.
            foreach (var sub in slotSubscriptions) sub.Dispose();
            slotSubscriptions.Clear();
            foreach (var slot in slots) slot.Dispose();
            slots.Clear();
            outPort?.Dispose();
            outPort = null;
        }
    }
}
