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

        /// <summary>
        /// ヘルプ項目のキー（任意）
        /// </summary>
        public string HelpKey { get; set; }

        /// <summary>
        /// 復元フェーズの指定（任意）
        /// </summary>
        public int RequiredPhase { get; set; }

        /// <summary>
        /// The second parameter is named label so that (category:, label:, description:, order:, "Id")
        /// binds. The later parameters are other names of the first seven: topCategory and category0
        /// give the category; displayName, moduleTitle and shortTitle the display name; tooltip the
        /// description; priority and sortOrder the order; nodeId, menuID, categoryId, nodeName,
        /// registryKey, moduleTypeNameAlias and defaultName the ID. Without any ID, ID is null and
        /// readers fall back to the full type name. category1, subCategory, iconName, searchKeywords,
        /// specialProcess and registerNode are accepted and not used.
        /// </summary>
        public NodeCategoryAttribute(string category = null, string label = null, string description = null, int order = 0, string id = null, bool hidden = false, string macDisplayName = null,
            string displayName = null, string moduleTitle = null, string shortTitle = null, string topCategory = null, string category0 = null, string category1 = null,
            string subCategory = null, string tooltip = null, int priority = 0, int sortOrder = 0, string nodeId = null, string menuID = null, string categoryId = null,
            string nodeName = null, string registryKey = null, string moduleTypeNameAlias = null, string defaultName = null, string iconName = null,
            string searchKeywords = null, string specialProcess = null, bool registerNode = true) {
            Category = category ?? topCategory ?? category0;
            DisplayName = label ?? displayName ?? moduleTitle ?? shortTitle;
            Description = description ?? tooltip;
            Order = order != 0 ? order : priority != 0 ? priority : sortOrder;
            ID = id ?? nodeId ?? menuID ?? categoryId ?? nodeName ?? registryKey ?? moduleTypeNameAlias ?? defaultName;
            Hidden = hidden;
            MacDisplayName = macDisplayName;
        }
    }
}
