/*
 * Reveals a string step by step. For the current text and unit it precomputes the end offset of
 * each step, then moves a cursor between 0 (nothing shown) and the step count. The text comes from
 * the body field, from loaded data or from the Text input, and any change of text or unit rebuilds
 * the steps and clamps the cursor. Next, Back and Reset triggers, or the matching buttons, move
 * the cursor. Each change publishes the revealed prefix, the cursor and the step total together.
 * Text, cursor, unit and loop are saved with the module data and restored through the same rebuild
 * path.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Typewriter reveal: exposes successively longer prefixes of a string, one step per trigger.
    /// The unit is either a character (how a word "types out") or a whole word.
    /// </summary>
    [NodeCategory("Generator", "Text Reveal", "Reveal a string one character (or word) per trigger", 8, "TextReveal")]
    public class TextRevealModule : Module
    {
        /// <summary>
        /// These values are both the saved unit and the index into UnitLabels used by the dropdown,
        /// so their order must match the labels.
        /// </summary>
        private const int UnitChar = 0;
        private const int UnitWord = 1;

        private static readonly List<string> UnitLabels = new List<string> { "Char", "Word" };

        [InputPort("Text", "Text", 0)]
        public StringInput textInput = new StringInput(false);

        [InputPort("Next", "Next", 1)]
        public TriggerInput nextTrigger = new TriggerInput(true);

        [InputPort("Back", "Back", 2)]
        public TriggerInput backTrigger = new TriggerInput(true);

        [InputPort("Reset", "Reset", 3)]
        public TriggerInput resetTrigger = new TriggerInput(true);

        [OutputPort("Out", "Out", 0)]
        public StringOutput outOutput = new StringOutput();

        [OutputPort("Index", "Index", 1)]
        public IntOutput indexOutput = new IntOutput();

        [OutputPort("Total", "Total", 2)]
        public IntOutput totalOutput = new IntOutput();

        /// <summary>
        /// Holds the full text; its subscription in SetupEvent rebuilds the steps whenever it
        /// changes.
        /// </summary>
        public readonly ReactiveProperty<string> text = new ReactiveProperty<string>("");
        [Endpoint("unit", "Unit", 0, Options = "UnitLabels")]
        public readonly ReactiveProperty<int> unit = new ReactiveProperty<int>(UnitChar);
        public readonly ReactiveProperty<bool> currentLoop = new ReactiveProperty<bool>(true);

        [SerializeField] private TextRevealModuleData revealData;

        // 0 = empty, 1..stepEnds.Count = that many steps revealed. stepEnds[i] is the end index.
        private int position = 0;
        /// <summary>
        /// Exclusive end offsets into text, ascending, one per step; only BuildSteps clears and
        /// fills it.
        /// </summary>
        private readonly List<int> stepEnds = new List<int>();

        private Label counterLabel;

        #region Data Lifecycle

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            revealData = new TextRevealModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return revealData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<TextRevealModuleData>(baseData, rawJson, out var typed))
            {
                revealData = typed;
                moduleData = revealData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // Under UniRx both subscriptions fire once on subscribe, so the steps exist before any
            // trigger arrives.
            text.Subscribe(_ => Rebuild()).AddTo(this);
            unit.Subscribe(_ => Rebuild()).AddTo(this);

            // Skip(1) drops the initial value of the input.
            textInput.OnStringChanged.Skip(1).Subscribe(v => text.Value = v ?? "").AddTo(this);

            nextTrigger.OnTriggerChanged.Subscribe(_ => Advance(1)).AddTo(this);
            backTrigger.OnTriggerChanged.Subscribe(_ => Advance(-1)).AddTo(this);
            resetTrigger.OnTriggerChanged.Subscribe(_ => ResetToStart()).AddTo(this);

            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (revealData == null) return;

            currentLoop.Value = revealData.loop;
            // Any stored unit other than Word falls back to Char.
            unit.Value = revealData.unit == UnitWord ? UnitWord : UnitChar;
            // The cursor is set before the forced text notify so that Rebuild clamps the loaded
            // cursor against the loaded text.
            position = Mathf.Max(0, revealData.cursor);
            // ForceNotify mirrors loaded text into the ReactiveProperty, whose Subscribe rebuilds.
            text.SetValueAndForceNotify(revealData.text ?? "");
        }

        #endregion

        #region Reveal

        private void Rebuild()
        {
            BuildSteps();
            // Keeps the cursor across edits, e.g. cursor 5 with a new text of 3 steps becomes 3,
            // which shows the whole text.
            position = Mathf.Clamp(position, 0, stepEnds.Count);
            Publish();
        }

        private void BuildSteps()
        {
            stepEnds.Clear();
            string body = text.Value;
            if (string.IsNullOrEmpty(body)) return;

            // Word example: "hi  yo" ends words at 'i' and 'o', so stepEnds is 2 and 6, and step 2
            // shows the whole string including the double space.
            if (unit.Value == UnitWord)
            {
                // A word ends before whitespace, or at the final character when no whitespace follows.
                for (int i = 0; i < body.Length; i++)
                    if (!char.IsWhiteSpace(body[i])
                        && (i + 1 >= body.Length || char.IsWhiteSpace(body[i + 1])))
                        stepEnds.Add(i + 1);
                return;
            }

            // Per text element so surrogate pairs and combining marks stay whole.
            var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(body);
            // Char example: "a b" gives ends 1 and 3; the space is not its own step, so step 2
            // shows "a b" at once.
            while (enumerator.MoveNext())
            {
                string element = (string)enumerator.Current;
                // Whitespace falls into the next reveal rather than becoming its own step.
                if (element.Length > 0 && char.IsWhiteSpace(element[0])) continue;
                // ElementIndex is the element's start in chars, so adding its length gives the
                // exclusive end, e.g. a surrogate pair at 0 ends at 2.
                stepEnds.Add(enumerator.ElementIndex + element.Length);
            }
        }

        private void Advance(int delta)
        {
            int total = stepEnds.Count;
            if (total == 0) return;

            // Positions run 0..total, so wrapping uses total + 1 slots: with 3 steps, Next from 3
            // wraps to 0 (empty) and Back from 0 goes to 3.
            int span = total + 1;
            int next = position + delta;
            if (currentLoop.Value)
                next = ((next % span) + span) % span;
            else
                next = Mathf.Clamp(next, 0, total);

            // At a clamped end nothing changes and nothing is published.
            if (next == position) return;
            position = next;
            Publish();
        }

        private void ResetToStart()
        {
            position = 0;
            Publish();
        }

        private string Current()
        {
            if (position <= 0 || stepEnds.Count == 0) return "";
            // Step p ends at stepEnds[p - 1]; Min keeps that index inside the list.
            int end = stepEnds[Mathf.Min(position, stepEnds.Count) - 1];
            return text.Value.Substring(0, end);
        }

        /// <summary>
        /// Index and the label count revealed steps, so 0/3 means nothing is shown and 3/3 means
        /// the full text.
        /// </summary>
        private void Publish()
        {
            outOutput.OnNext(Current());
            indexOutput.OnNext(position);
            totalOutput.OnNext(stepEnds.Count);
            if (counterLabel != null)
                counterLabel.text = $"{position}/{stepEnds.Count}";
        }

        #endregion

        #region UI

        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            container.Add(ModuleUIHelper.CreateBodyField(text, this, 48f));

            var unitDropdown = new DropdownField("Unit", UnitLabels, unit.Value);
            // Labels map back to indices by their position in UnitLabels; a label not in the list
            // is ignored.
            unitDropdown.RegisterValueChangedCallback(evt =>
            {
                int idx = UnitLabels.IndexOf(evt.newValue);
                if (idx >= 0) unit.Value = idx;
            });
            // SetValueWithoutNotify keeps this sync from firing the callback above, which would
            // set unit again.
            unit.Subscribe(idx =>
            {
                if (idx >= 0 && idx < UnitLabels.Count)
                    unitDropdown.SetValueWithoutNotify(UnitLabels[idx]);
            }).AddTo(this);
            container.Add(unitDropdown);
            // nameof(unit) yields "unit", matching the Endpoint key on the unit property.
            ControlEndpointAnchors.Register(this, nameof(unit), unitDropdown);

            var controls = new VisualElement();
            controls.style.flexDirection = FlexDirection.Row;
            controls.style.alignItems = Align.Center;
            controls.style.marginTop = 2f;

            controls.Add(ModuleUIHelper.CreateButton("◀", () => Advance(-1)));
            controls.Add(ModuleUIHelper.CreateButton("▶", () => Advance(1)));
            controls.Add(ModuleUIHelper.CreateButton("⏮", ResetToStart));

            counterLabel = new Label("0/0");
            counterLabel.style.fontSize = 9f;
            counterLabel.style.marginLeft = 4f;
            controls.Add(counterLabel);

            container.Add(controls);
            container.Add(ModuleUIHelper.CreateToggle(currentLoop, this, "Loop"));

            GeneratedNode.AddContent(container);
            // Fills the newly created counter label, which earlier Publish calls skipped.
            Publish();
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            revealData = (TextRevealModuleData)md;
            revealData.text = text.Value;
            // The cursor is stored as a step count, so reloading with the same text and unit
            // restores the same prefix.
            revealData.cursor = position;
            revealData.unit = unit.Value;
            revealData.loop = currentLoop.Value;
            return revealData;
        }

        #endregion

        [Serializable]
        public class TextRevealModuleData : PolymorphicModuleData
        {
            public string text = "";
            public int cursor = 0;
            public int unit = UnitChar;
            public bool loop = true;
        }
    }
}
