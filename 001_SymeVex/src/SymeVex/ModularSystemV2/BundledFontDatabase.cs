/*
 * Defines the asset that lists the fonts shipped with the app, together with their creators. Each
 * entry holds Resources paths for the baked SDF and, optionally, for the glyph outlines, plus
 * credit and license text. Each creator entry holds terms and display information, matched to
 * entries by author name. ValidEntries is the filtered view that consumers are meant to iterate.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Text Render に同梱して出すフォントの台帳。
    /// 焼いた静的 SDF を Resources に置いて参照だけ持つ。焼くのは BundledFontBaker。
    /// </summary>
    [CreateAssetMenu(fileName = "BundledFontDatabase", menuName = "SymeVex/Bundled Font Database")]
    public class BundledFontDatabase : ScriptableObject
    {
        [System.Serializable]
        public class BundledFontEntry
        {
            [Tooltip("保存キー（例: SampleType）。リリース後リネーム厳禁。" +
                "元フォントのファイル名（拡張子なし）に揃える。OS に同名フォントがあっても" +
                "同梱が先勝ちで、選択肢からは OS 側を外す")]
            public string fontId;

            [Tooltip("ドロップダウンに出す表示名（例: Noto Sans JP）。こちらは自由に変えてよい")]
            public string displayName;

            [Tooltip("焼いた静的 SDF の Resources パス（例: BundledFontSDF/SampleType SDF）。" +
                "BundledFontBaker が書き込むので手で触らない")]
            public string sdfResourcePath;

            [Tooltip("Text 3D 用に焼いたグリフ輪郭（BundledGlyphOutlines）の Resources パス（例: " +
                "BundledFontOutlines/SampleType Outlines）。BundledFontBaker が書き込むので" +
                "手で触らない。空なら Text 3D ではファミリ名で OS から探し、見つからなければ" +
                "Auto に落ちる")]
            public string outlineResourcePath;

            [Tooltip("提供者名。ライセンス表示やクレジットに使う。creators の name と一致させると、" +
                "その作者の利用規約の案内が出る")]
            public string author;

            [Tooltip("ライセンス名の要約（例: OFL-1.1）。コラボ書体は作者の creators.termsUrl と" +
                "契約で扱うので空でよい")]
            public string license;
        }

        [System.Serializable]
        public class BundledFontCreator
        {
            [Tooltip("作者名。台帳行の author と一致させる")]
            public string name;

            [Tooltip("利用規約の URL。空でなければコラボ書体として既定で無効になり、" +
                "設定画面（Fonts）で規約を確認して有効にする")]
            public string termsUrl;

            [Tooltip("設定画面に出す書体シリーズ名（例: サンプルフォント™）。空なら作者名")]
            public string productName;

            [Tooltip("設定画面に出す作者のロゴ（正方形推奨）。空なら出さない")]
            public Texture2D logo;
        }

        public List<BundledFontEntry> entries = new List<BundledFontEntry>();

        public List<BundledFontCreator> creators = new List<BundledFontCreator>();

        /// <summary>
        /// Lazily yields the usable entries. Null rows are skipped silently. Rows with an empty
        /// fontId or an empty SDF path are skipped with an error log. Because this is an iterator,
        /// the filtering and the logging run again on each enumeration.
        /// </summary>
        public IEnumerable<BundledFontEntry> ValidEntries()
        {
            foreach (var entry in entries)
            {
                if (entry == null) continue;

                if (string.IsNullOrEmpty(entry.fontId))
                {
                    Debug.LogError($"[BundledFont] fontId が空の行をスキップ: displayName='{entry.displayName}'");
                    continue;
                }

                if (string.IsNullOrEmpty(entry.sdfResourcePath))
                {
                    Debug.LogError($"[BundledFont] SDF の Resources パスが空の行をスキップ（BundledFontBaker で焼き直す）: fontId='{entry.fontId}'");
                    continue;
                }

                yield return entry;
            }
        }
    }
}
