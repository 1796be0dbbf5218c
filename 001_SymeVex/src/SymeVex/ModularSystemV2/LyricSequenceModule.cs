/*
 * Turns a lyric body into an ordered list of lines and publishes the current line, the following
 * line, progress, index, total and a change trigger. Every change to the text property re-parses
 * it. If any LRC-stamped or CSV-timed line is found, the list becomes timed and sorted; otherwise
 * the plain lines are kept in order. While timed lines exist and the Time port is connected,
 * Update picks the line each frame from the time plus both offsets; otherwise Next, Back, Reset
 * and the buttons move the cursor. Publish sends only values that differ from the last ones sent,
 * and the cursor, offset, loop flag and text round-trip through the serialized data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using SymeVex.Layer;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Steps through timed lyrics and publishes the current / next line, a progress value and a change
    /// trigger. Feed a Text Document or paste plain text to enter one line per item; load an .lrc file
    /// (or paste .lrc / CSV text) to get timestamp-driven lines you can drive with a Time input.
    /// </summary>
    [NodeCategory(
        category: "Generator",
        displayName: "Lyric Sequence",
        description: "Timed lyrics (LRC/CSV) → current line, next line, progress, change trigger",
        order: 10,
        specialProcess: "LyricSequence")]
    public class LyricSequenceModule : Module
    {
        // ── .lrc parsing ───────────────────────────────────────────────────────

        /// <summary>[mm:ss] or [mm:ss.xx] style timestamps. A line may carry several.</summary>
        private static readonly Regex LrcLineRegex = new Regex(
            @"^\s*((?:\[\d{1,3}:\d{1,2}(?:[.:]\d{1,3})?\])+)(.*)$",
            RegexOptions.Compiled);

        /// <summary>
        /// Pulls each tag out of the stamp run captured by LrcLineRegex: group 1 is minutes, group
        /// 2 is seconds, and the optional group 3 holds the fraction digits after '.' or ':'.
        /// </summary>
        private static readonly Regex LrcTimeTagRegex = new Regex(
            @"\[(\d{1,3}):(\d{1,2})(?:[.:](\d{1,3}))?\]",
            RegexOptions.Compiled);

        /// <summary>Enhanced LRC word tags <mm:ss.xx> — dropped for per-line display.</summary>
        private static readonly Regex LrcWordTagRegex = new Regex(
            @"<\d{1,3}:\d{1,2}(?:[.:]\d{1,3})?>",
            RegexOptions.Compiled);

        /// <summary>[key: value] metadata such as [offset: 500].</summary>
        private static readonly Regex LrcMetaRegex = new Regex(
            @"^\s*\[([a-zA-Z]+):\s*(.*?)\]\s*$",
            RegexOptions.Compiled);

        /// <summary>Text a connected path dropdown may resolve to and read into the body (.lrc/.txt mainly).</summary>
        private static readonly string[] LoadableExtensions = { ".lrc", ".txt", ".csv" };

        /// <summary>
        /// One display entry. Time is in seconds; LRC and CSV parsing set it along with HasTime,
        /// while plain lines keep Time at 0 and HasTime false.
        /// </summary>
        private class LyricLine
        {
            public double Time;
            public bool HasTime;
            public string Text = "";
        }

        // ── Runtime state ──────────────────────────────────────────────────────

        public readonly ReactiveProperty<string> text = new ReactiveProperty<string>("");
        /// <summary>
        /// User offset in seconds. It is added, together with the LRC [offset] value, to the Time
        /// input before the line is looked up, and it is persisted as offsetSeconds.
        /// </summary>
        public readonly ReactiveProperty<float> currentOffset = new ReactiveProperty<float>(0f);
        /// <summary>
        /// When true, Next and Back wrap around the ends of the list; when false they stop at the
        /// first and last line.
        /// </summary>
        public readonly ReactiveProperty<bool> currentLoop = new ReactiveProperty<bool>(true);

        /// <summary>
        /// Cleared and refilled on every parse; in timed mode it is sorted by time, which IndexAt
        /// relies on.
        /// </summary>
        private readonly List<LyricLine> lines = new List<LyricLine>();
        private bool timed;            // .lrc parsed → stamps present
        private double lrcOffsetSeconds; // LRC's own [offset: ms] metadata
        private int position;          // index of the displayed line, -1 = before the first timestamp
        /// <summary>
        /// True only while the text is timed and the Time port has a connection. While it is set,
        /// Advance and ResetToStart return immediately.
        /// </summary>
        private bool timeDriven;
        /// <summary>
        /// Last values sent on each output, so Publish can skip repeats. lastLine starts null,
        /// lastProgress NaN, lastIndex int.MinValue and lastTotal -1, so the first Publish sends
        /// every output.
        /// </summary>
        private string lastLine;
        private string lastNextLine;
        private float lastProgress = float.NaN;
        private int lastIndex = int.MinValue;
        private int lastTotal = -1;
        private Label statusLabel;

        [InputPort("Text", "Text", 0)]
        public StringInput textInput = new StringInput(false);
        [InputPort("Time", "Time", 1)]
        public FloatInput timeInput = new FloatInput(false);
        [InputPort("Next", "Next", 2)]
        public TriggerInput nextTrigger = new TriggerInput(true);
        [InputPort("Back", "Back", 3)]
        public TriggerInput backTrigger = new TriggerInput(true);
        [InputPort("Reset", "Reset", 4)]
        public TriggerInput resetTrigger = new TriggerInput(true);

        [OutputPort("Line", "Line", 0)]
        public StringOutput lineOutput = new StringOutput();
        [OutputPort("Next Line", "NextLine", 1)]
        public StringOutput nextLineOutput = new StringOutput();
        [OutputPort("Progress", "Progress", 2)]
        public FloatOutput progressOutput = new FloatOutput();
        [OutputPort("Changed", "Changed", 3)]
        public TriggerOutput changedOutput = new TriggerOutput();
        [OutputPort("Index", "Index", 4)]
        public IntOutput indexOutput = new IntOutput();
        [OutputPort("Total", "Total", 5)]
        public IntOutput totalOutput = new IntOutput();

        /// <summary>
        /// Serialized state. GetDerivedModuleData fills it from the live fields, and
        /// ApplyDataToWrappers copies it back.
        /// </summary>
        [SerializeField] private LyricSequenceModuleData data;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new LyricSequenceModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out LyricSequenceModuleData parsed))
                return false;

            data = parsed;
            moduleData = data;
            // Pushes the loaded cursor, offset, loop flag and text into the live state, which
            // re-parses the body.
            ApplyDataToWrappers();
            return true;
        }

        protected override void SetupEvent()
        {
            // A single time source drives the timed lyrics.
            timeInput.Port.MaxConnections = 1;

            // Any change to text, whether from the Text input or from loaded data, re-parses the
            // body and republishes without firing Changed.
            text.Subscribe(_ => Rebuild()).AddTo(this);

            // Pasted text, or a path that is read in when it points to a lyric file.
            textInput.OnStringChanged.Skip(1).Subscribe(v => text.Value = ResolveBody(v)).AddTo(this);

            nextTrigger.OnTriggerChanged.Subscribe(_ => Advance(+1)).AddTo(this);
            backTrigger.OnTriggerChanged.Subscribe(_ => Advance(-1)).AddTo(this);
            resetTrigger.OnTriggerChanged.Subscribe(_ => ResetToStart()).AddTo(this);

            // Runs after the text subscription exists, so the forced notify inside
            // ApplyDataToWrappers reaches Rebuild.
            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (data == null) return;
            currentLoop.Value = data.loop;
            currentOffset.Value = data.offsetSeconds;
            // The cursor is restored before the text so that Rebuild clamps the saved value
            // against the newly parsed lines.
            position = data.cursor;
            // Force-notify runs Rebuild even when the text is unchanged, so a restored cursor is
            // always clamped and published.
            text.SetValueAndForceNotify(data.text ?? "");
        }

        // ── Body resolution ─────────────────────────────────────────────────────

        /// <summary>
        /// The Text input may carry a lyric BODY (the common case) or a FILE PATH resolved from a Path
        /// Dropdown / Text Document upstream. A single line that exists as a .lrc/.txt/.csv file is read;
        /// everything else — multi-line text, or a path that does not exist yet — is kept as the body.
        ///
        /// The asset is never rewritten: the original text is preserved exactly (no stamp removal, no
        /// offset baked in), so the source file stays intact. The path-vs-body decision lives here, not
        /// in Rebuild(), which must keep reacting to `text` alone without touching the disk again.
        /// </summary>
        private static string ResolveBody(string incoming)
        {
            // Null becomes empty. When the input is kept as body, the untrimmed value is what is
            // returned.
            string value = incoming ?? "";
            string trimmed = value.Trim();

            // Empty input, or anything containing a newline, is treated as a body and never as a
            // path; 'song.lrc' alone may be read from disk, but two lines of text never are.
            if (trimmed.Length == 0 || trimmed.IndexOf('\n') >= 0)
                return value;

            // Only .lrc, .txt and .csv extensions are tried as files, compared case-insensitively
            // ('A.LRC' qualifies). Any other single line stays body text.
            if (Array.IndexOf(LoadableExtensions, Path.GetExtension(trimmed).ToLowerInvariant()) < 0)
                return value;

            // A path that names no existing file is kept as literal text.
            if (!File.Exists(trimmed))
                return value;

            try
            {
                // The whole file content becomes the body unchanged; parsing happens later, when
                // text changes.
                return File.ReadAllText(trimmed);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // On an IO or access error the failure is logged and the path string itself
                // becomes the body.
                Debug.LogError($"[LyricSequence] 歌詞ファイルを読めない: {trimmed}\n{ex}");
                return value;
            }
        }

        // ── Parsing ──────────────────────────────────────────────────────────

        private void Rebuild()
        {
            // After parsing, the cursor is clamped to -1..Count-1 when timed or 0..Count-1
            // otherwise, and set to 0 when there are no lines; a saved cursor of 7 against 5 lines
            // becomes 4.
            Parse(text.Value ?? "");
            // In time mode the cursor chases the time each frame, so keep it stable here.
            position = lines.Count == 0 ? 0 : Mathf.Clamp(position, timed ? -1 : 0, lines.Count - 1);
            Publish(false);
        }

        private void Parse(string raw)
        {
            // The offset is reset so an [offset] from a previous body cannot carry over when the
            // new body has none.
            lines.Clear();
            lrcOffsetSeconds = 0;

            // Timed and plain lines are collected separately, because only one of the two lists is
            // kept.
            List<LyricLine> timedLines = new List<LyricLine>();
            List<LyricLine> plainLines = new List<LyricLine>();

            // Splitting on '\n' and then trimming '\r' handles both LF and CRLF text.
            foreach (string original in raw.Split('\n'))
            {
                string line = original.TrimEnd('\r');

                // LRC is tried before CSV. A line that parses as either is consumed and never
                // becomes plain text.
                if (TryParseLrc(line, timedLines) || TryParseCsv(line, timedLines))
                    continue;

                // Metadata line such as [offset: 500]; apply but never display.
                Match meta = LrcMetaRegex.Match(line);
                // Any [key: value] line, such as [ar: Name], is swallowed here. Only offset
                // affects timing, and a later offset line overrides an earlier one.
                if (meta.Success)
                {
                    string key = meta.Groups[1].Value;
                    // [offset: 500] becomes 0.5 s. Because the offset is added to the current
                    // time, a positive value makes lines appear earlier. An unparsable value
                    // leaves the offset as it was.
                    if (key.Equals("offset", StringComparison.OrdinalIgnoreCase) &&
                        double.TryParse(meta.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture,
                            out double offsetMs))
                        lrcOffsetSeconds = offsetMs / 1000.0;
                    continue;
                }

                // Everything else is kept as a plain line, including blank lines.
                plainLines.Add(new LyricLine { Text = line });
            }

            // A single timed line anywhere switches the whole body to timed mode, and all plain
            // lines are discarded.
            timed = timedLines.Count > 0;

            if (timed)
            {
                // Ascending by stamp. Lines sharing the same stamp have no guaranteed relative
                // order.
                timedLines.Sort((a, b) => a.Time.CompareTo(b.Time));
                lines.AddRange(timedLines);
            }
            else
            {
                // Untimed text keeps blank lines at the start and in the middle as steps; only
                // trailing ones are removed.
                lines.AddRange(plainLines);

                // Drop trailing blank lines.
                while (lines.Count > 0 && lines[lines.Count - 1].Text.Length == 0)
                    lines.RemoveAt(lines.Count - 1);
            }
        }

        private static bool TryParseLrc(string line, List<LyricLine> into)
        {
            // Group 1 is the run of stamps at the start of the line, and group 2 is everything
            // after them.
            Match match = LrcLineRegex.Match(line);
            if (!match.Success) return false;

            // Enhanced-LRC word tags are stripped and the result trimmed, so only the display text
            // remains.
            string body = LrcWordTagRegex.Replace(match.Groups[2].Value, "").Trim();

            // Each stamp yields its own entry carrying the same text; '[00:10.00][01:20.00]Hook'
            // produces entries at 10 s and 80 s.
            foreach (Match tag in LrcTimeTagRegex.Matches(match.Groups[1].Value))
            {
                int minutes = int.Parse(tag.Groups[1].Value, CultureInfo.InvariantCulture);
                int seconds = int.Parse(tag.Groups[2].Value, CultureInfo.InvariantCulture);

                double fraction = 0;
                if (tag.Groups[3].Success)
                {
                    // .xx = centiseconds, .xxx = milliseconds
                    string digits = tag.Groups[3].Value;
                    // The fraction digits are divided by 10 to the power of their count: '.5'
                    // gives 0.5, '.34' gives 0.34, and '.034' gives 0.034.
                    fraction = int.Parse(digits, CultureInfo.InvariantCulture) / Math.Pow(10, digits.Length);
                }

                // For example, [01:02.34] becomes 60 + 2 + 0.34 = 62.34 seconds. At most three
                // digits per field keeps int.Parse in range.
                into.Add(new LyricLine
                {
                    HasTime = true,
                    Time = minutes * 60 + seconds + fraction,
                    Text = body
                });
            }

            // A stamp line with no text still counts and produces a blank line at that time.
            return true;
        }

        /// <summary>"1:30,text" (comma or tab separated) → one timed line.</summary>
        private static bool TryParseCsv(string line, List<LyricLine> into)
        {
            // The first comma or tab splits the time from the text. If there is no separator, or
            // it sits at index 0, the line is not CSV.
            int comma = line.IndexOfAny(new[] { ',', '\t' });
            if (comma <= 0) return false;

            // Lines whose first field is not a number or clock, such as prose that contains
            // commas, fall through to the other checks.
            if (!TryParseClockOrSeconds(line.Substring(0, comma).Trim(), out double time))
                return false;

            string rest = line.Substring(comma + 1).Trim();
            // One pair of surrounding double quotes is removed; any inner quotes are left as they
            // are.
            if (rest.Length >= 2 && rest[0] == '"' && rest[rest.Length - 1] == '"')
                rest = rest.Substring(1, rest.Length - 2);

            into.Add(new LyricLine { HasTime = true, Time = time, Text = rest });
            return true;
        }

        /// <summary>Accepts 90.5, 1:30.5 and 1:30:05.</summary>
        private static bool TryParseClockOrSeconds(string token, out double seconds)
        {
            seconds = 0;
            if (token.Length == 0) return false;

            // Without a colon the token is plain seconds, such as '90.5'. NumberStyles.Float also
            // accepts a sign and an exponent.
            if (token.IndexOf(':') < 0)
                return double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);

            string[] parts = token.Split(':');
            // More than three colon-separated fields are rejected.
            if (parts.Length > 3) return false;

            double total = 0;
            foreach (string part in parts)
            {
                if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                    return false;
                // Each field multiplies the running total by 60: '1:30.5' gives 90.5 s, and
                // '1:30:05' gives (1*60+30)*60+5 = 5405 s.
                total = total * 60 + value;
            }

            seconds = total;
            return true;
        }

        private bool IsTimeConnected()
        {
            // Connected means at least one active connection. The port is null until the ports
            // have been set up.
            return timeInput.Port != null && timeInput.Port.ActiveConnectionCount.Value > 0;
        }

        // ── Stepping ──────────────────────────────────────────────────────────

        private void Update()
        {
            // Time mode needs both stamps in the text and a live Time connection. Untimed text
            // stays trigger-driven even when Time is wired.
            bool wantsTime = timed && IsTimeConnected();

            // Each switch between modes republishes once without firing Changed.
            if (wantsTime != timeDriven)
            {
                timeDriven = wantsTime;
                // Trigger mode has no before-first state, so leaving time mode at -1 moves the
                // cursor to the first line.
                if (!timeDriven && position < 0) position = 0;
                Publish(false);
            }

            if (!timeDriven) return;

            // For example, a Time of 12.0 with a 0.5 s user offset and a 0.3 s LRC offset looks up
            // lines at 12.8 s.
            double now = timeInput.Value + currentOffset.Value + lrcOffsetSeconds;
            int next = IndexAt(now);
            // Changed fires only when the index moves. Publish still runs every frame so progress
            // can advance.
            bool changed = next != position;
            position = next;
            Publish(changed);
        }

        /// <summary>Last line whose timestamp has passed, or -1 before the first one.</summary>
        private int IndexAt(double t)
        {
            // A linear scan over the time-sorted list that stops at the first future stamp. With
            // stamps 0, 5 and 10, t = 7 gives 1 and t = -1 gives -1. An empty list, or a NaN t
            // (the negated comparison breaks), also gives -1.
            int index = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                if (!(lines[i].Time <= t)) break;
                index = i;
            }
            return index;
        }

        private void Advance(int delta)
        {
            // Ignored while time-driven and when there are no lines.
            if (timeDriven || lines.Count == 0) return;

            int count = lines.Count;
            int target = position + delta;

            // The double modulo keeps negative targets in range: position 0, delta -1 and 5 lines
            // give ((-1 % 5) + 5) % 5 = 4.
            if (currentLoop.Value)
                target = ((target % count) + count) % count;
            else
                target = Mathf.Clamp(target, 0, count - 1);

            // A move that lands where it started (clamped at an end, or a single line with loop)
            // neither publishes nor fires Changed.
            if (target == position) return;

            position = target;
            Publish(true);
        }

        private void ResetToStart()
        {
            if (timeDriven) return;
            // Already at the start means there is nothing to publish and Changed does not fire.
            if (position == 0) return;

            position = 0;
            Publish(true);
        }

        // ── Publishing ────────────────────────────────────────────────────────

        private string LineAt(int index)
        {
            // Out-of-range indexes, including -1 and one past the end, read as empty, so Next Line
            // is empty while the last line shows.
            if (index < 0 || index >= lines.Count) return "";
            return lines[index].Text;
        }

        private float ProgressAt(int index)
        {
            // Progress is nonzero only in time mode between two stamps. Trigger mode, the
            // before-first state and the last line all report 0.
            if (!timeDriven || index < 0 || index + 1 >= lines.Count) return 0f;

            double start = lines[index].Time;
            double end = lines[index + 1].Time;
            // Equal stamps would divide by zero, so they report 0.
            if (end <= start) return 0f;

            double now = timeInput.Value + currentOffset.Value + lrcOffsetSeconds;
            // The fraction of the way from this stamp to the next: start 10, end 14 and now 11
            // give 0.25, clamped to the 0..1 range.
            return Mathf.Clamp01((float)((now - start) / (end - start)));
        }

        private void Publish(bool fireChanged)
        {
            string line = LineAt(position);
            string nextLine = LineAt(position + 1);
            float progress = ProgressAt(position);

            // Each output is sent only when it differs from the last value sent, so the
            // every-frame calls from Update stay quiet.
            if (line != lastLine)
            {
                lastLine = line;
                lineOutput.OnNext(line);
            }

            if (nextLine != lastNextLine)
            {
                lastNextLine = nextLine;
                nextLineOutput.OnNext(nextLine);
            }

            // The approximate compare skips tiny float differences. The NaN starting value never
            // compares equal, so the first progress is always sent.
            if (!Mathf.Approximately(progress, lastProgress))
            {
                lastProgress = progress;
                progressOutput.OnNext(progress);
            }

            if (position != lastIndex)
            {
                lastIndex = position;
                indexOutput.OnNext(position);
            }

            if (lines.Count != lastTotal)
            {
                lastTotal = lines.Count;
                totalOutput.OnNext(lines.Count);
            }

            // Changed follows the caller's flag, not the text: stepping between two lines with
            // identical text still fires it.
            if (fireChanged)
                changedOutput.OnNext();

            // The label exists only after InitCustomUI; until then only the ports are updated.
            if (statusLabel != null)
            {
                string mode = timeDriven ? "Time" : (timed ? "Trigger (timed)" : "Trigger");
                // The stamp is shown only in time mode and only while a real line is current.
                string stamp = timeDriven && position >= 0 ? $" [{FormatStamp(lines[position].Time)}]" : "";
                // Shows the 1-based position, so the before-first state reads 0, as in 'Time
                // 0/12'.
                statusLabel.text = $"{mode} {Mathf.Max(0, position + 1)}/{lines.Count}{stamp}";
            }
        }

        private static string FormatStamp(double seconds)
        {
            // Negative times are shown as zero. For example, 83.456 s becomes '01:23.45', and the
            // minutes are not wrapped at an hour.
            TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}.{2:00}",
                (int)span.TotalMinutes, span.Seconds, span.Milliseconds / 10);
        }

        // ── UI ────────────────────────────────────────────────────────────────

        public override void InitCustomUI()
        {
            VisualElement container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            container.Add(ModuleUIHelper.CreateBodyField(text, this, height: 100f));

            // Publish writes to this label, so it has to exist before the final Publish call
            // below.
            statusLabel = new Label("");
            statusLabel.style.fontSize = 9;
            container.Add(statusLabel);

            TextField offsetField = ModuleUIHelper.CreateFloatField(currentOffset, this, "F2");
            offsetField.label = "Offset s";
            container.Add(offsetField);

            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.marginTop = 2;
            // The buttons call the same methods as the trigger ports, so they are ignored in time
            // mode too.
            row.Add(ModuleUIHelper.CreateButton("◀", () => Advance(-1)));
            row.Add(ModuleUIHelper.CreateButton("▶", () => Advance(+1)));
            row.Add(ModuleUIHelper.CreateButton("⏮", ResetToStart));
            container.Add(row);

            container.Add(ModuleUIHelper.CreateToggle(currentLoop, this, "Loop"));

            GeneratedNode.AddContent(container);
            // Publishes once so the new status label shows the current state right away.
            Publish(false);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Copies the live state into the data object. A cursor of -1 saved in time mode
            // survives reloading only if the loaded text is timed, because Rebuild clamps it.
            data = (LyricSequenceModuleData)md;
            data.text = text.Value ?? "";
            data.cursor = position;
            data.offsetSeconds = currentOffset.Value;
            data.loop = currentLoop.Value;
            return data;
        }

        [System.Serializable]
        public class LyricSequenceModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// cursor, offsetSeconds, text and loop mirror position, currentOffset, text and
            /// currentLoop.
            /// </summary>
            public int cursor;
            public float offsetSeconds;

            public string text = "";
            public bool loop = true;
        }
    }
}
