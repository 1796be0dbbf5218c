/*
 * Looks up UI text, keyed by its English original, from a language pack JSON file. Init resolves
 * the language once before the first scene loads. For any language other than "en" it loads the
 * pack's "strings" table and its "nodeAliases" table. T and Tc fall back to the key itself
 * whenever no table is loaded or the key is missing. A changed LanguagePreference is only stored
 * and takes effect the next time Init resolves the language.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SymeVex.Localization
{
    /// <summary>
    /// UIの文字列をStreamingAssets/Localization/{lang}.jsonから引く最小のローカライズ層。
    /// キーは英語の原文。pack未ロード・未登録キーはキー自身を返すため、英語はpack不要で動く。
    /// 引数はstring.Formatの書式で渡す（訳文が引数の位置を変えられる）。
    /// </summary>
    public static class Loc
    {
        private const string LanguageKey = "App_Language";

        // ノード名の別名表（言語パック "nodeAliases"）。
        // 値の形は {nodeType: [input別名, output別名]}。nodeTypeはNode.GetNodeName()の戻り値そのもの。
        private static Dictionary<string, string[]> _nodeAliases;
        /// <summary>
        /// Stays null for English, for a missing pack and after a parse failure; T and Tc then
        /// return their input unchanged.
        /// </summary>
        private static Dictionary<string, string> _table;
        /// <summary>
        /// Guards Init so a second call neither re-resolves the language nor reloads the files.
        /// </summary>
        private static bool _initialized;

        public static string CurrentLanguage { get; private set; } = "en";

        /// <summary>設定から切り替える値（"en"/"ja"/空白・"system"）。保存だけで表示は更新しない（再起動で反映）。</summary>
        public static string LanguagePreference
        {
            get => PlayerPrefs.GetString(LanguageKey, "system");
            set
            {
                // A null value is stored as "system", so the stored preference is never null.
                PlayerPrefs.SetString(LanguageKey, value ?? "system");
                PlayerPrefs.Save();
            }
        }

        public static event Action LanguageChanged;

        /// <summary>
        /// ノード名の対応表（Node.GetNodeName()→別名配列）。
        /// 言語パックの "nodeAliases" から来る。パック未ロードの言語では空の辞書。
        /// </summary>
        public static IReadOnlyDictionary<string, string[]> NodeAliases =>
            _nodeAliases ?? EmptyAliases;

        private static readonly Dictionary<string, string[]> EmptyAliases = new();

        /// <summary>
        /// Called automatically by Unity before the first scene loads, so lookups made during scene
        /// setup already see the loaded table.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Init()
        {

            if (_initialized) return;
            _initialized = true;
            CurrentLanguage = ResolveLanguage();

            // English needs no pack, because the keys are the English text.
            if (CurrentLanguage == "en") return;

            LoadTable(CurrentLanguage);
        }

        /// <summary>英語原文を現在言語へ引く。未登録ならキー自身。</summary>
        public static string T(string english)
        {
            // A null key returns null.
            return _table != null && english != null && _table.TryGetValue(english, out var v) ? v : english;
        }

        /// <summary>str.Format連結の代替。キーは引数プレースホルダ入りの形にする。</summary>
        public static string T(string english, params object[] args)
        {
            var s = T(english);
            // Without args the string is not formatted, so literal braces in it are left alone.
            // With args, the translated template decides where each {n} placeholder lands.
            return args == null || args.Length == 0 ? s : string.Format(s, args);
        }

        /// <summary>
        /// 文脈付き翻訳。同じ英語でも訳し分けたい時に使う（例: "Off|Screen" / "Off|AxisMode"）。
        /// キーは "英語|文脈"。文脈なし（登録なし）なら素の英語テーブルへフォールバックする。
        /// </summary>
        public static string Tc(string english, string ctx)
        {
            if (_table == null || english == null) return english;
            // The context key is tried first: Tc("Off", "Screen") looks up "Off|Screen", then
            // "Off", and finally returns "Off" itself.
            if (!string.IsNullOrEmpty(ctx) && _table.TryGetValue(english + "|" + ctx, out var v)) return v;
            return _table.TryGetValue(english, out v) ? v : english;
        }

        private static string ResolveLanguage()
        {
            string pref = PlayerPrefs.GetString(LanguageKey, "system");
            if (string.IsNullOrWhiteSpace(pref) || pref == "system")
                return Application.systemLanguage == SystemLanguage.Japanese ? "ja" : "en";
            return pref;
        }

        private static void LoadTable(string lang)
        {
            string path = System.IO.Path.Combine(Application.streamingAssetsPath, "Localization", lang + ".json");
            if (!System.IO.File.Exists(path))
            {
                Debug.LogWarning($"[Loc] Language pack not found: {path} (falling back to English)");
                return;
            }
            try
            {
                var root = JObject.Parse(System.IO.File.ReadAllText(path));
                if (root["strings"] is JObject strings)
                {
                    _table = new Dictionary<string, string>(StringComparer.Ordinal);
                    // A null JSON value maps the key to itself, so it shows as English.
                    foreach (var kv in strings)
                        _table[kv.Key] = kv.Value?.ToString() ?? kv.Key;
                }
                // "nodeAliases": {nodeType: [input別名, output別名]}。配列でない値は黙って捨てる。
                if (root["nodeAliases"] is JObject aliases)
                {
                    _nodeAliases = new Dictionary<string, string[]>(StringComparer.Ordinal);
                    foreach (var kv in aliases)
                    {
                        // Entries whose value is not an array are skipped; null array items become
                        // empty strings.
                        if (kv.Value is not JArray items) continue;
                        var arr = new string[items.Count];
                        for (int i = 0; i < items.Count; i++)
                            arr[i] = items[i]?.ToString() ?? "";
                        _nodeAliases[kv.Key] = arr;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[Loc] Failed to parse language pack {path}: {e.Message}");
                // Both tables are dropped together so a half-parsed pack is never used; the app
                // then shows English.
                _table = null;
                _nodeAliases = null;
            }
        }

    }
}
