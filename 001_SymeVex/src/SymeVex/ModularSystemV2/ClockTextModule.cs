/*
 * Publishes the current wall-clock time as formatted text, plus a trigger and the seconds elapsed
 * in the day each time the second changes. Update calls Publish(false), which returns early until
 * a new second begins. Changes to the preset, custom format or UTC flag call Publish(true), which
 * reformats at once. The serialized data and the three reactive properties mirror each other:
 * ApplyDataToWrappers copies data into the properties on load, setup and refresh, and
 * GetDerivedModuleData copies them back when saving. InitCustomUI keeps references to a status
 * label and the custom-format field, which Publish and the preset subscription then update.
 */
using System;
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    // 現在時刻を O/F（毎秒の Tick）で出力するクロックモジュール。
    // 書式はドロップダウンのプリセット、もしくは .NET カスタム書式文字列で切り替え可。
    [NodeCategory("Generator", "Clock Text", "Current time as text (HH:mm:ss etc.) with a per-second tick trigger", 11, "ClockText")]
    public class ClockTextModule : Module
    {
        /// <summary>
        /// Persisted settings; they are copied into the reactive properties on load and written
        /// back from them on save.
        /// </summary>
        [Serializable]
        public class ClockTextModuleData : PolymorphicModuleData
        {
            public bool utc;
            public int preset = 1; // PresetLabels のインデックス
            public string customFormat = "HH:mm:ss";
        }

        [SerializeField] private ClockTextModuleData data;

        // 書式プリセット。末尾の "Custom" 選択時のみカスタム欄の書式を使う
        private static readonly List<string> PresetLabels = new List<string> {
            "HH:mm", "HH:mm:ss", "yyyy/MM/dd", "yyyy/MM/dd HH:mm", "hh:mm tt", "Custom"
        };
        /// <summary>
        /// Lines up index by index with PresetLabels but has no "Custom" entry, so its valid
        /// indices are 0 to 4.
        /// </summary>
        private static readonly string[] PresetFormats = {
            "HH:mm", "HH:mm:ss", "yyyy/MM/dd", "yyyy/MM/dd HH:mm", "hh:mm tt"
        };
        /// <summary>
        /// Evaluates to 5, the index of "Custom".
        /// </summary>
        private static readonly int CustomIndex = PresetLabels.Count - 1;

        /// <summary>
        /// Options names the PresetLabels list, and the same "preset" key is passed to
        /// ControlEndpointAnchors.Register for the dropdown.
        /// </summary>
        [Endpoint("preset", "Format", 0, Options = "PresetLabels")]
        public readonly ReactiveProperty<int> currentPreset = new ReactiveProperty<int>(1);
        public readonly ReactiveProperty<string> customFormat = new ReactiveProperty<string>("HH:mm:ss");
        public readonly ReactiveProperty<bool> currentUtc = new ReactiveProperty<bool>(false);

        [OutputPort("Text", "Text")]
        public StringOutput textOutput = new StringOutput();
        [OutputPort("Tick", "Tick", 1)]
        public TriggerOutput tickOutput = new TriggerOutput();
        [OutputPort("Seconds", "Seconds", 2)]
        public FloatOutput secondsOutput = new FloatOutput();

        /// <summary>
        /// Starting at long.MinValue guarantees that the first Publish sees a changed second and
        /// fires Tick and Seconds.
        /// </summary>
        private long lastSecond = long.MinValue;
        /// <summary>
        /// Null until the first publish; used to suppress duplicate Text outputs and as the
        /// fallback text when the format is invalid.
        /// </summary>
        private string lastText;
        private bool formatInvalid;

        // UI 状態（値空間の変化時に表示を同期するため参照を保持）
        private Label statusLabel;
        private TextField customField;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new ClockTextModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // When the cast fails, the existing data and properties are left untouched.
            if (!PolymorphicModuleData.TryCast<ClockTextModuleData>(baseData, rawJson, out var loaded)) return false;
            data = loaded;
            moduleData = data; // JSON から生成された実データを参照として保持（書き出しの正本）
            // If SetupEvent has already subscribed, each value that actually changes here triggers
            // Publish(true).
            ApplyDataToWrappers();
            return true;
        }

        /// <summary>
        /// Each UniRx ReactiveProperty emits its current value on Subscribe, so these three lines
        /// also publish immediately.
        /// </summary>
        protected override void SetupEvent()
        {
            // 書式/UTC が変わったら表示を即時更新
            currentPreset.Subscribe(_ => Publish(true)).AddTo(this);
            customFormat.Subscribe(_ => Publish(true)).AddTo(this);
            currentUtc.Subscribe(_ => Publish(true)).AddTo(this);
            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (data == null) return;
            // Out-of-range stored indices are pulled into 0..5; for example, 9 becomes Custom and
            // -1 becomes "HH:mm".
            currentPreset.Value = Mathf.Clamp(data.preset, 0, CustomIndex);
            // A null or empty stored format falls back to "HH:mm:ss".
            customFormat.Value = string.IsNullOrEmpty(data.customFormat) ? "HH:mm:ss" : data.customFormat;
            currentUtc.Value = data.utc;
        }

        private string ActiveFormat
        {
            get
            {
                if (currentPreset.Value != CustomIndex)
                {
                    // currentPreset is public and can hold any int, so it is clamped again; for
                    // example, 7 is clamped to 4, giving "hh:mm tt".
                    int idx = Mathf.Clamp(currentPreset.Value, 0, PresetFormats.Length - 1);
                    return PresetFormats[idx];
                }
                // A user-entered format may be invalid; the resulting FormatException is caught in
                // Publish.
                return customFormat.Value;
            }
        }

        private void Update()
        {
            Publish(false);
        }

        private void Publish(bool force)
        {
            // DateTime.UtcNow はアプリの Time.timeScale に依存しない壁時計時刻。
            // 表示／発火だけでなく Seconds（0〜86400 の当日経過秒）も同じ時刻から出す。
            DateTime now = DateTime.UtcNow;
            // now is always UTC; only the displayed value is converted to local time when the UTC
            // flag is off.
            DateTime display = currentUtc.Value ? now : now.ToLocalTime();

            // Whole seconds counted from the UTC-based now, so toggling UTC does not change this
            // key.
            long seconds = now.Ticks / TimeSpan.TicksPerSecond;
            if (!force && seconds == lastSecond) return; // 同一秒内は再フォーマットしない

            // Computed before lastSecond is overwritten; a forced publish within the same second
            // leaves this false, so Tick does not fire.
            bool secondChanged = (seconds != lastSecond);
            lastSecond = seconds;

            string text;
            try
            {
                // InvariantCulture makes "tt" produce AM/PM and "/" produce a literal slash
                // whatever the machine locale is.
                text = display.ToString(ActiveFormat, System.Globalization.CultureInfo.InvariantCulture);
                formatInvalid = false;
            }
            catch (FormatException)
            {
                formatInvalid = true;
                // Reusing the previous text makes the comparison below fail, so no Text output is
                // sent for a bad format.
                text = lastText ?? "";
            }

            // Text 出力（値が変わったときのみ）
            if (text != lastText)
            {
                lastText = text;
                textOutput.OnNext(text);
            }

            // Tick/Seconds 出力（秒が進んだ時のみ＝force でも発火しない。初回の force は秒変化として発火）
            if (secondChanged)
            {
                // Taken from the display time of day, so it follows the local or UTC choice; for
                // example, 13:30:15 gives 48615.
                secondsOutput.OnNext((float)display.TimeOfDay.TotalSeconds);
                tickOutput.OnNext();
            }

            if (statusLabel != null)
            {
                // statusLabel stays null until InitCustomUI runs, so earlier publishes skip this
                // step.
                statusLabel.text = formatInvalid ? "書式が不正" : text;
            }
        }

        /// <summary>
        /// Builds the node view; the subscriptions inside keep the dropdown and the custom-field
        /// visibility in step with currentPreset.
        /// </summary>
        public override void InitCustomUI()
        {
            var ui = new VisualElement();
            ui.style.flexDirection = FlexDirection.Column;
            ui.AddToClassList("non-draggable-node-ui");

            // 表示中の時刻文字列
            statusLabel = new Label(lastText ?? "");
            statusLabel.style.fontSize = 18;
            statusLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            ui.Add(statusLabel);

            // 書式プリセット
            var presetDropdown = new DropdownField("Format", PresetLabels, currentPreset.Value);
            presetDropdown.RegisterValueChangedCallback(evt =>
            {
                // Maps the chosen label back to its index; an unknown label (-1) is ignored.
                int idx = PresetLabels.IndexOf(evt.newValue);
                if (idx >= 0) currentPreset.Value = idx;
            });
            // 値空間 → 表示（ラベル付け替え・他ノード経由の変更時の同期）
            currentPreset.Subscribe(idx =>
            {
                // Guards against out-of-range values set on the public property from elsewhere.
                if (idx >= 0 && idx < PresetLabels.Count)
                {
                    presetDropdown.SetValueWithoutNotify(PresetLabels[idx]);
                }
                // Custom 選択時のみ書式欄を表示
                if (customField != null)
                {
                    customField.style.display = (idx == CustomIndex) ? DisplayStyle.Flex : DisplayStyle.None;
                }
            }).AddTo(this);
            ui.Add(presetDropdown);
            ControlEndpointAnchors.Register(this, "preset", presetDropdown);

            // カスタム書式（Custom 選択時のみ表示）
            customField = ModuleUIHelper.CreateStringField(customFormat, this);
            customField.style.display = (currentPreset.Value == CustomIndex) ? DisplayStyle.Flex : DisplayStyle.None;
            ui.Add(customField);

            // ローカル/UTC 切替
            ui.Add(ModuleUIHelper.CreateToggle(currentUtc, this, "UTC"));

            GeneratedNode.AddContent(ui);
            // Forces output so the new label shows the time right away instead of waiting for the
            // next second.
            Publish(true); // 初回表示
        }

        public override void RefreshFromData()
        {
            // Any values that changed republish through the SetupEvent subscriptions.
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The passed-in object becomes the module's data; a direct cast throws
            // InvalidCastException if md is another type.
            data = (ClockTextModuleData)md;
            data.preset = currentPreset.Value;
            // A null format is saved as empty, which ApplyDataToWrappers turns back into
            // "HH:mm:ss" on load.
            data.customFormat = customFormat.Value ?? "";
            data.utc = currentUtc.Value;
            return data;
        }
    }
}
