/*
 * A node that fills a template from four string inputs. Each "{0}" to "{3}" becomes the value of A
 * to D, optionally passed through Uri.EscapeDataString, and every other character, including other
 * braces, is copied unchanged. The template text and the URL-encode flag are reactive properties
 * edited in the custom UI. Those two properties and the four inputs all call Publish. Publish
 * rebuilds the whole text and emits only when it differs from the last output. ApplyDataToWrappers
 * copies saved data into the properties and inputs, and GetDerivedModuleData copies them back.
 */
using System;
using System.Text;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// 文字列の穴埋めテンプレート。<br/>
    /// テンプレートの "{0}" <c>～</c> "{3}" が対応する入力 A～D に置き換わる。<br/>
    /// URL エンコード (<see cref="Uri.EscapeDataString"/>) を入れると、差し込む値がエンコードされる。<br/>
    /// テンプレ・入力・エンコードのいずれかが変わって結果が変わったときに1回だけ出す。
    /// </summary>
    [NodeCategory("Operation", "Text Format", "Fill a template like \"{0} - {1}\" with up to 4 strings (optional URL encoding)", 26, "TextFormat", false, null)]
    public class TextFormatModule : Module
    {
        [InputPort("A", "A", 0)]
        public StringInput inputA = new StringInput(isInput: true);

        [InputPort("B", "B", 1)]
        public StringInput inputB = new StringInput(isInput: true);

        [InputPort("C", "C", 2)]
        public StringInput inputC = new StringInput(isInput: true);

        [InputPort("D", "D", 3)]
        public StringInput inputD = new StringInput(isInput: true);

        [OutputPort("Out", "Out", 0)]
        public StringOutput outOutput = new StringOutput();

        // テンプレと URL エンコードの設定 (Custom UI で編集し、Data に保存する)。
        public readonly ReactiveProperty<string> template = new ReactiveProperty<string>("{0}");
        /// <summary>
        /// When true, only the inserted values are escaped; the template's own characters are never
        /// escaped.
        /// </summary>
        public readonly ReactiveProperty<bool> currentUrlEncode = new ReactiveProperty<bool>(false);

        [SerializeField]
        private TextFormatModuleData data;

        /// <summary>
        /// Limits the accepted placeholder digits in Compose to 0–3. It must match the number of
        /// entries in Slots.
        /// </summary>
        private const int SlotCount = 4;
        /// <summary>
        /// Text last emitted. It starts as null, so the first Publish always emits.
        /// </summary>
        private string lastOut;

        /// <summary>
        /// A new array is built on each access. Its order A, B, C, D is the index that the
        /// placeholder digit selects.
        /// </summary>
        private StringInput[] Slots => new[] { inputA, inputB, inputC, inputD };

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new TextFormatModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out TextFormatModuleData cast))
                return false;

            data = cast;
            moduleData = data;
            ApplyDataToWrappers();
            return true;
        }

        protected override void SetupEvent()
        {
            // A UniRx ReactiveProperty sends its current value when subscribed, so this line
            // already runs Publish once.
            template.Subscribe(_ => Publish()).AddTo(this);

            currentUrlEncode.Subscribe(_ => Publish()).AddTo(this);
            // Each of the four inputs recomposes the full text on change.
            foreach (var slot in Slots)
                slot.OnStringChanged.Subscribe(_ => Publish()).AddTo(this);

            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (data == null) return;
            currentUrlEncode.Value = data.urlEncode;
            inputA.Value = data.a ?? "";
            inputB.Value = data.b ?? "";
            inputC.Value = data.c ?? "";
            inputD.Value = data.d ?? "";

            // Forcing the notify runs Publish even when the loaded template equals the current
            // one. The template is set last, after the flag and inputs are in place. lastOut is
            // not reset here, so identical text is still not re-emitted.
            template.SetValueAndForceNotify(data.template ?? "");
        }

        private string Compose()
        {
            // A null template is treated as empty, which produces "".
            var tpl = template.Value ?? "";
            var slots = Slots;
            var sb = new StringBuilder(tpl.Length + 64);
            for (int i = 0; i < tpl.Length; i++)
            {
                char ch = tpl[i];
                // 対応穴は "{d}" の3文字 (d は 0～3)。それ以外の "{" は普通の文字としてそのまま通す。
                if (ch == '{' && i + 2 < tpl.Length && tpl[i + 2] == '}' && tpl[i + 1] >= '0' && tpl[i + 1] < '0' + SlotCount)
                {
                    // The digit character minus '0' gives the slot index. For example, "{0} - {1}"
                    // with A="x" and B="y" gives "x - y". "{4}" and "{10}" stay literal, and
                    // "{{0}" gives "{" followed by A's value.
                    string value = slots[tpl[i + 1] - '0'].Value ?? "";
                    // For example, "a b&c" becomes "a%20b%26c".
                    if (currentUrlEncode.Value)
                        value = Uri.EscapeDataString(value);
                    sb.Append(value);
                    // Skips the digit and the closing brace; the loop's i++ then moves past the
                    // placeholder.
                    i += 2;
                }
                else
                {
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }

        private void Publish()
        {
            var text = Compose();
            // Unchanged results are not re-emitted, for example when an input changes that the
            // template does not reference.
            if (text == lastOut)
                return;
            lastOut = text;
            outOutput.OnNext(text);
        }

        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            container.Add(ModuleUIHelper.CreateBodyField(template, this, height: 36f));
            container.Add(ModuleUIHelper.CreateToggle(currentUrlEncode, this, "URL encode"));

            GeneratedNode.AddContent(container);
            // Runs after the UI is added, but still emits only when the text differs from lastOut.
            Publish();
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (TextFormatModuleData)md;
            // Null values are saved as "" so reloaded data never holds nulls.
            data.template = template.Value ?? "";
            data.urlEncode = currentUrlEncode.Value;
            data.a = inputA.Value ?? "";
            data.b = inputB.Value ?? "";
            data.c = inputC.Value ?? "";
            data.d = inputD.Value ?? "";
            return data;
        }

        [Serializable]
        public class TextFormatModuleData : PolymorphicModuleData
        {
            public bool urlEncode;
            /// <summary>
            /// The default template simply passes A through.
            /// </summary>
            public string template = "{0}";
            public string a = "";
            public string b = "";
            public string c = "";
            public string d = "";
        }
    }
}
