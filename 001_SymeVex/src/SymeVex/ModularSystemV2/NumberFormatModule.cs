/*
 * A node that turns a float input into text using a .NET numeric format string under the invariant
 * culture, falling back to "G" when the format is empty or throws a FormatException. A value
 * change, a format change, a data load and the custom UI setup all end in Publish. Publish
 * re-validates the format, formats the value, and emits only when the text differs from what it
 * last sent. ValidateFormat remembers the last format it checked, so the trial formatting runs
 * only when the format string changes. It updates the status label only once InitCustomUI has
 * created that label.
 */
using System;
using System.Globalization;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// 数値を指定した書式の文字列に変換する (既定は小数2桁の "0.00")。<br/>
    /// 書式は .NET の数値書式文字列で、カルチャは固定 (InvariantCulture)。
    /// 書式が不正な場合は G (汎用) に落として、状態欄に理由を出す (空書式も G)。
    /// 数値は入力が変わるか書式が変わると出す。書式の検査は書式が変わったときだけ。
    /// </summary>
    [NodeCategory("Operation", "Number Format", "Format a number as text (0.00 / 000 / 0.0%) with invariant culture", 28, "NumberFormat", false, null)]
    public class NumberFormatModule : Module
    {
        [InputPort("Value", "Value", 0)]
        public FloatInput valueInput = new FloatInput(isInput: true);

        [InputPort("Format", "Format", 1)]
        public StringInput formatInput = new StringInput(isInput: true);

        [OutputPort("Text", "Text", 0)]
        public StringOutput textOutput = new StringOutput();

        [SerializeField]
        private NumberFormatModuleData data;

        // 実際に使う書式。
        private const string FallbackFormat = "G";
        /// <summary>
        /// The format actually passed to ToString. It holds the user's format only after that
        /// format passed the trial in ValidateFormat; otherwise it holds FallbackFormat.
        /// </summary>
        private string activeFormat = "G";
        /// <summary>
        /// Text last sent on textOutput. Formatting never yields null, so setting this to null
        /// makes the next Publish emit.
        /// </summary>
        private string lastOut;
        /// <summary>
        /// Format string last validated. It starts as null, so the first call still runs validation
        /// even with "", because "" differs from null.
        /// </summary>
        private string checkedFormat;
        /// <summary>
        /// True only when the last non-empty format threw a FormatException. RefreshStatus uses it
        /// to show or hide the status label.
        /// </summary>
        private bool formatInvalid;

        // 状態欄 (入力フィールドには絶対に混ぜない)。
        private Label statusLabel;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // New data starts with value 0 and the format "0.00" from the field initialisers.
            data = new NumberFormatModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out NumberFormatModuleData cast))
                return false;

            // The typed field and the base moduleData refer to the same object, so later edits
            // through either are seen by both.
            data = cast;
            moduleData = data;
            ApplyDataToWrappers();
            return true;
        }

        protected override void SetupEvent()
        {
            // Either input changing reruns the whole validate-and-format path in Publish.
            valueInput.OnFloatChanged.Subscribe(_ => Publish()).AddTo(this);
            formatInput.OnStringChanged.Subscribe(_ => Publish()).AddTo(this);

            // Saved value and format are written into the inputs after the subscriptions exist,
            // and ApplyDataToWrappers then publishes on its own.
            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            // Data is null until it has been initialised or loaded; in that case the inputs keep
            // their current values.
            if (data == null) return;
            valueInput.Value = data.value;
            // A null saved format becomes "", which ValidateFormat maps to "G" without flagging it
            // as invalid.
            formatInput.Value = data.format ?? "";

            // Clearing lastOut makes the following Publish emit even when the text is unchanged,
            // so connected nodes receive the current text after a load or refresh.
            lastOut = null;
            Publish();
        }

        private void ValidateFormat(string format)
        {
            // Same string as last time: activeFormat and the status stay as they are. For example,
            // a change to the value alone skips the trial formatting.
            if (format == checkedFormat)
                return;
            checkedFormat = format;
            // Reset before deciding, so an empty format never shows as invalid.
            formatInvalid = false;

            if (string.IsNullOrEmpty(format))
            {
                activeFormat = FallbackFormat;
                RefreshStatus();
                return;
            }

            try
            {
                // 書式の良し悪しを値から切り離して検査する (書式だけの検査)。
                0.0f.ToString(format, CultureInfo.InvariantCulture);
                // Reached only when the trial did not throw. Only a FormatException is caught
                // below, so any other exception still propagates to the caller.
                activeFormat = format;
            }
            catch (FormatException)
            {
                activeFormat = FallbackFormat;
                formatInvalid = true;
            }

            RefreshStatus();
        }

        private void RefreshStatus()
        {
            if (statusLabel == null) return;
            // The message quotes checkedFormat, the rejected string itself. When the format is
            // valid, the label is emptied and hidden with DisplayStyle.None.
            statusLabel.text = formatInvalid ? $"書式が不正: {checkedFormat}" : "";
            statusLabel.style.display = formatInvalid ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void Publish()
        {
            // A null format is treated as "" and checked before every formatting call.
            ValidateFormat(formatInput.Value ?? "");
            // For example, 3.14159 with "0.00" gives "3.14", with "0.0%" gives "314.2%", and 7
            // with "000" gives "007". The decimal point is always "." because of InvariantCulture.
            var text = valueInput.Value.ToString(activeFormat, CultureInfo.InvariantCulture);
            // Identical text is not re-emitted, so repeated value notifications that round to the
            // same string stay silent.
            if (text == lastOut)
                return;
            lastOut = text;
            textOutput.OnNext(text);
        }

        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            // The label exists only from here on, so earlier RefreshStatus calls did nothing. The
            // call right after fills the label from the current state.
            statusLabel = new Label();
            statusLabel.AddToClassList("module-label");
            statusLabel.style.fontSize = 9;
            statusLabel.style.whiteSpace = WhiteSpace.NoWrap;
            statusLabel.style.overflow = Overflow.Hidden;
            statusLabel.style.textOverflow = TextOverflow.Ellipsis;
            container.Add(statusLabel);
            RefreshStatus();

            GeneratedNode.AddContent(container);
            // Publish runs again after the UI is built, but it still emits only if the text
            // differs from lastOut.
            Publish();
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The current input values are written into the data, so saving keeps the values
            // arriving through the ports and not just the last loaded ones.
            data = (NumberFormatModuleData)md;
            data.value = valueInput.Value;
            data.format = formatInput.Value ?? "";
            return data;
        }

        [Serializable]
        public class NumberFormatModuleData : PolymorphicModuleData
        {
            public float value;
            public string format = "0.00";
        }
    }
}
