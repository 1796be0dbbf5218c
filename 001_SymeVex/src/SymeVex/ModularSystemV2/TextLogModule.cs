/*
 * A node that keeps a rolling buffer of text lines. The Push trigger appends the current Text
 * input, On Change turns each new Text value into a push, Clear empties the buffer, and Lines caps
 * how many of the newest lines are kept, from 1 to 200. After each change, Publish joins the
 * buffer with "\n", oldest first or newest first. It emits Out, Last and Count separately, each
 * only when its own value differs from what it last sent. The buffer is not saved; saved data
 * holds only the settings and the current Text. While ApplyDataToWrappers restores these, the
 * applying flag stops the restored Text from being pushed.
 */
using System;
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// 受けた行を直近 N 行ぶん溜めて、1つのテキストにして出す (コンソール / チャットログ用)。<br/>
    /// Push を受けると、その時の Text を1行として積む。Clear で空にする。<br/>
    /// On Change を有効にすると、Text の値が変わったときにも行として積む。
    /// </summary>
    [NodeCategory("Operation", "Text Log", "Keep the last N pushed lines as one text (console / chat log)", 29, "TextLog", false, null)]
    public class TextLogModule : Module
    {
        /// <summary>
        /// Range applied whenever Lines is read, written back or saved.
        /// </summary>
        private const int MinLines = 1;
        private const int MaxLines = 200;
        private const int DefaultLines = 8;

        [InputPort("Text", "Text", 0)]
        public StringInput textInput = new StringInput(isInput: true);

        [InputPort("Push", "Push", 1)]
        public TriggerInput pushTrigger = new TriggerInput(isInput: true);

        [InputPort("Clear", "Clear", 2)]
        public TriggerInput clearTrigger = new TriggerInput(isInput: true);

        [InputPort("Lines", "Lines", 3)]
        public IntInput linesInput = new IntInput(isInput: true);

        [InputPort("On Change", "OnChange", 4)]
        public BoolInput onChangeInput = new BoolInput(isInput: true);

        [InputPort("Newest First", "NewestFirst", 5)]
        public BoolInput newestFirstInput = new BoolInput(isInput: true);

        [OutputPort("Out", "Out", 0)]
        public StringOutput outOutput = new StringOutput();

        [OutputPort("Last", "Last", 1)]
        public StringOutput lastOutput = new StringOutput();

        [OutputPort("Count", "Count", 2)]
        public IntOutput countOutput = new IntOutput();

        [SerializeField]
        private TextLogModuleData data;

        /// <summary>
        /// Oldest line first. Trim removes lines from the front, and the last element is the
        /// newest.
        /// </summary>
        private readonly List<string> lines = new List<string>();
        /// <summary>
        /// Text last seen. A notification that repeats it is neither a change nor a push.
        /// </summary>
        private string lastText = "";
        /// <summary>
        /// lastOut, lastLine and lastCount hold what was last emitted. Null and -1 act as "never
        /// sent", so the next Publish emits all three outputs; a real count is never -1.
        /// </summary>
        private string lastOut;
        private string lastLine;
        private int lastCount = -1;
        /// <summary>
        /// True only while ApplyDataToWrappers writes the inputs, so restoring Text cannot push a
        /// line.
        /// </summary>
        private bool applying;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new TextLogModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out TextLogModuleData cast))
                return false;

            data = cast;
            moduleData = data;
            ApplyDataToWrappers();
            return true;
        }

        protected override void SetupEvent()
        {
            // Seeded before subscribing, so a notification carrying the current text is not taken
            // as a change.
            lastText = textInput.Value ?? "";

            textInput.OnStringChanged.Subscribe(OnTextChanged).AddTo(this);
            // The push reads textInput at the moment the trigger fires, not the value from the
            // last change notification.
            pushTrigger.OnTriggerChanged.Subscribe(_ => Push(textInput.Value ?? "")).AddTo(this);
            clearTrigger.OnTriggerChanged.Subscribe(_ => Clear()).AddTo(this);
            linesInput.OnIntChanged.Subscribe(OnLinesChanged).AddTo(this);

            // Newest First の切り替えは表示の並びだけを変える (溜めた行・最後の行の決まりに触れない)。
            newestFirstInput.OnBoolChanged.Subscribe(_ => Publish()).AddTo(this);

            // Saved settings are applied after the subscriptions, and the buffer is published
            // once.
            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (data == null) return;

            applying = true;
            try
            {
                onChangeInput.Value = data.onChange;
                newestFirstInput.Value = data.newestFirst;
                textInput.Value = data.text ?? "";
                lastText = textInput.Value ?? "";
                // For example, a saved value of 0 becomes 1, and 500 becomes 200.
                linesInput.Value = Mathf.Clamp(data.lines, MinLines, MaxLines);
            }
            finally
            {
                applying = false;
            }

            // Resetting all three sentinels makes the Publish below re-emit Out, Last and Count.
            lastOut = null;
            lastLine = null;
            lastCount = -1;
            Publish();
        }

        // On Change 中は Text の変化が Push になる。
        private void OnTextChanged(string text)
        {
            text ??= "";
            // Unchanged text is ignored whether On Change is on or off.
            if (text == lastText)
                return;
            // Updated even when nothing is pushed, so turning On Change on later pushes only later
            // changes, not the text seen earlier.
            lastText = text;

            if (applying || !onChangeInput.Value)
                return;
            Push(text);
        }

        // Lines を減らしたら直近の数に削る。
        private void OnLinesChanged(int value)
        {
            // For example, -3 becomes 1 and 250 becomes 200.
            var clamped = Mathf.Clamp(value, MinLines, MaxLines);
            if (clamped != value)
            {
                // 範囲の外の値はそのまま残さない (範囲内に直して入れ直す)。
                linesInput.Value = clamped;
                // This pass neither trims nor publishes. Trim clamps the value on its own, so
                // later pushes still respect the range.
                return;
            }

            Trim();
            Publish();
        }

        private void Push(string text)
        {
            // Duplicate and empty lines are kept as separate lines.
            lines.Add(text);
            Trim();
            Publish();
        }

        private void Clear()
        {
            // Clearing an empty buffer emits nothing.
            if (lines.Count == 0)
                return;
            lines.Clear();
            Publish();
        }

        private void Trim()
        {
            var keep = Mathf.Clamp(linesInput.Value, MinLines, MaxLines);
            // For example, keep 8 with 10 lines gives an overflow of 2, so the two oldest lines
            // are removed.
            var overflow = lines.Count - keep;
            if (overflow > 0)
                lines.RemoveRange(0, overflow);
        }

        private void Publish()
        {
            // Last is always the most recently pushed line, whatever Newest First says, and ""
            // when the buffer is empty.
            var last = lines.Count == 0 ? "" : lines[lines.Count - 1];
            var text = Join();
            if (text != lastOut)
            {
                lastOut = text;
                outOutput.OnNext(text);
            }

            if (last != lastLine)
            {
                lastLine = last;
                lastOutput.OnNext(last);
            }

            // 行数が変わらないときは Count を出さない。
            if (lines.Count != lastCount)
            {
                lastCount = lines.Count;
                countOutput.OnNext(lines.Count);
            }
        }

        // 1行ずつ "\n" で繋ぐ。
        // 行の中の改行はそのまま出す。
        private string Join()
        {
            // For example, [a, b, c] gives "a\nb\nc", and with Newest First it gives "c\nb\na".
            if (!newestFirstInput.Value)
                return string.Join("\n", lines);

            // Reverses a copy, so the buffer stays oldest-first for Trim and Last.
            var reversed = new List<string>(lines);
            reversed.Reverse();
            return string.Join("\n", reversed);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (TextLogModuleData)md;
            // Saved in range, so a reload never starts outside 1–200.
            data.lines = Mathf.Clamp(linesInput.Value, MinLines, MaxLines);
            data.onChange = onChangeInput.Value;
            data.newestFirst = newestFirstInput.Value;
            data.text = textInput.Value ?? "";
            return data;
        }

        [Serializable]
        public class TextLogModuleData : PolymorphicModuleData
        {
            public bool onChange;
            public bool newestFirst;
            public int lines = DefaultLines;
            public string text = "";
        }
    }
}
