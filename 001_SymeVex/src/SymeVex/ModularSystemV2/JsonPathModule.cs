/*
 * Parses a JSON string and picks one token from it with a Newtonsoft SelectToken path, then
 * publishes the token as text, as a number and as a found flag. Evaluate runs when the JSON input
 * changes, when currentPath changes, and once more when the UI is built. Both the Path port and
 * the text field feed currentPath, which is saved in the data object. Publish sends each output
 * only when its value changed, and it always updates the status label.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SymeVex.Content;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Operation", "JSON Path", "Pick one value out of a JSON string by path (e.g. [0].syncedLyrics)",
        27, "JsonPath")]
    public class JsonPathModule : Module
    {
        [Serializable]
        public class JsonPathModuleData : PolymorphicModuleData
        {
            // JSON の中を指す式であってファイルのパスではない
            [NotPackageDependency("JSON の中の位置を指す式で、ファイルのパスではない")]
            public string path = "";
        }

        [SerializeField] private JsonPathModuleData data;

        // ---------- Input / Output ----------

        [InputPort("JSON", "JSON", 0)] public StringInput jsonInput = new(false);
        [InputPort("Path", "Path", 1)] public StringInput pathInput = new(false);

        [OutputPort("Out", "Out", 0)] public StringOutput outOutput = new();
        [OutputPort("Number", "Number", 1)] public FloatOutput numberOutput = new();
        [OutputPort("Found", "Found", 2)] public BoolOutput foundOutput = new();

        /// <summary>
        /// Path expression fed by the Path port and the text field; every change re-evaluates.
        /// </summary>
        public readonly ReactiveProperty<string> currentPath = new(string.Empty);

        /// <summary>
        /// Latest JSON text from the input, "" until the first notification.
        /// </summary>
        private string json = "";
        private string lastOut;
        /// <summary>
        /// The starting values null, NaN and null differ from anything Publish receives, so the
        /// first Publish emits all three outputs.
        /// </summary>
        private float lastNumber = float.NaN;
        private bool? lastFound;
        private Label statusLabel;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new JsonPathModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out JsonPathModuleData loaded)) return false;
            data = loaded;
            moduleData = data;
            ApplyDataToWrappers();
            return true;
        }

        protected override void SetupEvent()
        {
            // Not skipped: every JSON notification, including the first, is stored and evaluated.
            jsonInput.OnStringChanged.Subscribe(v =>
            {
                json = v ?? "";
                Evaluate();
            }).AddTo(this);
            // Skip(1) keeps the port's first notification from overwriting the saved path.
            pathInput.OnStringChanged.Skip(1).Subscribe(v => currentPath.Value = v ?? "").AddTo(this);
            // The property replays its current value on subscribe, so this runs Evaluate once
            // during setup.
            currentPath.Subscribe(_ => Evaluate()).AddTo(this);

            // Runs after the subscriptions, so applying the saved path triggers an evaluation.
            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (data == null) return;
            currentPath.Value = data.path ?? "";
        }

        // ---------- Evaluate ----------

        private void Evaluate()
        {
            // Whitespace-only input counts as absent and publishes "", 0 and false.
            if (string.IsNullOrWhiteSpace(json))
            {
                Publish("", 0f, false, "JSON なし");
                return;
            }

            JToken root;
            try
            {
                // Date-like strings stay as plain strings so their original text is kept.
                using (var reader = new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None })
                {
                    root = JToken.Load(reader);
                    while (reader.Read())
                        if (reader.TokenType != JsonToken.Comment) throw new JsonReaderException("Additional text found in JSON string after parsing content.");
                }
            }
            catch (JsonReaderException e)
            {
                Publish("", 0f, false, "JSON として読めない");
                Debug.LogWarning($"[JsonPath:{moduleData?.moduleID}] JSON 解析失敗: {e.Message}");
                return;
            }

            string path = (currentPath.Value ?? "").Trim();
            JToken token;
            try
            {
                // An empty path selects the root, so the whole document is output;
                // "[0].syncedLyrics" picks that property of the first array element.
                token = path.Length == 0 ? root : root.SelectToken(path);
            }
            catch (JsonException e)
            {
                Publish("", 0f, false, "パス不正: " + e.Message);
                return;
            }

            // An explicit JSON null is treated like a missing token, so Found is false.
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
            {
                Publish("", 0f, false, "見つからない");
                return;
            }

            // Strings are output without quotes, objects and arrays as compact one-line JSON, and
            // other scalars through their invariant-culture text.
            string text = token.Type == JTokenType.String
                ? (token.Value<string>() ?? "")
                : token.Type == JTokenType.Object || token.Type == JTokenType.Array
                    ? token.ToString(Formatting.None)
                    : token is JValue v ? v.ToString(CultureInfo.InvariantCulture) : token.ToString();

            // The status label shows the token type name, for example Integer or Object. As text,
            // 1.5 comes out as "1.5" in any locale and {"a":1} as {"a":1}.
            Publish(text, ToNumber(token), true, token.Type.ToString());
        }

        /// <summary>
        /// Maps a token to a float: 3 gives 3, true gives 1, "2.5" gives 2.5, "abc" gives 0, and
        /// objects and arrays give 0.
        /// </summary>
        private static float ToNumber(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                    return token.Value<float>();
                case JTokenType.Boolean:
                    return token.Value<bool>() ? 1f : 0f;
                case JTokenType.String:
                    return float.TryParse(token.Value<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Numbers are compared with Mathf.Approximately, so a value very close to the last one is
        /// not republished.
        /// </summary>
        private void Publish(string text, float number, bool found, string status)
        {
            if (text != lastOut)
            {
                lastOut = text;
                outOutput.OnNext(text);
            }
            if (!Mathf.Approximately(number, lastNumber))
            {
                lastNumber = number;
                numberOutput.OnNext(number);
            }
            if (found != lastFound)
            {
                lastFound = found;
                foundOutput.OnNext(found);
            }
            if (statusLabel != null) statusLabel.text = status;
        }

        // ---------- UI ----------

        public override void InitCustomUI()
        {
            // Builds the path text field on currentPath and a small status label below it.
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Column;
            row.AddToClassList("non-draggable-node-ui");

            TextField path = ModuleUIHelper.CreateStringField(currentPath, this);
            row.Add(path);

            statusLabel = new Label("");
            statusLabel.style.fontSize = 9;
            row.Add(statusLabel);

            GeneratedNode.AddContent(row);
            // Fills the new label with the current state; outputs whose values are unchanged are
            // not sent again.
            Evaluate();
        }

        public override void RefreshFromData()
        {
            // Reapplies the saved path, and the currentPath subscription re-evaluates when it
            // changes.
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (JsonPathModuleData)md;
            // Writes the current path into the passed instance and adopts it as data.
            data.path = currentPath.Value ?? "";
            return data;
        }
    }
}
