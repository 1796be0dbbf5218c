/*
 * Holds the node list's color palette and a query resolver that falls back to shorter searches.
 * When a query finds nothing, Resolve drops characters from the end until some prefix matches,
 * then reports that prefix and the dropped tail. BuildHintRichText renders the dropped tail in the
 * SearchIgnored color. Resolve knows nothing about nodes: the caller passes in the match test.
 */
using UnityEngine;

namespace SymeVex.UIToolkit
{
    /// <summary>ノードリスト・検索の配色定義。</summary>
    public static class NodeListTheme
    {
        public static readonly Color ChipBg = new Color(0.172f, 0.172f, 0.172f);        // #2C2C2C
        public static readonly Color Hover = new Color(0.212f, 0.212f, 0.212f);         // #363636
        public static readonly Color Selected = new Color(0.28f, 0.28f, 0.3f);
        public static readonly Color Border = new Color(0.212f, 0.212f, 0.212f);        // #363636
        public static readonly Color Text = new Color(0.69f, 0.69f, 0.69f);             // #B0B0B0
        public static readonly Color TextSelected = new Color(0.92f, 0.92f, 0.92f);
        public static readonly Color TextMuted = new Color(0.5f, 0.5f, 0.5f);
        public static readonly Color SearchIgnored = new Color(0.9f, 0.35f, 0.35f);     // 無視文字の強調
    }

    /// <summary>
    /// ノード検索クエリの縮退解決器。一致が 0 件になったら末尾から 1 文字ずつ外して再評価し、
    /// 一致が存在する最長の先頭部分を effective、外した部分を ignored として返す。
    /// </summary>
    public static class NodeSearchQuery
    {
        /// <summary>
        /// Effective is the part actually used for matching; Ignored is the trailing text that was
        /// dropped, or "" when nothing was dropped.
        /// </summary>
        public readonly struct Result
        {
            public readonly string Effective;
            public readonly string Ignored;
            public Result(string effective, string ignored)
            {
                Effective = effective;
                Ignored = ignored;
            }
            public bool HasIgnored => !string.IsNullOrEmpty(Ignored);
        }

        /// <param name="query">ユーザー入力（原文）。</param>
        /// <param name="hasAnyMatch">検索対象全体で 1 件以上一致するか。</param>
        public static Result Resolve(string query, System.Func<string, bool> hasAnyMatch)
        {
            // A null or blank query, or a missing predicate, comes back unchanged with nothing
            // ignored.
            if (string.IsNullOrWhiteSpace(query) || hasAnyMatch == null)
            {
                return new Result(query, "");
            }
            if (hasAnyMatch(query))
            {
                return new Result(query, "");
            }
            // 1 文字まで削っても一致が無ければ元のクエリをそのまま返す。
            for (int keep = query.Length - 1; keep >= 1; keep--)
            {
                // Each step calls hasAnyMatch once, so a query of n characters may cost up to n
                // calls. Example: "blurx" with only "blur" matching gives Effective "blur" and
                // Ignored "x".
                string prefix = query.Substring(0, keep);
                // 空白のみの有効部分は採用しない。
                if (NodeInfo.NormalizeSearchText(prefix).Length == 0) continue;
                if (hasAnyMatch(prefix))
                {
                    return new Result(prefix, query.Substring(keep));
                }
            }
            // When not even the first character matches, the full query is kept and nothing is
            // marked as ignored.
            return new Result(query, "");
        }

        /// <summary>無視文字を強調表示にした検索窓のヒント（Unity Rich Text）。</summary>
        public static string BuildHintRichText(Result result)
        {
            if (!result.HasIgnored) return "";
            string hex = ColorUtility.ToHtmlStringRGB(NodeListTheme.SearchIgnored);
            // Effective and Ignored are inserted exactly as typed, so any rich-text tags in the
            // query are kept.
            return result.Effective + "<color=#" + hex + ">" + result.Ignored + "</color>";
        }
    }
}
