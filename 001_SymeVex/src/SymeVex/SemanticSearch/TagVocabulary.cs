/*
 * Loads a tag vocabulary of English/Japanese term pairs, together with prompt templates and a
 * score threshold. It reads first from a user-editable tag_vocabulary.json in the semantic folder
 * and otherwise from a default text asset in Resources. LoadOrCreate is the only way to get an
 * instance: it checks the user file, migrates oversized thresholds and, when no file exists,
 * writes the default out so the user has something to edit. Callers can only read the result: it
 * fills the templates with a tag's term, and it hashes the templates, threshold and tag list into
 * a fingerprint so that a change to any of them gives a different value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SymeVex.Content;
using UnityEngine;

namespace SymeVex.SemanticSearch
{
    /// <summary>
    /// The class is Serializable so that JsonUtility can read and write it inside the tags list.
    /// </summary>
    [Serializable]
    public class TagEntry
    {
        public string en;
        public string ja;
    }

    [Serializable]
    internal class TagVocabularyJson
    {
        /// <summary>
        /// version is saved and loaded, but nothing in this class compares it, and it is not part
        /// of the fingerprint.
        /// </summary>
        public int version = 1;
        /// <summary>
        /// BuildPromptEn and BuildPromptJa replace the {tag} placeholder in these templates with a
        /// tag's term.
        /// </summary>
        public string promptTemplateEn = "a video of {tag}";
        public string promptTemplateJa = "{tag}の映像";
        public float scoreThreshold = DefaultScoreThreshold;
        public List<TagEntry> tags = new List<TagEntry>();

        // 既定閾値。旧スケールの値からの移行先と、読み込み失敗時のフォールバックにも使う。
        public const float DefaultScoreThreshold = 0.095f;
    }

    /// <summary>
    /// タグ語彙の保持・既定値フォールバック・プロンプト生成・フィンガープリント算出を担う
    /// </summary>
    public class TagVocabulary
    {
        /// <summary>
        /// Tags hands out this object's live list typed as IReadOnlyList, and no member here
        /// changes it after construction, apart from the threshold migration.
        /// </summary>
        private readonly TagVocabularyJson _data;

        private TagVocabulary(TagVocabularyJson data)
        {
            _data = data;
        }

        /// <summary>語彙エントリの読み取り専用リスト。</summary>
        public IReadOnlyList<TagEntry> Tags => _data.tags;

        /// <summary>英語テキストプロンプトテンプレート。例: "a video of {tag}"</summary>
        public string PromptTemplateEn => _data.promptTemplateEn;

        /// <summary>日本語テキストプロンプトテンプレート。例: "{tag}の映像"</summary>
        public string PromptTemplateJa => _data.promptTemplateJa;

        /// <summary>
        /// 採用スコア閾値。モデル未ロード時もこの値を返す。
        /// </summary>
        public float ScoreThreshold => _data.scoreThreshold;

        /// <summary>
        /// 英語プロンプトを生成する。{tag} を TagEntry.en に置き換えた文字列を返す。
        /// 例: "{tag}" → "video", "a video of {tag}" → "a video of video"
        /// </summary>
        public string BuildPromptEn(TagEntry t)
        {
            // Replace substitutes every occurrence. A template without {tag} comes back unchanged
            // for every tag, and a null term deletes the placeholder.
            return _data.promptTemplateEn.Replace("{tag}", t.en);
        }

        /// <summary>
        /// 日本語プロンプトを生成する。{tag} を TagEntry.ja に置き換えた文字列を返す。
        /// </summary>
        public string BuildPromptJa(TagEntry t)
        {
            return _data.promptTemplateJa.Replace("{tag}", t.ja);
        }

        /// <summary>
        /// 現在の語彙状態（テンプレート + 閾値 + 全エントリ英日）を正規化した文字列から
        /// SHA-1 ハッシュ(Base64)を返す。再インデックス要否判定に使用する。
        /// </summary>
        public string ComputeFingerprint()
        {
            var sb = new StringBuilder();
            sb.Append(_data.promptTemplateEn).Append('\n');
            sb.Append(_data.promptTemplateJa).Append('\n');
            // The "R" format with the invariant culture gives locale-independent round-trip text,
            // so 0.095 hashes the same on systems that use a comma as the decimal separator.
            sb.Append(_data.scoreThreshold.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
            foreach (var t in _data.tags)
            {
                // Null entries are skipped. Tag order is part of the hashed text, so reordering
                // the same tags changes the fingerprint.
                if (t == null) continue;
                sb.Append(t.en).Append('\t').Append(t.ja).Append('\n');
            }

            using (var sha1 = SHA1.Create())
            {
                // SHA-1 gives 20 bytes, which Base64 turns into a 28-character string.
                byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// semanticFolder 上の tag_vocabulary.json を読み込む。
        /// 無ければ Resources/default_tag_vocabulary から読み、さらに永続側へ書き戻す（ユーザー編集用）。
        /// 読み込み失敗時は警告ログを出し、Resources のデフォルトにフォールバックする。
        /// </summary>
        public static TagVocabulary LoadOrCreate()
        {
            // The path is built by plain concatenation, so semanticFolder is expected to end with
            // a path separator.
            string persistentPath = ContentPathManager.semanticFolder + "tag_vocabulary.json";

            // 永続ファイルが存在する場合はそれを読む
            if (File.Exists(persistentPath))
            {
                try
                {
                    string json = File.ReadAllText(persistentPath, Encoding.UTF8);
                    var parsed = JsonUtility.FromJson<TagVocabularyJson>(json);
                    // A file whose tags list is empty is treated the same as an unreadable one.
                    if (parsed != null && parsed.tags != null && parsed.tags.Count > 0)
                    {
                        // The threshold is migrated before returning, and migration may rewrite
                        // the user's file.
                        MigrateThresholdIfNeeded(parsed, persistentPath);
                        return new TagVocabulary(parsed);
                    }
                    // The user's file is left as it is in this case.
                    Debug.LogWarning("[TagVocabulary] Persistent vocabulary is empty or malformed; falling back to shipped default (user file preserved).");
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[TagVocabulary] Failed to parse persistent vocabulary at '{persistentPath}': {ex.Message}. Falling back to shipped default (user file preserved).");
                }
                // parse/empty の異常時は壊れたユーザーファイルを上書きせずシップ済みデフォルトを返す
                return LoadShippedDefault();
            }

            // 永続ファイルが無い→初回書き出し
            var vocab = LoadShippedDefault();
            try
            {
                string dir = Path.GetDirectoryName(persistentPath);
                // CreateDirectory does nothing when the directory already exists.
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                string outJson = JsonUtility.ToJson(vocab._data, prettyPrint: true);
                // The default is written even when the fallback returned an empty vocabulary. On
                // the next start, that empty tag list sends the persistent branch back to the
                // shipped default without overwriting the file.
                File.WriteAllText(persistentPath, outJson, Encoding.UTF8);
                Debug.Log($"[TagVocabulary] Wrote default vocabulary to '{persistentPath}' for user editing.");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[TagVocabulary] Could not write default vocabulary to '{persistentPath}': {ex.Message}");
            }

            return vocab;
        }

        // 0.2 を超える閾値は旧モデルのスケールとみなし、既定閾値へ移行してファイルへ書き戻す。
        private static void MigrateThresholdIfNeeded(TagVocabularyJson data, string persistentPath)
        {
            // At exactly 0.2 the threshold is kept, while 0.25 is replaced by 0.095.
            if (data.scoreThreshold <= 0.2f) return;
            Debug.Log($"[TagVocabulary] scoreThreshold {data.scoreThreshold:F3} は旧モデル(CLIP)のスケールとみなし、"
                    + $"{TagVocabularyJson.DefaultScoreThreshold:F3} へ移行します。");
            data.scoreThreshold = TagVocabularyJson.DefaultScoreThreshold;
            // If this write fails, the old value stays on disk while the in-memory data is already
            // migrated, so the same migration runs again on the next load.
            try { File.WriteAllText(persistentPath, JsonUtility.ToJson(data, prettyPrint: true), Encoding.UTF8); }
            catch (Exception ex) { Debug.LogWarning($"[TagVocabulary] 閾値移行の書き戻しに失敗（次回起動時に再移行されます）: {ex.Message}"); }
        }

        // 永続ファイルが無い初回起動と、永続ファイルが壊れている場合のフォールバックの両方で使う。
        // Resources 読み込み失敗や parse 失敗の場合は空の語彙を返す。
        private static TagVocabulary LoadShippedDefault()
        {
            // Resources.Load takes a path relative to a Resources folder, without the file
            // extension.
            var asset = Resources.Load<TextAsset>("default_tag_vocabulary");
            if (asset == null)
            {
                Debug.LogError("[TagVocabulary] Shipped default 'default_tag_vocabulary' not found in Resources. Returning empty vocabulary.");
                return new TagVocabulary(new TagVocabularyJson());
            }

            try
            {
                var parsed = JsonUtility.FromJson<TagVocabularyJson>(asset.text);
                // Unlike the persistent-file check, an empty but non-null tag list is accepted
                // here.
                if (parsed != null && parsed.tags != null)
                    return new TagVocabulary(parsed);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[TagVocabulary] Failed to parse shipped default: {ex.Message}");
            }

            // This returns an instance that has only the field-initializer defaults and no tags.
            return new TagVocabulary(new TagVocabularyJson());
        }

    }
}
