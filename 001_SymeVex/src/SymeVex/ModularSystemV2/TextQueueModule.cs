/*
 * Splits a multi-line body into a list of lines and exposes one at a time through a cursor. Next,
 * Back and Reset triggers, or the matching UI buttons, move that cursor. Every change of cursor or
 * body goes through Publish, which emits the current line, the previous line and the index
 * together and updates the counter label. The body lives in a reactive property whose subscription
 * reparses it and clamps the cursor, so edits and loads share one path. Loop decides whether
 * stepping past either end wraps or stops. Body, cursor and loop are saved and restored with the
 * module data.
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
    /// Step-wise text playback: a multi-line body is split into lines and the output advances one
    /// line per trigger. Built for performance lyrics — Next/Back/Reset move the playback position,
    /// while an edited body takes effect immediately (the position is clamped into the new list).
    /// Empty lines inside the body are preserved.
    /// Prev echoes the previous line so downstream logic can compare against it.
    /// </summary>
    [NodeCategory("Generator", "Text Queue", "Step through text lines with triggers (perform lyrics)", 7, "TextQueue")]
    public class TextQueueModule : Module
    {
        [InputPort("Next", "Next", 0)]
        public TriggerInput nextTrigger = new TriggerInput(true);

        [InputPort("Back", "Back", 1)]
        public TriggerInput backTrigger = new TriggerInput(true);

        [InputPort("Reset", "Reset", 2)]
        public TriggerInput resetTrigger = new TriggerInput(true);

        [OutputPort("Out", "Out", 0)]
        public StringOutput outOutput = new StringOutput();

        [OutputPort("Prev", "Prev", 1)]
        public StringOutput prevOutput = new StringOutput();

        [OutputPort("Index", "Index", 2)]
        public IntOutput indexOutput = new IntOutput();

        /// <summary>
        /// Holds the raw body; setting it from the UI field or from loaded data drives reparsing
        /// through the subscription in SetupEvent.
        /// </summary>
        public readonly ReactiveProperty<string> linesText = new ReactiveProperty<string>("");
        public readonly ReactiveProperty<bool> currentLoop = new ReactiveProperty<bool>(true);

        [SerializeField] private TextQueueModuleData queueData;

        // 0-based index of the current line.
        private int position = 0;
        /// <summary>
        /// Lines of the body after CR trimming and trailing-blank removal; position indexes into
        /// this list.
        /// </summary>
        private readonly List<string> parsed = new List<string>();
        /// <summary>
        /// The line emitted on Prev: set to the line being left on Advance and cleared by Reset.
        /// </summary>
        private string prevLine = "";

        private Label counterLabel;

        #region Data Lifecycle

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            queueData = new TextQueueModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return queueData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<TextQueueModuleData>(baseData, rawJson, out var typed))
            {
                queueData = typed;
                moduleData = queueData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // UniRx emits the current value on subscribe, so this also parses the initial body
            // once.
            linesText.Subscribe(_ =>
            {
                Reparse();
                // An edited body keeps the cursor where it can, e.g. position 5 with a new
                // three-line body becomes 2; an empty body forces 0.
                position = parsed.Count == 0 ? 0 : Mathf.Clamp(position, 0, parsed.Count - 1);
                // After an edit, Prev is recomputed as the line just above the cursor rather than
                // the line previously shown; at position 0 it is empty.
                prevLine = position > 0 && position - 1 < parsed.Count ? parsed[position - 1] : "";
                Publish();
            }).AddTo(this);

            nextTrigger.OnTriggerChanged.Subscribe(_ => Advance(1)).AddTo(this);
            backTrigger.OnTriggerChanged.Subscribe(_ => Advance(-1)).AddTo(this);
            resetTrigger.OnTriggerChanged.Subscribe(_ => ResetToStart()).AddTo(this);

            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (queueData == null) return;

            currentLoop.Value = queueData.loop;
            // The cursor is set before the forced notify, so the active subscription clamps the
            // loaded cursor against the loaded body; negative stored values become 0.
            position = Mathf.Max(0, queueData.cursor);
            linesText.SetValueAndForceNotify(queueData.lines ?? "");
            prevLine = position > 0 && position - 1 < parsed.Count ? parsed[position - 1] : "";
            Publish();
        }

        #endregion

        #region Queue

        private void Reparse()
        {
            parsed.Clear();
            string text = linesText.Value;
            if (string.IsNullOrEmpty(text)) return;

            // Splitting on '\n' and trimming '\r' handles both line endings, e.g. "a\r\n\r\nb\n\n"
            // gives a, empty, b once trailing blanks are dropped, and the inner empty line stays a
            // step.
            foreach (var line in text.Split('\n'))
                parsed.Add(line.TrimEnd('\r'));

            // Drop trailing empty lines so a body ending with newlines does not add phantom lines.
            while (parsed.Count > 0 && parsed[parsed.Count - 1].Length == 0)
                parsed.RemoveAt(parsed.Count - 1);
        }

        private void Advance(int delta)
        {
            if (parsed.Count == 0) return;

            // Captured before the cursor moves, so Prev gets the line being left, which after Back
            // is the later line.
            string oldLine = Current();
            int next = position + delta;
            if (currentLoop.Value)
                next = ((next % parsed.Count) + parsed.Count) % parsed.Count;
            else
                next = Mathf.Clamp(next, 0, parsed.Count - 1);

            // At a clamped end, or with a single line while looping, nothing changes and nothing
            // is published.
            if (next == position) return;
            position = next;
            prevLine = oldLine;
            Publish();
        }

        private void ResetToStart()
        {
            // Unlike Advance, Reset publishes even when the cursor is already at the first line.
            position = 0;
            prevLine = "";
            Publish();
        }

        private string Current()
        {
            if (position < 0 || position >= parsed.Count) return "";
            return parsed[position];
        }

        private void Publish()
        {
            // Index is 0-based while the label shows position + 1, e.g. position 0 of 3 reads 1/3.
            outOutput.OnNext(Current());
            prevOutput.OnNext(prevLine);
            indexOutput.OnNext(position);
            if (counterLabel != null)
                counterLabel.text = parsed.Count == 0 ? "0/0" : $"{position + 1}/{parsed.Count}";
        }

        #endregion

        #region UI

        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            container.Add(ModuleUIHelper.CreateBodyField(linesText, this, 80f));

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
            // The label did not exist during earlier Publish calls, so this call fills it with the
            // current state.
            Publish();
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            queueData = (TextQueueModuleData)md;
            queueData.lines = linesText.Value;
            // The cursor is saved so a reload resumes on the same line, clamped if the body has
            // become shorter.
            queueData.cursor = position;
            queueData.loop = currentLoop.Value;
            return queueData;
        }

        #endregion

        [Serializable]
        public class TextQueueModuleData : PolymorphicModuleData
        {
            public string lines = "";
            public int cursor = 0;
            public bool loop = true;
        }
    }
}
