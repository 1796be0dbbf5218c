using System;

namespace SymeVex.SemanticSearch
{
    /// <summary>
    /// 個別コンテンツの再生履歴エントリ。
    /// </summary>
    [Serializable]
    public class UsageEntry
    {
        public string uniqueName;
        public int count;
        public long lastUsedAtTicks;
    }

    /// <summary>
    /// コンテンツの再生回数・最終使用時刻のログ。
    /// 件数 (count) とタイムスタンプ、直近の再生 (recent) を保持する。
    /// </summary>
    [Serializable]
    public class UsageLog
    {
        public int version = 1;
        /// <summary>
        /// Holds one entry per content, with its play count and last-used UTC ticks; a tick value
        /// of 0 is treated as never used.
        /// </summary>
        public System.Collections.Generic.List<UsageEntry> entries = new System.Collections.Generic.List<UsageEntry>();

        /// <summary>直近の再生 (古い順; 末尾が最新)。For You / Discover のシグナルに使う</summary>
        public System.Collections.Generic.List<string> recent = new System.Collections.Generic.List<string>();
    }
}
