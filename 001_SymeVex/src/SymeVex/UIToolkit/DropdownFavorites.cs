/*
 * Stores pinned dropdown choices as one value set per key inside the shared system settings.
 * Contains checks membership, and Toggle flips one value and saves the settings at once. Both
 * reach the data through Find, a linear scan of the settings list that skips null entries and
 * returns the first match.
 */
using System.Collections.Generic;
using SymeVex.Serialize;

namespace SymeVex.UIToolkit {
    /// <summary>
    /// Enum / 文字列ドロップダウンの「固定表示した選択肢」を管理するヘルパー。
    /// 設定は <see cref="SystemSettings.Values.favoriteChoices"/> に key 単位でまとめて保存され、
    /// per-file な VJModuleData とは独立しています（チェック状態は全ファイル共通）。
    /// </summary>
    public static class DropdownFavorites {
        public static bool Contains(string key, string value) {
            var entry = Find(key);
            return entry != null && entry.values.Contains(value);
        }

        /// <summary>チェック状態をトグルして SystemSettings.json に書き出す。</summary>
        public static void Toggle(string key, string value) {
            if(string.IsNullOrEmpty(key)) return;
            var entry = Find(key);
            if(entry == null) {
                entry = new SystemSettings.FavoriteChoices { key = key };
                SystemSettings.Values.favoriteChoices.Add(entry);
            }
            // Remove returns false when the value was absent, so it is added instead, and each
            // call flips membership.
            if(!entry.values.Remove(value)) {
                entry.values.Add(value);
            }
            SystemSettings.Save();
        }

        private static SystemSettings.FavoriteChoices Find(string key) {
            foreach(var entry in SystemSettings.Values.favoriteChoices) {
                if(entry != null && entry.key == key) return entry;
            }
            return null;
        }
    }
}
