/*
 * Keeps a usage count, a last-use time in UTC ticks and a short list of recently opened names for
 * each content item in memory, and saves them as JSON in usage.json under the usage folder. The
 * file is read once, when the lazily created Instance first runs Load. Each Record updates the
 * three collections and then restarts a 3-second debounce, so a burst of records produces one
 * write. FlushNow writes a snapshot through a temporary file and can also be called directly,
 * which cancels any pending debounced write. All state lives in instance fields that these methods
 * share with no locking.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using SymeVex.Content;
using UnityEngine;

namespace SymeVex.SemanticSearch
{
    /// <summary>
    /// コンテンツ使用履歴のソース。使用回数と最終使用日時、最近使用シーン列を保持し
    /// ContentPathManager.usageFolder 配下の usage.json に永続化する。
    ///
    /// 永続化はアトミック置き換えで行い、直接書き込みはしない。
    /// </summary>
    public class ContentUsageTracker
    {
        /// <summary>recent 配列の上限件数。Record 時にこの容量に収まるよう古い要素から捨てる。</summary>
        private const int RecentCapacity = 64;

        /// <summary>
        /// _counts and _lastUsed share keys. Record and Load fill both for each name, and FlushNow
        /// walks _counts and writes 0 for a name that has no tick entry.
        /// </summary>
        private readonly Dictionary<string, int> _counts = new Dictionary<string, int>();
        private readonly Dictionary<string, long> _lastUsed = new Dictionary<string, long>();
        private readonly List<string> _recent = new List<string>(RecentCapacity);

        /// <summary>
        /// Record sets this flag and FlushNow clears it at its start. The debounced task writes
        /// only while the flag is still set.
        /// </summary>
        private bool _dirty;
        private System.Threading.CancellationTokenSource _flushCts;

        private static ContentUsageTracker _instance;

        /// <summary>プロセス単位のシングルトン。初回アクセス時に自動 Load する。</summary>
        public static ContentUsageTracker Instance
        {
            get
            {
                // The instance is created lazily with no lock, and Load runs once right after
                // construction, so the first access pays for the file read.
                if (_instance == null)
                {
                    _instance = new ContentUsageTracker();
                    _instance.Load();
                }
                return _instance;
            }
        }

        /// <summary>
        /// 実際に開かれた 1 件を記録する。
        /// Count を +1、LastUsed を現在時刻に更新し、
        /// recent の末尾と異なる場合のみ容量チェックしてから追記する。
        /// Flush の完了は待たない。
        /// </summary>
        public void Record(string uniqueName)
        {
            // TryGetValue leaves prev at 0 for a name not seen before, so the first record stores
            // 1.
            _counts.TryGetValue(uniqueName, out var prev);
            _counts[uniqueName] = prev + 1;
            _lastUsed[uniqueName] = DateTime.UtcNow.Ticks;

            // Only consecutive repeats are collapsed: recent [A, B] followed by Record(B) stays
            // [A, B], while Record(A) gives [A, B, A]. The count and timestamp are updated in both
            // cases.
            if (_recent.Count == 0 || _recent[_recent.Count - 1] != uniqueName)
            {
                // The oldest name is dropped before the append, so a list already holding 64 names
                // stays at 64.
                if (_recent.Count >= RecentCapacity)
                    _recent.RemoveAt(0);
                _recent.Add(uniqueName);
            }

            MarkDirtyAndScheduleFlush();
        }

        /// <summary>指定した contentId の累計使用回数を返す。未使用なら 0。</summary>
        public int GetCount(string uniqueName)
        {
            _counts.TryGetValue(uniqueName, out var count);
            return count;
        }

        /// <summary>指定した contentId の最終使用日時を Ticks で返す。未使用なら 0。</summary>
        public long GetLastUsedTicks(string uniqueName)
        {
            _lastUsed.TryGetValue(uniqueName, out var ticks);
            return ticks;
        }

        /// <summary>最近使った順の読み取り専用ビュー（末尾が最新）。</summary>
        public IReadOnlyList<string> Recent => _recent;

        /// <summary>
        /// 使用回数の多い順に最大 n 件を返す。
        /// score フィールドに使用回数の float 表現を入れる（ScoredItem を再利用）。
        /// </summary>
        public List<ScoredItem> MostUsed(int n)
        {
            // Dictionary→ScoredItem 変換してソート
            var list = new List<ScoredItem>(_counts.Count);
            // Each count is stored in score as a float so that the same sort shape as search
            // results can be used.
            foreach (var kv in _counts)
                list.Add(new ScoredItem { uniqueName = kv.Key, score = kv.Value });

            // The list is sorted by count, highest first. List.Sort is not stable, so names with
            // equal counts come back in no fixed order.
            list.Sort((a, b) => b.score.CompareTo(a.score));

            // The list is cut to its first n items. When fewer than n names exist, all of them are
            // returned.
            if (list.Count > n)
                list.RemoveRange(n, list.Count - n);

            return list;
        }

        /// <summary>
        /// デバウンスを待たず即座に永続化する。一時ファイル経由のアトミック置き換え。
        /// 呼び出し時点で保留中のデバウンスはキャンセルする。
        /// 書き込み失敗ではクラッシュしない。
        /// </summary>
        public void FlushNow()
        {
            _flushCts?.Cancel();
            _flushCts = null;
            // The flag is cleared before writing, so if the write fails, the data is tried again
            // only after the next Record.
            _dirty = false;

            string folder = ContentPathManager.usageFolder;
            if (!System.IO.Directory.Exists(folder))
                System.IO.Directory.CreateDirectory(folder);

            // The path is built by plain string concatenation, so usageFolder is expected to end
            // with a path separator. Load relies on the same rule.
            string filePath = folder + "usage.json";
            string tmpPath  = filePath + ".tmp";

            try
            {
                // UsageLog に変換
                var log = new UsageLog();
                // _recent is copied so the log holds a snapshot rather than the live list.
                log.recent = new List<string>(_recent);
                foreach (var kv in _counts)
                {
                    log.entries.Add(new UsageEntry
                    {
                        uniqueName     = kv.Key,
                        count          = kv.Value,
                        lastUsedAtTicks = GetLastUsedTicks(kv.Key)
                    });
                }

                string json = UnityEngine.JsonUtility.ToJson(log, prettyPrint: true);
                // The full JSON goes to the .tmp file first, so usage.json is touched only once
                // the new content is already on disk.
                System.IO.File.WriteAllText(tmpPath, json);

                // 既存ファイルを削除してから一時ファイルを移動する
                if (System.IO.File.Exists(filePath))
                    System.IO.File.Delete(filePath);
                // File.Move fails when the target exists, which is why the old file is deleted
                // first.
                System.IO.File.Move(tmpPath, filePath);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ContentUsageTracker] 書き込み失敗: {ex.Message}");
                // tmp ファイルが残っていれば掃除する
                if (System.IO.File.Exists(tmpPath))
                {
                    try { System.IO.File.Delete(tmpPath); }
                    catch { /* 無視 */ }
                }
            }
        }

        /// <summary>
        /// usage.json を読み込む。ファイル無し・パース失敗・形式不正は全て
        /// 空状態で開始し警告ログを出す。クラッシュしない。
        /// </summary>
        private void Load()
        {
            // A missing file means nothing has been saved yet, and the collections stay empty.
            string filePath = ContentPathManager.usageFolder + "usage.json";
            if (!System.IO.File.Exists(filePath))
                return;

            try
            {
                string json = System.IO.File.ReadAllText(filePath);
                var log = UnityEngine.JsonUtility.FromJson<UsageLog>(json);
                if (log == null)
                {
                    Debug.LogWarning("[ContentUsageTracker] JSONのパースに失敗しました。空状態で開始します。");
                    return;
                }

                foreach (var e in log.entries)
                {
                    // If a name appears twice in the file, the later entry overwrites the earlier
                    // one.
                    _counts[e.uniqueName]    = e.count;
                    _lastUsed[e.uniqueName]  = e.lastUsedAtTicks;
                }

                _recent.Clear();
                if (log.recent != null)
                    _recent.AddRange(log.recent);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ContentUsageTracker] 読み込み失敗: {ex.Message} 空状態で開始します。");
                // Anything the loop had already merged is cleared, so a half-read file never
                // leaves partial state behind.
                _counts.Clear();
                _lastUsed.Clear();
                _recent.Clear();
            }
        }

        /// <summary>
        /// メモリ状態だけ先に進め、永続化は約3秒デバウンスする。連続使用中の書き込みを1回に束ねる。
        /// EmbeddingStore と同方式（_flushCts は FlushNow でキャンセル可能）。
        /// </summary>
        private void MarkDirtyAndScheduleFlush()
        {
            _dirty = true;
            _flushCts?.Cancel();
            _flushCts = new System.Threading.CancellationTokenSource();
            // The task is started with Forget and not awaited. Each call cancels the previous
            // delay, so Records at 0 s, 1 s and 2 s lead to a single write at about 5 s.
            DebounceFlushAsync(_flushCts.Token).Forget();
        }

        private async UniTaskVoid DebounceFlushAsync(System.Threading.CancellationToken token)
        {
            try
            {
                await UniTask.Delay(TimeSpan.FromSeconds(3), cancellationToken: token);
                // _dirty is checked again because a direct FlushNow may already have written the
                // data and cleared the flag.
                if (!token.IsCancellationRequested && _dirty)
                    FlushNow();
            }
            catch (OperationCanceledException) { }
        }
    }
}
