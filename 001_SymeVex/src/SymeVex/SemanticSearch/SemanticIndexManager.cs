/*
 * Builds and maintains an image-embedding index of the virtual file system's contents and answers
 * text searches and recommendation requests against it. Initialize loads the stored embeddings,
 * creates the engine when settings allow, and starts a background loop: tag prompt vectors are
 * computed first, then passes repeatedly snapshot the contents, drop embeddings of removed items,
 * embed new or changed thumbnails and derive auto tags from them. Each pass notifies progress
 * subscribers and pushes the For You and Discover providers, while live output samples drive the
 * Match Live provider. SemanticRecommendations holds the stateless scoring that those three
 * providers call, all reading the shared EmbeddingStore and usage tracker.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UniRx;
using SymeVex.Content;
using SymeVex.Serialize;
using SymeVex.UIToolkit;
using SymeVex.VirtualFileSystem;

namespace SymeVex.SemanticSearch
{
    /// <summary>
    /// コンテンツのセマンティック検索を統括するシングルトン。
    /// 起動時にモデルをロードし、サムネイルを背景で埋め込んで EmbeddingStore に蓄積する。
    /// </summary>
    public class SemanticIndexManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Initialize rather than on creation, and cleared in OnDestroy only if it
        /// still points at this instance.
        /// </summary>
        public static SemanticIndexManager Instance { get; private set; }

        VirtualFileSystemManager _vfsManager;
        SemanticEngine _engine;
        EmbeddingStore _store;
        ContentUsageTracker _usage;
        TagVocabulary _vocabulary;
        LiveOutputEmbedder _liveEmbedder;
        RecommendationSourceProvider _forYouProvider;
        RecommendationSourceProvider _discoverProvider;
        RecommendationSourceProvider _matchLiveProvider;
        List<TagPromptVectors> _tagPromptVectors;
        /// <summary>
        /// True only while IndexPassAsync is running; reset in its finally block even when the pass
        /// throws or is cancelled.
        /// </summary>
        bool _isIndexing;
        /// <summary>
        /// Number of non-null contents in the latest snapshot; zero also makes the index loop retry
        /// after 5 seconds instead of the configured interval.
        /// </summary>
        int _totalCount;
        CancellationTokenSource _lifeCts;
        /// <summary>
        /// Fingerprint of the vocabulary loaded at startup; when it differs from _appliedVocabHash,
        /// the next pass recomputes auto tags for already indexed contents.
        /// </summary>
        string _vocabFingerprint;
        /// <summary>
        /// Fingerprint persisted after the last complete retag pass, or null when the file is
        /// missing or unreadable, which forces a retag whenever a fingerprint exists.
        /// </summary>
        string _appliedVocabHash;
        const int AutoTagTopK = 8;

        static string AppliedVocabHashPath => ContentPathManager.semanticFolder + "applied_vocab.hash";

        /// <summary>index 進捗通知 (件数変化・インデックス完了時に発火)</summary>
        public Subject<Unit> OnIndexProgress { get; } = new Subject<Unit>();
        /// <summary>ライブ出力ベクトルの更新通知</summary>
        public Subject<Unit> OnLiveEmbeddingUpdated { get; } = new Subject<Unit>();

        /// <summary>ライブ出力から計算した最新のベクトル</summary>
        public float[] LiveEmbedding { get; private set; }

        /// <summary>
        /// The store can be loaded while this is false, so the Recommend methods, which don't check
        /// it, can still return results from stored vectors.
        /// </summary>
        public bool IsAvailable => _engine != null && _engine.IsReady;
        public bool IsIndexing => _isIndexing;
        /// <summary>
        /// Reports 0 before Initialize has created the store.
        /// </summary>
        public int IndexedCount => _store?.Count ?? 0;
        public int TotalCount => _totalCount;
        public EmbeddingStore Store => _store;
        public ContentUsageTracker Usage => _usage;
        public TagVocabulary Vocabulary => _vocabulary;

        readonly List<IExternalSourceProvider> _recommendationProviders = new List<IExternalSourceProvider>();

        public IReadOnlyList<IExternalSourceProvider> RecommendationProviders => _recommendationProviders;

        /// <summary>
        /// 設定で有効なプロバイダだけを返す。
        /// </summary>
        public IEnumerable<IExternalSourceProvider> EnabledRecommendationProviders
        {
            // Lazy iterator: settings are read on each enumeration, so toggling a setting changes
            // the result without rebuilding the providers, and the order stays For You, Discover,
            // Match Live.
            get
            {
                SystemSettings.Data s = SystemSettings.Values;
                if (s.semanticForYouEnabled && _forYouProvider != null)
                    yield return _forYouProvider;
                if (s.semanticDiscoverEnabled && _discoverProvider != null)
                    yield return _discoverProvider;
                if (s.semanticMatchLiveEnabled && _matchLiveProvider != null)
                    yield return _matchLiveProvider;
            }
        }

        /// <summary>設定変更時に三行を再評価させる</summary>
        public void NotifyRecommendationSettingsChanged()
        {
            // Each provider recomputes through its delegate, which re-checks its own setting and
            // returns an empty list when disabled.
            SafePush(_forYouProvider);
            SafePush(_discoverProvider);
            SafePush(_matchLiveProvider);
        }

        /// <summary>インデックスを全消去（デバッグ用）。次回 IndexPassAsync で再構築される。</summary>
        public void ClearIndex()
        {
            if (_store == null)
                return;

            // Keys are copied first so entries are not removed while the store's own key
            // collection is being enumerated.
            List<string> keys = new List<string>(_store.Keys);
            for (int i = 0; i < keys.Count; i++)
                _store.Remove(keys[i]);
            // Flushed immediately so the cleared state reaches disk instead of waiting for the
            // next changed pass.
            _store.FlushNow();
            OnIndexProgress.OnNext(Unit.Default);
            SafePush(_forYouProvider);
            SafePush(_discoverProvider);
            SafePush(_matchLiveProvider);
        }

        public void Initialize(VirtualFileSystemManager vfsManager)
        {
            Instance = this;
            _vfsManager = vfsManager;

            // The usage tracker is shared through its own singleton; this class only reads it and
            // flushes it on destroy.
            _usage = ContentUsageTracker.Instance;
            _vocabulary = TagVocabulary.LoadOrCreate();
            _vocabFingerprint = _vocabulary.ComputeFingerprint();
            try
            {
                // A missing or unreadable hash file is treated as no vocabulary applied yet.
                _appliedVocabHash = System.IO.File.Exists(AppliedVocabHashPath)
                    ? System.IO.File.ReadAllText(AppliedVocabHashPath)
                    : null;
            }
            catch
            {
                _appliedVocabHash = null;
            }
            // The store is loaded before the settings and engine checks, so stored vectors stay
            // queryable even when semantic features are disabled.
            _store = new EmbeddingStore(ContentPathManager.embeddingsFolder, "siglip2-base-p16-224-v1", 768);
            _store.Load();

            // When disabled, _engine stays null, IsAvailable is false and the startup work below
            // is skipped.
            if (!SystemSettings.Values.semanticEnabled)
            {
                Debug.Log("[SemanticIndex] semantic features disabled in settings (System > MediaBrowser)");
            }
            else
            {
                // TryCreate can return null or an engine that is not ready; both cases leave
                // IsAvailable false.
                _engine = SemanticEngine.TryCreate();
                if (_engine == null || !_engine.IsReady)
                    Debug.LogWarning("[SemanticIndex] models not found - semantic features disabled");
            }

            // Providers are built whether or not the engine is available, so the UI always has all
            // three to list.
            BuildRecommendationProviders();

            // Linked to the component's destroy token, so destroying the object cancels the index
            // loop, the tag precompute and the live embedder together.
            _lifeCts = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            if (IsAvailable)
                RunStartupAsync(_lifeCts.Token).Forget();
        }

        void BuildRecommendationProviders()
        {
            _forYouProvider = new RecommendationSourceProvider(
                "★ For You", () => RecommendForYou(), ResolveContent);
            _discoverProvider = new RecommendationSourceProvider(
                "◎ Discover", () => RecommendDiscover(), ResolveContent);
            _matchLiveProvider = new RecommendationSourceProvider(
                "▶ Match Live", () => RecommendMatchLive(), ResolveContent);

            // 無効なプロバイダも登録はする。表示の可否は EnabledRecommendationProviders で判定する。
            _recommendationProviders.Clear();
            // Registration order here sets the order of RecommendationProviders.
            _recommendationProviders.Add(_forYouProvider);
            _recommendationProviders.Add(_discoverProvider);
            _recommendationProviders.Add(_matchLiveProvider);

            // Match Live のみライブ出力の更新で再評価する。
            OnLiveEmbeddingUpdated.Subscribe(_ => SafePush(_matchLiveProvider)).AddTo(this);
        }

        /// <summary>
        /// Tag vectors are computed before the first index pass so newly embedded images can be
        /// auto tagged at once. A non-cancellation failure is only logged: _tagPromptVectors stays
        /// null, auto tagging becomes a no-op and the vocabulary is not marked applied.
        /// </summary>
        async UniTaskVoid RunStartupAsync(CancellationToken token)
        {
            try
            {
                await PrecomputeTagPromptVectorsAsync(token);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e) { Debug.LogWarning("[SemanticIndex] tag prompt precompute failed: " + e.Message); }

            IndexLoopAsync(token).Forget();
            // Each live sample arrives through OnLiveEmbeddingSample, which stores it and triggers
            // the Match Live refresh.
            _liveEmbedder = new LiveOutputEmbedder(_engine, OnLiveEmbeddingSample);
            _liveEmbedder.RunAsync(token).Forget();
        }

        /// <summary>
        /// The list is built locally and assigned only at the end, so readers see either null or a
        /// complete set of prompt vectors.
        /// </summary>
        async UniTask PrecomputeTagPromptVectorsAsync(CancellationToken token)
        {
            List<TagPromptVectors> vectors = new List<TagPromptVectors>();
            IReadOnlyList<TagEntry> tags = _vocabulary?.Tags;
            if (tags != null)
            {
                foreach (TagEntry entry in tags)
                {
                    token.ThrowIfCancellationRequested();
                    float[] en = null;
                    float[] ja = null;
                    // A null entry or one without text still gets a record with null vectors;
                    // UpdateAutoTags skips records without an English name.
                    if (entry != null && !string.IsNullOrEmpty(entry.en))
                    {
                        string promptEn = _vocabulary.BuildPromptEn(entry);
                        en = await _engine.EmbedTextAsync(promptEn);
                    }
                    if (entry != null && !string.IsNullOrEmpty(entry.ja))
                    {
                        string promptJa = _vocabulary.BuildPromptJa(entry);
                        ja = await _engine.EmbedTextAsync(promptJa);
                    }
                    vectors.Add(new TagPromptVectors { entry = entry, en = en, ja = ja });
                    // Yields once per tag so embedding a large vocabulary is spread over frames
                    // and can be cancelled between tags.
                    await UniTask.Yield(token);
                }
            }
            _tagPromptVectors = vectors;
        }

        /// <summary>
        /// Runs until cancellation; a failed pass is logged and retried after 10 seconds instead of
        /// ending the loop.
        /// </summary>
        async UniTaskVoid IndexLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The store is flushed only when a pass pruned or upserted something, so idle
                    // passes do no disk writes.
                    bool changed = await IndexPassAsync(token);
                    if (changed)
                        _store.FlushNow();
                    OnIndexProgress.OnNext(Unit.Default);

                    // For You / Discover を更新。Match Live は OnLiveEmbeddingUpdated で扱う。
                    SafePush(_forYouProvider);
                    SafePush(_discoverProvider);

                    // The setting is clamped to 10 to 3600 seconds, so 5 becomes 10 and 7200
                    // becomes 3600; while no contents exist the loop polls every 5 seconds
                    // instead.
                    int intervalSec = Mathf.Clamp(SystemSettings.Values.semanticIndexIntervalSec, 10, 3600);
                    await UniTask.Delay(
                        _totalCount == 0 ? TimeSpan.FromSeconds(5) : TimeSpan.FromSeconds(intervalSec),
                        cancellationToken: token);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception e)
                {
                    Debug.LogWarning("[SemanticIndex] index pass failed: " + e.Message);
                    // The retry delay has its own cancellation catch because it runs outside the
                    // outer try.
                    try { await UniTask.Delay(TimeSpan.FromSeconds(10), cancellationToken: token); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }

        /// <summary>
        /// Returns whether any embedding was added or removed; auto tag rewrites alone do not
        /// count, because they are persisted to content JSON, not to the store.
        /// </summary>
        async UniTask<bool> IndexPassAsync(CancellationToken token)
        {
            _isIndexing = true;
            bool anyChanged = false;
            try
            {
                // メインスレッドで contents のスナップショットを作る
                List<PolymorphicContentData> snapshot = new List<PolymorphicContentData>();
                // Copying the values lets the loop await between items without iterating the live
                // contents dictionary across frames.
                var contents = _vfsManager?.VFS?.contents;
                if (contents != null)
                {
                    foreach (PolymorphicContentData c in contents.Values)
                    {
                        if (c != null)
                            snapshot.Add(c);
                    }
                }
                _totalCount = snapshot.Count;

                // 実体が消えたコンテンツの埋め込みを削除
                if (snapshot.Count > 0)
                {
                    HashSet<string> valid = new HashSet<string>(snapshot.Count);
                    foreach (PolymorphicContentData c in snapshot)
                    {
                        if (c != null && !string.IsNullOrEmpty(c.uniqueName))
                            valid.Add(c.uniqueName);
                    }
                    List<string> stale = null;
                    // Stale keys are collected first and removed afterwards so the store is not
                    // modified during its own enumeration; the list is only allocated if something
                    // is stale.
                    foreach (string key in _store.Keys)
                    {
                        if (!valid.Contains(key))
                            (stale ??= new List<string>()).Add(key);
                    }
                    if (stale != null)
                    {
                        foreach (string key in stale)
                            _store.Remove(key);
                        anyChanged = true;
                        Debug.Log($"[SemanticIndex] pruned {stale.Count} embeddings for deleted contents");
                    }
                }

                // Example: fingerprint "X" with no hash file gives applied null, so retagAll is
                // true; once "X" is recorded, later passes skip retagging until the vocabulary
                // changes.
                bool retagAll = _vocabFingerprint != null && _vocabFingerprint != _appliedVocabHash;
                int retagged = 0;
                if (retagAll)
                    Debug.Log("[SemanticIndex] tag vocabulary changed - recomputing autoTags for indexed contents");

                foreach (PolymorphicContentData content in snapshot)
                {
                    token.ThrowIfCancellationRequested();

                    // フレームが重いときは待機して負荷を逃がす
                    if (Time.smoothDeltaTime > 0.022f)
                        await UniTask.Delay(500, cancellationToken: token);

                    if (content == null || string.IsNullOrEmpty(content.uniqueName))
                        continue;

                    string thumbPath = ResolveThumbnailPath(content);
                    if (string.IsNullOrEmpty(thumbPath) || !System.IO.File.Exists(thumbPath))
                        continue;

                    // The thumbnail's last write time is the version stamp: rewriting a thumbnail
                    // changes it, so the item is embedded again.
                    long mtime = System.IO.File.GetLastWriteTimeUtc(thumbPath).Ticks;
                    if (_store.IsCurrent(content.uniqueName, mtime))
                    {
                        // Retagging reuses the cached vector, so a vocabulary change costs dot
                        // products only, not new image embeddings.
                        if (retagAll && _store.TryGet(content.uniqueName, out float[] cachedVec))
                        {
                            UpdateAutoTags(content, cachedVec);
                            // vocabulary 切替時のみ。64 件ごとに yield してメインスレッドを塞がない。
                            if ((++retagged & 0x3F) == 0)
                                await UniTask.Yield(token);
                        }
                        continue; // 埋め込みが最新
                    }

                    Texture2D tex = null;
                    try
                    {
                        byte[] bytes = System.IO.File.ReadAllBytes(thumbPath);
                        // A 2x2 placeholder that LoadImage resizes to the decoded image; the
                        // finally block destroys it even when a continue leaves the try.
                        tex = new Texture2D(2, 2);
                        if (!tex.LoadImage(bytes))
                            continue;

                        // A null or empty vector means nothing is stored or tagged for this item
                        // in this pass.
                        float[] vec = await _engine.EmbedImageAsync(tex);
                        if (vec == null || vec.Length == 0)
                            continue;

                        // The thumbnail's mtime is stored with the vector so later passes can tell
                        // whether it is still current.
                        _store.Upsert(content.uniqueName, vec, mtime);
                        anyChanged = true;
                        UpdateAutoTags(content, vec); // 詳細オーバーレイの "AI Tags"

                        // incremental で検索結果を反映
                        OnIndexProgress.OnNext(Unit.Default);
                    }
                    finally
                    {
                        if (tex != null)
                            Destroy(tex);
                    }

                    // 1 件埋め込むごとに次フレームへ
                    await UniTask.Yield(token);
                }

                // Reached only when the loop finishes without cancellation. The vocabulary is
                // recorded as applied only if tag vectors existed, because without them
                // UpdateAutoTags did nothing and the retag must run again.
                if (retagAll && _tagPromptVectors != null)
                    MarkVocabularyApplied();
            }
            finally
            {
                _isIndexing = false;
            }
            return anyChanged;
        }

        void MarkVocabularyApplied()
        {
            // full pass を完走したので、現在の vocabulary を applied として記録
            try
            {
                string dir = System.IO.Path.GetDirectoryName(AppliedVocabHashPath);
                if (!string.IsNullOrEmpty(dir))
                    System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(AppliedVocabHashPath, _vocabFingerprint);
                // Updated only after the write succeeds; if it fails, the next pass repeats the
                // retag.
                _appliedVocabHash = _vocabFingerprint;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SemanticIndex] failed to persist vocab hash: " + e.Message);
            }
        }

        /// <summary>
        /// Called for new embeddings and during retag passes; it writes to disk only when the
        /// chosen tag list actually differs.
        /// </summary>
        void UpdateAutoTags(PolymorphicContentData content, float[] imageVec)
        {
            if (_tagPromptVectors == null || _tagPromptVectors.Count == 0)
                return;

            // threshold を越える tag を en/ja 高い方のスコアで候補化し、
            // スコア降順で上位 N を保存する
            float threshold = _vocabulary != null ? _vocabulary.ScoreThreshold : 0.095f;

            List<ScoredItem> allCandidates = new List<ScoredItem>();
            foreach (TagPromptVectors tp in _tagPromptVectors)
            {
                // Entries without an English name are skipped because only English names are saved
                // as auto tags.
                if (tp.entry == null || string.IsNullOrEmpty(tp.entry.en))
                    continue;

                // Starting at negative infinity means a tag with neither vector can never pass the
                // threshold; otherwise the higher of the English and Japanese dot products is
                // used.
                float best = float.NegativeInfinity;
                if (tp.en != null) best = Math.Max(best, Dot(imageVec, tp.en));
                if (tp.ja != null) best = Math.Max(best, Dot(imageVec, tp.ja));

                if (best > threshold)
                {
                    allCandidates.Add(new ScoredItem
                    {
                        uniqueName = tp.entry.en, // content.autoTags は英語のみを保存する
                        score = best
                    });
                }
            }

            // Sorted by descending score, then at most AutoTagTopK (8) names are kept; with 12
            // passing tags the 8 best win, with 3 all 3 are kept.
            allCandidates.Sort((a, b) => b.score.CompareTo(a.score));
            List<string> winners = new List<string>();
            for (int i = 0; i < allCandidates.Count && i < AutoTagTopK; i++)
                winners.Add(allCandidates[i].uniqueName);

            if (TagsEqual(content.autoTags, winners))
                return; // 変化なし → disk を触らない

            content.autoTags = winners;
            PersistContentJson(content);
        }

        /// <summary>
        /// Compares in order, with null treated as an empty list: null versus an empty list is
        /// equal, but ["a","b"] versus ["b","a"] is not.
        /// </summary>
        static bool TagsEqual(List<string> a, List<string> b)
        {
            if (a == null) a = new List<string>();
            if (b == null) b = new List<string>();
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i] != b[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Serializes the whole content object to the cache folder as uniqueName plus ".json"; a
        /// failure is logged and swallowed so indexing continues with the in-memory tags.
        /// </summary>
        static void PersistContentJson(PolymorphicContentData content)
        {
            try
            {
                string dir = ContentPathManager.contentCacheFolder;
                string path = dir + content.uniqueName + ".json";
                string json = JsonUtility.ToJson(content);
                AtomicJsonFile.Write(path, json);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SemanticIndex] failed to persist autoTags for " + content.uniqueName + ": " + e.Message);
            }
        }

        /// <summary>
        /// Example: an empty thumbnailPath with uniqueName "abc" resolves to the thumbnail folder
        /// plus "abc.jpg"; a rooted path is returned as is.
        /// </summary>
        static string ResolveThumbnailPath(PolymorphicContentData content)
        {
            string p = content.thumbnailPath;
            if (string.IsNullOrEmpty(p))
                p = content.uniqueName + ".jpg";
            if (System.IO.Path.IsPathRooted(p))
                return p;
            return ContentPathManager.thumbnailFolder + p;
        }

        /// <summary>
        /// Null or length-mismatched vectors score 0 instead of throwing, so a vector of a
        /// different size cannot become a strong match.
        /// </summary>
        static float Dot(float[] a, float[] b)
        {
            if (a == null || b == null || a.Length != b.Length)
                return 0f;
            float s = 0f;
            for (int i = 0; i < a.Length; i++) s += a[i] * b[i];
            return s;
        }

        /// <summary>
        /// テキストクエリで横断検索する。cos が floor 以上・top-K 件を降順で返す。
        /// 最上位スコアの 65% 未満の結果は切り捨てる。
        /// </summary>
        public async UniTask<List<ScoredItem>> QueryTextAsync(string query, int k = 200, float floor = 0.05f)
        {
            // An unavailable engine or empty query returns an empty list rather than throwing.
            if (!IsAvailable || string.IsNullOrEmpty(query))
                return new List<ScoredItem>();
            try
            {
                float[] vec = await _engine.EmbedTextAsync(query);
                if (vec == null || vec.Length == 0)
                    return new List<ScoredItem>();
                // No exclusion set is passed, so every indexed item is a candidate.
                List<ScoredItem> results = _store.TopK(vec, k, floor, null);
                if (results.Count > 0)
                {
                    // Example: a top score of 0.30 gives a cutoff of 0.195; a top score of 0.06
                    // gives 0.039, so the floor of 0.05 applies instead.
                    float cutoff = Mathf.Max(floor, results[0].score * 0.65f);
                    results.RemoveAll(r => r.score < cutoff);
                }
                return results;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SemanticIndex] text query failed: " + e.Message);
                return new List<ScoredItem>();
            }
        }

        /// <summary>For You: 使用履歴から類似コンテンツを推薦する (disabled なら空リスト)</summary>
        public List<ScoredItem> RecommendForYou(int k = 64)
        {
            if (!SystemSettings.Values.semanticForYouEnabled)
                return new List<ScoredItem>();
            return SemanticRecommendations.ForYou(_store, _usage, k);
        }

        /// <summary>Discover Now: 最近の視聴傾向に近い、再生回数の少ないコンテンツを推薦する (disabled なら空リスト)</summary>
        public List<ScoredItem> RecommendDiscover(int k = 64)
        {
            if (!SystemSettings.Values.semanticDiscoverEnabled)
                return new List<ScoredItem>();
            return SemanticRecommendations.Discover(_store, _usage, k);
        }

        /// <summary>Match Live: 最新のライブ出力に近いコンテンツを推薦する (disabled なら空リスト)</summary>
        public List<ScoredItem> RecommendMatchLive(int k = 64)
        {
            if (!SystemSettings.Values.semanticMatchLiveEnabled)
                return new List<ScoredItem>();
            return SemanticRecommendations.MatchLive(_store, LiveEmbedding, k);
        }

        /// <summary>
        /// Looks up the current VFS entry, returning null for empty names or items no longer
        /// present, such as embeddings not pruned yet.
        /// </summary>
        public PolymorphicContentData ResolveContent(string uniqueName)
        {
            if (string.IsNullOrEmpty(uniqueName))
                return null;
            var contents = _vfsManager?.VFS?.contents;
            if (contents != null && contents.TryGetValue(uniqueName, out PolymorphicContentData content))
                return content;
            return null;
        }

        /// <summary>
        /// Replaces the stored vector and then notifies, so the Match Live push reads the new
        /// value.
        /// </summary>
        void OnLiveEmbeddingSample(float[] embedding)
        {
            LiveEmbedding = embedding;
            OnLiveEmbeddingUpdated.OnNext(Unit.Default);
        }

        /// <summary>
        /// Null providers or subjects are skipped and subscriber exceptions are swallowed, so one
        /// failing row cannot abort an index pass or settings change.
        /// </summary>
        void SafePush(RecommendationSourceProvider provider)
        {
            try { provider?.OnSourcesChanged?.OnNext(Unit.Default); }
            catch (Exception) { }
        }

        /// <summary>
        /// Cancels background work first, then flushes store and usage data before disposing the
        /// engine, each step guarded so one failure does not skip the rest.
        /// </summary>
        void OnDestroy()
        {
            try { _lifeCts?.Cancel(); } catch { }
            _lifeCts?.Dispose();
            _lifeCts = null;
            try { _store?.FlushNow(); } catch { }
            try { _usage?.FlushNow(); } catch { }
            try { _engine?.Dispose(); } catch { }
            _engine = null;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Precomputed text vectors for one vocabulary entry; either language vector may be null
        /// when that name is empty.
        /// </summary>
        struct TagPromptVectors
        {
            public TagEntry entry;
            public float[] en;
            public float[] ja;
        }
    }

    /// <summary>
    /// レコメンド計算 (For You / Discover Now / Match Live)。
    /// </summary>
    public static class SemanticRecommendations
    {
        /// <summary>
        /// For You: 頻度の高い履歴 N 件 (既定 10) を seed に TopK を和集合し
        /// スコア降順に並べる。seed と最近見たコンテンツは除外する。
        /// </summary>
        public static List<ScoredItem> ForYou(EmbeddingStore store, ContentUsageTracker usage, int k = 64)
        {
            // Returns empty without a store, indexed items or usage data.
            if (store == null || store.Count == 0 || usage == null)
                return new List<ScoredItem>();

            // 頻度上位を多めに取る。
            List<ScoredItem> frequent = usage.MostUsed(30);
            if (frequent == null || frequent.Count == 0)
                return new List<ScoredItem>();

            const int seedCount = 10;
            List<string> seedNames = new List<string>(seedCount);
            List<float[]> seedVectors = new List<float[]>(seedCount);
            // Walks the 30 most used items in order and keeps the first 10 that have stored
            // embeddings; items never indexed are skipped.
            for (int i = 0; i < frequent.Count && seedVectors.Count < seedCount; i++)
            {
                if (store.TryGet(frequent[i].uniqueName, out float[] v))
                {
                    seedNames.Add(frequent[i].uniqueName);
                    seedVectors.Add(v);
                }
            }
            if (seedVectors.Count == 0)
                return new List<ScoredItem>();

            // Excludes the seeds themselves plus the last 8 recent items.
            HashSet<string> exclude = BuildExcludeSet(seedNames, usage, 8);

            // 各 seed の TopK を和集合し、同一コンテンツは最大スコアを採用する
            Dictionary<string, float> merged = new Dictionary<string, float>(k * 2);
            // Each seed asks for 2k results above a 0.78 score floor so the merge still has enough
            // candidates after overlap between seeds.
            int sampling = k * 2;
            foreach (float[] v in seedVectors)
            {
                List<ScoredItem> topk = store.TopK(v, sampling, 0.78f, exclude);
                for (int i = 0; i < topk.Count; i++)
                {
                    ScoredItem item = topk[i];
                    // Example: if an item scores 0.80 for one seed and 0.85 for another, it keeps
                    // 0.85.
                    if (!merged.TryGetValue(item.uniqueName, out float prev) || item.score > prev)
                        merged[item.uniqueName] = item.score;
                }
            }

            if (merged.Count == 0)
                return new List<ScoredItem>();

            List<ScoredItem> result = new List<ScoredItem>(merged.Count);
            foreach (var kv in merged)
                result.Add(new ScoredItem { uniqueName = kv.Key, score = kv.Value });

            result.Sort((a, b) => b.score.CompareTo(a.score));
            // Trimmed to k after sorting, so the highest merged scores remain.
            if (result.Count > k)
                result.RemoveRange(k, result.Count - k);
            return result;
        }

        /// <summary>
        /// Discover Now: 直近の視聴傾向を代表ベクトルとし類似するが再生回数の少ない
        /// コンテンツ上位 k 件。直近3日以内に見たコンテンツは除外する。
        /// </summary>
        public static List<ScoredItem> Discover(EmbeddingStore store, ContentUsageTracker usage, int k = 64)
        {
            if (store == null || store.Count == 0 || usage == null)
                return new List<ScoredItem>();

            // The mean of up to 16 recent items; when none of them has an embedding, the most used
            // items act as the fallback context.
            float[] context = BuildRecentContextVector(store, usage, 16);
            if (context == null)
            {
                // recent が無いときは頻度上位をフォールバック
                List<ScoredItem> frequent = usage.MostUsed(10);
                context = BuildMeanVector(store, frequent);
            }
            if (context == null)
                return new List<ScoredItem>();

            // 直近3日以内に見たコンテンツ
            long recentCutoff = (DateTime.UtcNow - TimeSpan.FromDays(3)).Ticks;
            HashSet<string> exclude = new HashSet<string>();
            IReadOnlyList<string> recent = usage.Recent;
            if (recent != null)
            {
                foreach (string name in recent)
                {
                    long t = usage.GetLastUsedTicks(name);
                    // Items without a recorded time (0 ticks) are not excluded; only those used
                    // within the last three days are.
                    if (t > 0 && t >= recentCutoff)
                        exclude.Add(name);
                }
            }

            // Takes 4k candidates above a 0.75 floor because the play count discount below can
            // reorder them before trimming to k.
            List<ScoredItem> topk = store.TopK(context, k * 4, 0.75f, exclude);
            if (topk == null || topk.Count == 0)
                return new List<ScoredItem>();

            // 再生回数の少ないコンテンツを優先するため、
            // score を再生回数に応じて割り引く
            List<ScoredItem> scored = new List<ScoredItem>(topk.Count);
            foreach (ScoredItem item in topk)
            {
                int count = usage.GetCount(item.uniqueName);
                // Example: 0 plays keeps the full score, 1 play multiplies it by about 0.59 and 10
                // plays by about 0.29.
                float factor = 1f / (1f + Mathf.Log(1f + count));
                scored.Add(new ScoredItem
                {
                    uniqueName = item.uniqueName,
                    score = item.score * factor
                });
            }
            scored.Sort((a, b) => b.score.CompareTo(a.score));
            if (scored.Count > k)
                scored.RemoveRange(k, scored.Count - k);
            return scored;
        }

        /// <summary>Match Live: 最新のライブ出力ベクトルとの TopK</summary>
        public static List<ScoredItem> MatchLive(EmbeddingStore store, float[] liveVector, int k = 64)
        {
            if (store == null || store.Count == 0 || liveVector == null || liveVector.Length == 0)
                return new List<ScoredItem>();
            // Falls back to an empty list if TopK returns null.
            return store.TopK(liveVector, k, 0.72f, null) ?? new List<ScoredItem>();
        }

        /// <summary>recent (末尾 N 件) のベクトル平均を正規化して返す</summary>
        static float[] BuildRecentContextVector(EmbeddingStore store, ContentUsageTracker usage, int maxRecent)
        {
            IReadOnlyList<string> recent = usage.Recent;
            if (recent == null || recent.Count == 0)
                return null;

            // Example: with 20 recent items and maxRecent 16, indices 4 to 19 are used.
            int start = Math.Max(0, recent.Count - maxRecent);
            List<ScoredItem> seeds = new List<ScoredItem>(maxRecent);
            for (int i = start; i < recent.Count; i++)
                seeds.Add(new ScoredItem { uniqueName = recent[i], score = 1f });

            return BuildMeanVector(store, seeds);
        }

        /// <summary>items に含まれる埋め込みの平均を正規化して返す。1 件も無ければ null。</summary>
        static float[] BuildMeanVector(EmbeddingStore store, List<ScoredItem> items)
        {
            if (items == null || items.Count == 0)
                return null;

            float[] acc = null;
            int n = 0;
            foreach (ScoredItem item in items)
            {
                if (!store.TryGet(item.uniqueName, out float[] v))
                    continue;
                // The accumulator takes the length of the first stored vector; later vectors of
                // another length are skipped and not counted in n.
                if (acc == null)
                    acc = new float[v.Length];
                if (v.Length != acc.Length)
                    continue;
                for (int i = 0; i < acc.Length; i++)
                    acc[i] += v[i];
                n++;
            }
            if (acc == null || n == 0)
                return null;

            // 平均を取ったら単位正規化しないと TopK 内積のスケールが狂う
            float sq = 0f;
            for (int i = 0; i < acc.Length; i++)
            {
                acc[i] /= n;
                sq += acc[i] * acc[i];
            }
            float mag = Mathf.Sqrt(sq);
            // A near-zero mean, such as two opposite vectors cancelling out, returns null instead
            // of dividing by zero.
            if (mag < 1e-8f)
                return null;
            for (int i = 0; i < acc.Length; i++)
                acc[i] /= mag;
            return acc;
        }

        /// <summary>
        /// Combines the seed names with the last recentCount entries of the recent list, whose end
        /// holds the newest items.
        /// </summary>
        static HashSet<string> BuildExcludeSet(List<string> seedNames, ContentUsageTracker usage, int recentCount)
        {
            HashSet<string> exclude = new HashSet<string>();
            foreach (string name in seedNames)
                exclude.Add(name);
            IReadOnlyList<string> recent = usage.Recent;
            if (recent != null)
            {
                int start = Math.Max(0, recent.Count - recentCount);
                for (int i = start; i < recent.Count; i++)
                    exclude.Add(recent[i]);
            }
            return exclude;
        }
    }
}
