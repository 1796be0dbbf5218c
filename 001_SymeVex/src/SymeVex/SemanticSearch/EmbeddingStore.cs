/*
 * Holds one normalized float vector and one source modification time per content name, for a
 * single model id and dimension, and saves them in one binary file named after the model id.
 * Upsert and Remove change the in-memory dictionaries and restart a 2-second debounce, after which
 * FlushNow writes the whole store to a .tmp file and moves it over the target. Load must be called
 * explicitly: it clears the store first and accepts the file only when its header matches this
 * instance's model id and dimension. TopK scores every stored vector against a query with a plain
 * dot product, which equals cosine similarity only because all vectors are expected to be unit
 * length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace SymeVex.SemanticSearch
{
    /// <summary>
    /// 正規化済み埋め込みベクトルの永続化と全件コサイン類似度検索
    /// （正規化済みなのでコサイン類似度はドット積）を担う
    /// モデルごとに &lt;folder&gt;/&lt;modelId&gt;.emb へ保存する
    /// 数秒のデバウンスと一時ファイル経由のアトミック置き換えで
    /// 多数件の登録や削除による過剰な書き込みを防ぐ
    /// </summary>
    public class EmbeddingStore
    {
        /// <summary>
        /// These four ASCII bytes start the file, and Load compares them before reading anything
        /// else.
        /// </summary>
        private const string Magic = "SREB";
        /// <summary>
        /// Changing this value makes older files fail the version check in Load, so the store
        /// starts empty.
        /// </summary>
        private const int FormatVersion = 1;

        /// <summary>
        /// Keys are shared with _mtimes. Upsert, Remove and Load always change both dictionaries
        /// together, and FlushNow reads _mtimes for every vector key.
        /// </summary>
        private readonly Dictionary<string, float[]> _vectors = new Dictionary<string, float[]>();
        private readonly Dictionary<string, long> _mtimes = new Dictionary<string, long>();

        private readonly string _folderPath;
        private readonly string _modelId;
        private readonly int _dim;
        /// <summary>
        /// Path.Combine inserts the separator itself, so a folder "emb" and model "m1" give
        /// emb/m1.emb with the platform's separator.
        /// </summary>
        private readonly string _filePath;

        private bool _dirty;
        private CancellationTokenSource _flushCts;

        public EmbeddingStore(string folderPath, string modelId, int dim)
        {
            _folderPath = folderPath;
            _modelId    = modelId;
            _dim        = dim;
            _filePath   = Path.Combine(folderPath, modelId + ".emb");
        }

        /// <summary>保持中のベクトル件数。</summary>
        public int Count => _vectors.Count;

        /// <summary>ベクトルの次元数。</summary>
        public int Dim => _dim;

        /// <summary>保持中の全キー（contentId）を列挙する。</summary>
        public IEnumerable<string> Keys => _vectors.Keys;

        /// <summary>
        /// 指定キーのベクトルを取得する。
        /// </summary>
        public bool TryGet(string uniqueName, out float[] vector)
        {
            // The stored array itself is returned. If the caller changes it, the store changes
            // too, without being marked dirty.
            return _vectors.TryGetValue(uniqueName, out vector);
        }

        /// <summary>ソース更新日時が保存済み値と一致するか（無ければ false）。</summary>
        public bool IsCurrent(string uniqueName, long srcMtimeTicks)
        {
            // Tick values must match exactly. A source time that differs in either direction, or a
            // key not in the store, reports false.
            return _mtimes.TryGetValue(uniqueName, out var saved) && saved == srcMtimeTicks;
        }

        /// <summary>
        /// 正規化済みベクトルを登録する。
        /// 保存はデバウンス（2秒）+ダーティフラグで行う。
        /// 書き込み失敗でクラッシュしない。
        /// </summary>
        public void Upsert(string uniqueName, float[] normalizedVector, long srcMtimeTicks)
        {
            // The caller's array is kept by reference, not copied. Its length is expected to equal
            // Dim, because Load reads exactly Dim floats per entry, and a longer or shorter vector
            // would shift every later entry in the file.
            _vectors[uniqueName] = normalizedVector;
            _mtimes[uniqueName]  = srcMtimeTicks;
            MarkDirtyAndScheduleFlush();
        }

        /// <summary>
        /// 指定キーのエントリを削除する。存在しない場合も例外を出さない。
        /// 保存はデバウンス（2秒）+ダーティフラグで行う。
        /// </summary>
        public void Remove(string uniqueName)
        {
            // Dictionary.Remove returns false for a missing key, so removing an unknown name does
            // nothing but still schedules a write.
            _vectors.Remove(uniqueName);
            _mtimes.Remove(uniqueName);
            MarkDirtyAndScheduleFlush();
        }

        /// <summary>
        /// クエリベクトルに対してコサイン類似度（ドット積）上位 k 件を返す。
        /// floor 未満のスコアは除外する。exclude に含まれるキーは無視する。
        /// クエリはモデルの次元数に一致している前提。
        /// 戻り値は降順ソート済み。
        /// </summary>
        public List<ScoredItem> TopK(float[] queryVector, int k, float floor, HashSet<string> exclude = null)
        {
            var results = new List<ScoredItem>(_vectors.Count);

            foreach (var kv in _vectors)
            {
                // Excluded keys are skipped before scoring, so no dot product is computed for
                // them.
                if (exclude != null && exclude.Contains(kv.Key))
                    continue;

                // DotProduct loops over the query's length. A query longer than a stored vector
                // throws IndexOutOfRangeException, which is not caught here.
                float score = DotProduct(queryVector, kv.Value);
                // The floor is applied before sorting. With scores 0.9, 0.3 and 0.6, floor 0.5 and
                // k 1: 0.3 is dropped, the rest sort to 0.9, 0.6, and trimming keeps 0.9.
                if (score < floor)
                    continue;

                results.Add(new ScoredItem { uniqueName = kv.Key, score = score });
            }

            // List.Sort is not stable, so items with equal scores come back in no fixed order.
            results.Sort((a, b) => b.score.CompareTo(a.score));

            if (results.Count > k)
                results.RemoveRange(k, results.Count - k);

            return results;
        }

        /// <summary>
        /// ファイルから全件を読み込む。
        /// ファイル無し・マジック不一致・バージョン不一致・モデルID不一致・
        /// 次元数不一致・切り詰めは全て空のストアで開始し警告ログを出す。
        /// クラッシュしない。
        /// </summary>
        public void Load()
        {
            // The store is cleared first, so every early return below leaves it empty. A later
            // flush then overwrites the rejected file.
            _vectors.Clear();
            _mtimes.Clear();

            if (!File.Exists(_filePath))
                return;

            try
            {
                using (var fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read))
                using (var br = new BinaryReader(fs, Encoding.UTF8))
                {
                    // マジック
                    string magic = Encoding.ASCII.GetString(br.ReadBytes(4));
                    if (magic != Magic)
                    {
                        Debug.LogWarning($"[EmbeddingStore] マジック不一致: {_filePath} (再インデックスで復旧)");
                        return;
                    }

                    int version = br.ReadInt32();
                    if (version != FormatVersion)
                    {
                        Debug.LogWarning($"[EmbeddingStore] フォーマットバージョン不一致: {version} (再インデックスで復旧)");
                        return;
                    }

                    int modelIdLen = br.ReadInt32();
                    // ReadBytes returns fewer bytes at the end of the stream instead of throwing,
                    // so a truncated model id shows up as a model id mismatch.
                    byte[] modelIdBytes = br.ReadBytes(modelIdLen);
                    string fileModelId = Encoding.UTF8.GetString(modelIdBytes);
                    if (fileModelId != _modelId)
                    {
                        Debug.LogWarning($"[EmbeddingStore] モデルID不一致: {fileModelId} vs {_modelId} (再インデックスで復旧)");
                        return;
                    }

                    int fileDim = br.ReadInt32();
                    if (fileDim != _dim)
                    {
                        Debug.LogWarning($"[EmbeddingStore] 次元数不一致: {fileDim} vs {_dim} (再インデックスで復旧)");
                        return;
                    }

                    int count = br.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        int keyLen = br.ReadInt32();
                        byte[] keyBytes = br.ReadBytes(keyLen);
                        string key = Encoding.UTF8.GetString(keyBytes);
                        // Each entry is an int32 key length, the UTF-8 key, an int64 mtime and
                        // then Dim floats. Running out of data throws EndOfStreamException, which
                        // goes to the catch below.
                        long mtime = br.ReadInt64();

                        // Each vector is allocated with the store's own dimension, which the
                        // header check has just confirmed equals the file's.
                        float[] vec = new float[_dim];
                        for (int d = 0; d < _dim; d++)
                            vec[d] = br.ReadSingle();

                        // Assignment by indexer means a key repeated later in the file replaces
                        // the earlier entry.
                        _vectors[key] = vec;
                        _mtimes[key] = mtime;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[EmbeddingStore] 読み込み失敗: {ex.Message} (再インデックスで復旧)");
                // Entries already read before the failure are discarded, so a truncated file never
                // leaves a partial store.
                _vectors.Clear();
                _mtimes.Clear();
            }
        }

        /// <summary>
        /// デバウンスを待たず即座に保存する。一時ファイル経由でアトミック置き換え。
        /// </summary>
        public void FlushNow()
        {
            _flushCts?.Cancel();
            _flushCts = null;
            // The flag is cleared before writing, so a failed write is retried only after the next
            // Upsert or Remove.
            _dirty = false;

            if (!Directory.Exists(_folderPath))
                Directory.CreateDirectory(_folderPath);

            string tmpPath = _filePath + ".tmp";
            try
            {
                // FileMode.Create truncates any .tmp file left behind by an earlier failed
                // attempt.
                using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write))
                using (var bw = new BinaryWriter(fs, Encoding.UTF8))
                {
                    // マジック・バージョン・モデルID・次元数
                    bw.Write(Encoding.ASCII.GetBytes(Magic));
                    bw.Write(FormatVersion);

                    byte[] modelIdBytes = Encoding.UTF8.GetBytes(_modelId);
                    // The length prefix followed by the bytes matches Load's ReadInt32 and
                    // ReadBytes pair.
                    bw.Write(modelIdBytes.Length);
                    bw.Write(modelIdBytes);

                    bw.Write(_dim);
                    // The count is written before the entries so that Load knows how many to read.
                    bw.Write(_vectors.Count);

                    foreach (var kv in _vectors)
                    {
                        byte[] keyBytes = Encoding.UTF8.GetBytes(kv.Key);
                        bw.Write(keyBytes.Length);
                        bw.Write(keyBytes);

                        // The mtime sits between the key and the vector, matching the position of
                        // ReadInt64 in Load.
                        bw.Write(_mtimes[kv.Key]);

                        // This writes kv.Value.Length floats rather than _dim. The two are equal
                        // only when Upsert received Dim-length vectors.
                        foreach (float v in kv.Value)
                            bw.Write(v);
                    }
                }

                // 既存ファイルを削除してから一時ファイルを移動する
                if (File.Exists(_filePath))
                    File.Delete(_filePath);
                // File.Move refuses an existing target, which is why the old file is deleted just
                // before.
                File.Move(tmpPath, _filePath);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[EmbeddingStore] 書き込み失敗: {ex.Message}");
                // tmp ファイルが残っていれば掃除する
                if (File.Exists(tmpPath))
                {
                    try { File.Delete(tmpPath); }
                    catch { /* 無視 */ }
                }
            }
        }

        // ------------------------------------------------------------------ //

        private void MarkDirtyAndScheduleFlush()
        {
            _dirty = true;
            _flushCts?.Cancel();
            _flushCts = new CancellationTokenSource();
            DebounceFlushAsync(_flushCts.Token).Forget();
        }

        private async UniTaskVoid DebounceFlushAsync(CancellationToken token)
        {
            try
            {
                await UniTask.Delay(TimeSpan.FromSeconds(2), cancellationToken: token);
                if (!token.IsCancellationRequested && _dirty)
                    FlushNow();
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// 両ベクトルは次元数を揃えた正規化済みの float 列であることを想定する（= コサイン係数）。
        /// </summary>
        private static float DotProduct(float[] a, float[] b)
        {
            float dot = 0f;
            // The loop length comes from a. With a = [0.6, 0.8] and b = [0.6, 0.8], the result is
            // 0.36 + 0.64 = 1.0, the maximum for unit vectors.
            for (int i = 0; i < a.Length; i++)
                dot += a[i] * b[i];
            return dot;
        }
    }
}
