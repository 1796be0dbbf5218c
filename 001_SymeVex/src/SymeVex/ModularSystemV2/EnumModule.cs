using System;
using System.Collections.Generic;
using System.Globalization;
using Cysharp.Threading.Tasks;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    // User-defined choices: entries shown as a dropdown, or driven by the Index input (wraps when Loop,
    // clamps otherwise) or by Next / Prev / Reset triggers (advance / step back / home, wrapping when
    // Loop). Outputs the entry name at `position` ("" when the list is empty), the position index
    // itself, and the current list length. Empty lines in the entries text are skipped.
    //
    // While the Index input is connected, the dropdown and the Next / Prev / Reset triggers are ignored;
    // the wired index decides the position.
    [NodeCategory("Variable", "Enum", "User-defined choices: pick by dropdown / Index / Next, output Name + Index + Count", 13, "Enum", false, null)]
    public class EnumModule : Module
    {
        [SerializeField] private EnumModuleData data;

        private int      position;
        /// <summary>
        /// Set only for the duration of ApplyDataToWrappers; the Loop listener reads it to decide
        /// whether a re-select may fire Changed.
        /// </summary>
        private bool     applyingData;  // true while ApplyDataToWrappers runs - so the loop listener's re-select does not fire Changed
        private string   lastName      = "";
        /// <summary>
        /// Sentinels that no real position or count matches, so the first Publish emits Name (when
        /// non-empty), Index and Count.
        /// </summary>
        private int      lastIndex     = int.MinValue;
        private int      lastCount     = -1;
        private DropdownField dropdown;

        [InputPort("Index", "Index", 0)] public IntInput     indexInput   = new IntInput(true);
        [InputPort("Next",  "Next",  1)] public TriggerInput nextTrigger = new TriggerInput(true);
        [InputPort("Prev",  "Prev",  2)] public TriggerInput prevTrigger = new TriggerInput(true);
        [InputPort("Reset", "Reset", 3)] public TriggerInput resetTrigger = new TriggerInput(true);

        [OutputPort("Name",    "Name",     0)] public StringOutput  nameOutput  = new StringOutput();
        [OutputPort("Index",   "IndexOut", 1)] public IntOutput     indexOutput = new IntOutput();
        [OutputPort("Count",   "Count",    2)] public IntOutput     countOutput = new IntOutput();
        [OutputPort("Changed", "Changed",  3)] public TriggerOutput changedOutput = new TriggerOutput();

        public readonly ReactiveProperty<string> entriesText = new ReactiveProperty<string>("");
        public readonly ReactiveProperty<bool>   currentLoop = new ReactiveProperty<bool>(true);

        private readonly List<string> entries = new List<string>();

        // Fires whenever the current position changes (feeds the `Choice` endpoint).
        private readonly Subject<string> selectionChanged = new Subject<string>();

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new EnumModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return data;
        }
        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast<EnumModuleData>(baseData, rawJson, out EnumModuleData loaded)) return false;
            data = loaded; moduleData = data;
            ApplyDataToWrappers();
            return true;
        }

        protected override void SetupEvent()
        {
            // The wired index is the only source of position while connected, so a single link
            // keeps that source unambiguous.
            indexInput.Port.MaxConnections = 1;
            entriesText.Subscribe(_ => Rebuild()).AddTo(this);
            // An Index value that arrives while the port is disconnected is ignored; Rebuild and
            // the Loop listener read indexInput.Value again later.
            indexInput.OnIntChanged.Subscribe(v => { if (IsIndexConnected()) Select(v, true); }).AddTo(this);
            nextTrigger.OnTriggerChanged.Subscribe(_ => Advance(+1)).AddTo(this);
            prevTrigger.OnTriggerChanged.Subscribe(_ => Advance(-1)).AddTo(this);
            resetTrigger.OnTriggerChanged.Subscribe(_ => { if (!IsIndexConnected()) Select(0, true); }).AddTo(this);

            // Loop flips re-apply the wired index under the new wrap / clamp rule.
            currentLoop.Skip(1).Subscribe(_ => { if (IsIndexConnected()) Select(indexInput.Value, !applyingData); }).AddTo(this);

            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (data == null) return;
            applyingData = true;
            try
            {
                // Loop is set before the entries text so that Rebuild, triggered below, snaps a
                // wired index under the loaded wrap or clamp rule.
                currentLoop.Value = data.loop;
                // A negative stored index becomes 0 here; Rebuild then clamps it to the list
                // length.
                position = Mathf.Max(0, data.index);
                // Force notify so Rebuild runs even when the text is unchanged, e.g. after a
                // reload that changed only index or loop.
                entriesText.SetValueAndForceNotify(data.entries ?? "");
            }
            finally { applyingData = false; }
        }

        private bool IsIndexConnected() => indexInput.Port != null && indexInput.Port.ActiveConnectionCount.Value > 0;

        private void Rebuild()
        {
            entries.Clear();
            foreach (var raw in (entriesText.Value ?? "").Split('\n'))
            {
                var t = raw.Trim();
                if (t.Length > 0) entries.Add(t);
            }
            // An empty list keeps position at 0, and Current() returns "" for it.
            position = entries.Count == 0 ? 0 : Mathf.Clamp(position, 0, entries.Count - 1);
            // If index is connected, re-snap to the new list size so the position follows the
            // edited list (otherwise wait for the next Index input emit).
            if (IsIndexConnected() && entries.Count > 0)
            {
                var n = entries.Count;
                var raw = indexInput.Value;
                // Double modulo keeps negative indices in range: with n = 3, raw -1 gives ((-1 %
                // 3) + 3) % 3 = 2. Raw 7 gives 1 with Loop on and 2 (clamped) with Loop off.
                position = currentLoop.Value ? ((raw % n) + n) % n : Mathf.Clamp(raw, 0, n - 1);
            }
            if (dropdown != null)
            {
                dropdown.choices = new List<string>(entries);
                dropdown.SetValueWithoutNotify(Current());
            }
            // A list edit alone never fires Changed, even when it moves the position.
            Publish(false);
        }

        private string Current() => (position < 0 || position >= entries.Count) ? "" : entries[position];

        // Canonical string of the current `position` - the value the `Choice` endpoint exposes (get) and
        // accepts back (set).
        private string PositionKey() => position.ToString(CultureInfo.InvariantCulture);

        // Lazy stream of the current PositionKey, followed by every later position change.
        private IObservable<string> SelectionStream => Observable.Defer(() => selectionChanged.StartWith(PositionKey()));

        public override IEnumerable<ControlEndpoint> GetControlEndpoints()
        {
            foreach (var e in base.GetControlEndpoints()) yield return e;
            yield return new OptionsEndpoint("choice", "Choice",
                () => PositionKey(),
                raw =>
                {
                    // Connected to index, leave alone.
                    if (IsIndexConnected()) return;
                    // Values are positions (PositionKey form), so match as such.
                    if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx))
                    {
                        // Unparsable strings are dropped without effect; out-of-range numbers wrap
                        // or clamp through Select.
                        Select(idx, true);
                        return;
                    }
                },
                SelectionStream,
                () =>
                {
                    // Option keys are positions, not names, so duplicate entry names remain
                    // distinct choices.
                    var opts = new List<ControlOption>(entries.Count);
                    for (var i = 0; i < entries.Count; i++)
                        opts.Add(new ControlOption(i.ToString(CultureInfo.InvariantCulture), entries[i]));
                    return opts;
                },
                0);
        }

        // Position selection (Index input / Next / Prev / Reset, all wrap-or-clamp by Loop; loop flip
        // uses this too). fireChanged: only the EDIT path (actual inputs, loop flip) emits Changed -
        // a loop flip while data is being applied leaves the trigger event alone.
        private void Select(int index, bool fireChanged)
        {
            var n = entries.Count;
            // On an empty list nothing changes and no output is emitted.
            if (n == 0) return;
            // With n = 4 and Loop on, Prev from 0 gives -1, which wraps to 3; with Loop off it
            // clamps to 0 and the call returns below without firing Changed.
            var wrapped = currentLoop.Value ? (((index % n) + n) % n) : Mathf.Clamp(index, 0, n - 1);
            // Reselecting the current position emits nothing, not even Changed.
            if (wrapped == position) return;
            position = wrapped;
            if (dropdown != null) dropdown.SetValueWithoutNotify(Current());
            Publish(fireChanged);
        }

        private void Advance(int delta)
        {
            if (IsIndexConnected()) return;  // explicit index wired, ignore Next/Prev
            Select(position + delta, true);
        }

        // Emit Name / Index / Count only when each actually changed. `selectionChanged` fires only on
        // an actual position change; Count-only changes don't warrant one.
        private void Publish(bool fireChanged)
        {
            var n = Current();
            // Compared before the cached values are overwritten; the name can change without the
            // position moving, e.g. when the entry text at that position is edited.
            var posChanged = n != lastName || position != lastIndex;
            if (n != lastName) { lastName = n; nameOutput.OnNext(n); }
            if (position != lastIndex) { lastIndex = position; indexOutput.OnNext(position); }
            if (entries.Count != lastCount) { lastCount = entries.Count; countOutput.OnNext(entries.Count); }
            if (posChanged) selectionChanged.OnNext(PositionKey());
            // Changed is emitted after the value outputs, so listeners that react to it already
            // see the new Name, Index and Count.
            if (fireChanged) changedOutput.OnNext();
        }

        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            dropdown = new DropdownField();
            dropdown.choices = new List<string>(entries);
            // While indexInput is connected a manual pick is reverted, so the dropdown keeps showing
            // the entry chosen by the wired index.
            dropdown.RegisterValueChangedCallback(evt =>
            {
                // Setting the value without notifying does not re-enter this callback.
                if (IsIndexConnected()) { dropdown.SetValueWithoutNotify(Current()); return; }
                // With duplicate names IndexOf finds the first match, so picking a later duplicate
                // selects the earlier one.
                var i = entries.IndexOf(evt.newValue);
                if (i >= 0) Select(i, true);
            });
            container.Add(dropdown);

            // Cross-line links for the `choice` endpoint anchor to the dropdown.
            ControlEndpointAnchors.Register(this, "choice", dropdown);

            container.Add(ModuleUIHelper.CreateBodyField(entriesText, this, 72));
            container.Add(ModuleUIHelper.CreateToggle(currentLoop, this, "Loop"));
            GeneratedNode.AddContent(container);

            // SetValueWithoutNotify updates the dropdown without firing the callback registered
            // above, so building the UI cannot trigger Select or Changed.
            if (entries.Count > 0) dropdown.SetValueWithoutNotify(Current());
            Publish(false);
        }

        public override void RefreshFromData() => ApplyDataToWrappers();

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (EnumModuleData)md;
            data.entries = entriesText.Value ?? "";
            // Stores the effective, clamped position rather than the last raw wired Index value.
            data.index   = position;
            data.loop    = currentLoop.Value;
            return data;
        }

        [Serializable]
        public class EnumModuleData : PolymorphicModuleData
        {
            public int    index;
            public string entries = "";
            public bool   loop    = true;
        }
    }
}
