using System;
using UnityEngine;

namespace SymeVex.UIToolkit {
    /// <summary>
    /// モジュールのサイドメニュー上のカテゴリを指定する属性
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NodeCategoryAttribute : Attribute {
        /// <summary>
        /// カテゴリ名（例: "Media", "DataProcess", "Shader", "Audio"）
        /// </summary>
        public string Category { get; }

        /// <summary>
        /// ノード一覧に表示する文字列
        /// </summary>
        public string DisplayName { get; }

        /// <summary>
        /// ツールチップ等に表示する説明文
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// カテゴリ内での表示順（小さい方が上）
        /// </summary>
        public int Order { get; }

        /// <summary>
        /// モジュールのID
        /// </summary>
        public string ID { get; }
        
        /// <summary>
        /// サイドメニューに表示しないかどうか
        /// </summary>
        public bool Hidden { get; }

        /// <summary>
        /// macOS 上で DisplayName の代わりに表示するラベル。
        /// 未指定なら DisplayName をそのまま使う。
        /// </summary>
        public string MacDisplayName { get; }

        /// <summary>
        /// 現在のプラットフォームに対応する表示名。
        /// macOS（Editor / Standalone 両方）では MacDisplayName が指定されていれば
        /// それを返す。それ以外の環境では DisplayName。
        /// </summary>
        public string DisplayNameForCurrentPlatform =>
            (string.IsNullOrEmpty(MacDisplayName) || !IsMacPlatform) ? DisplayName : MacDisplayName;

        /// <summary>
        /// Checks the running platform, so an editor on macOS counts as Mac even when building for
        /// another target.
        /// </summary>
        private static bool IsMacPlatform =>
            Application.platform == RuntimePlatform.OSXEditor ||
            Application.platform == RuntimePlatform.OSXPlayer;

        public NodeCategoryAttribute(string category, string displayName = null, string description = null, int order = 0, string id = null, bool hidden = false, string macDisplayName = null) {
            Category = category;
            DisplayName = displayName;
            Description = description;
            Order = order;
            // A null ID is stored as an empty string, so readers never get null from ID.
            ID = id ?? "";
            Hidden = hidden;
            MacDisplayName = macDisplayName;
        }
    }
}
