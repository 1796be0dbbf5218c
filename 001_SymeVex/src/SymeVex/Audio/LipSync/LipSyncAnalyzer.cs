/*
 * Builds a fingerprint database from media files and matches live input audio against it to find
 * which track is playing, at what position and at what speed. Analysis runs from AnalyzeFolder,
 * which collects files recursively on a thread-pool thread, through AnalyzeFiles, which skips
 * files the database marks up to date, to AnalyzeSingleFile, which extracts PCM at 32000 samples
 * per second, fingerprints every profile and adds the track. Listening runs from StartListening
 * into ListenLoop, which decimates LASP channel 0 into a ring buffer and, at each interval,
 * matches a snapshot on the thread pool and publishes the result through the reactive properties.
 * LoadDatabaseAsync replaces Database as a whole, so AnalyzeFiles waits on IsDbLoading before
 * adding tracks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UniRx;
using Lasp;
using SymeVex.Content;
using SymeVex.Content.FFmpeg;

namespace SymeVex.Audio.LipSync
{
    /// <summary>
    /// Main orchestrator for LipSync audio position estimation.
    /// Uses LASP for low-latency non-blocking audio processing.
    /// </summary>
    public class LipSyncAnalyzer : IDisposable
    {
        /// <summary>
        /// Realtime of the previous match result; together with the next two fields it is the
        /// reference point for estimating playback speed from consecutive matches.
        /// </summary>
        private float _lastMatchTime;
        private float _lastMatchPosition;
        private string _lastMatchTrack;        // ★ 同じトラックか判定用
        /// <summary>
        /// Fixed in the constructor and shared by LoadDatabaseAsync and SaveDatabaseAsync.
        /// </summary>
        private string _dbPath;
        /// <summary>
        /// Belongs to the current ListenLoop; StartListening replaces it and StopListening cancels
        /// it.
        /// </summary>
        private CancellationTokenSource _listenCts;
        /// <summary>
        /// Cancelled when a new batch starts or on Dispose, so the earlier AnalyzeFiles loop stops
        /// at its next file.
        /// </summary>
        private CancellationTokenSource _analysisCts;
        /// <summary>
        /// Set by ListenLoop once a device opens and cleared by StopListening.
        /// </summary>
        private Lasp.InputStream _inputStream;

        /// <summary>マッチングに使う書類版ID。空=全書類版（まとめて引く）</summary>
        public string MatchProfileId { get; set; }

        /// <summary>レベルメーターの値（直近のタップ窓のピーク振幅 0〜1 だが、レベルメーター用に少し減衰させて出す）</summary>
        public float InputLevel { get; private set; }

        /// <summary>
        /// Takes the largest absolute sample in the slice as the peak. A louder peak is shown at
        /// once, a quieter one is approached by 15% per call: level 0.8 with peak 0.2 gives 0.8 +
        /// (0.2 − 0.8) × 0.15 = 0.71. An empty slice gives peak 0, so the meter decays toward zero.
        /// </summary>
        private void UpdateInputLevel(Unity.Collections.NativeSlice<float> slice)
        {
            var peak = 0f;
            for (var i = 0; i < slice.Length; i++)
            {
                var a = Mathf.Abs(slice[i]);
                if (a > peak) peak = a;
            }
            // 上がるのは速く、下がるのはゆっくり（Mac の入力メーター風）
            InputLevel = peak > InputLevel ? peak : Mathf.Lerp(InputLevel, peak, 0.15f);
        }

        /// <summary>Current capture window in seconds used for matching</summary>
        public float CaptureWindowSeconds { get; set; } = 5.0f;

        /// <summary>Interval in seconds between match attempts</summary>
        public float MatchIntervalSeconds { get; set; } = 2.0f;

        /// <summary>The most recently matched track file path (empty until a match)</summary>
        public ReactiveProperty<string> MatchedTrackPath { get; } = new ReactiveProperty<string>("");

        /// <summary>The estimated playback position in seconds</summary>
        public ReactiveProperty<float> MatchedPosition { get; } = new ReactiveProperty<float>(0f);

        /// <summary>The estimated playback speed (1.0 = normal, 2.0 = double speed, etc.)</summary>
        public ReactiveProperty<float> MatchedSpeed { get; } = new ReactiveProperty<float>(1.0f);

        /// <summary>Confidence of the current match (0 when no match)</summary>
        public ReactiveProperty<float> MatchedConfidence { get; } = new ReactiveProperty<float>(0f);

        /// <summary>Whether a match is currently found</summary>
        public ReactiveProperty<bool> IsMatched { get; } = new ReactiveProperty<bool>(false);

        /// <summary>Whether the microphone is being listened to</summary>
        public ReactiveProperty<bool> IsListening { get; } = new ReactiveProperty<bool>(false);

        /// <summary>ヒットした指紋の書類版ID</summary>
        public ReactiveProperty<string> MatchedProfileId { get; } = new ReactiveProperty<string>("");

        /// <summary>Whether chroma refinement has been applied to the current match</summary>
        public ReactiveProperty<bool> ChromaRefined { get; } = new ReactiveProperty<bool>(false);

        /// <summary>Analysis progress (0.0 to 1.0)</summary>
        public ReactiveProperty<float> AnalysisProgress { get; } = new ReactiveProperty<float>(0f);

        /// <summary>Whether a batch analysis is in progress</summary>
        public ReactiveProperty<bool> IsAnalyzing { get; } = new ReactiveProperty<bool>(false);

        /// <summary>Current status message for the analysis</summary>
        public ReactiveProperty<string> AnalysisStatus { get; } = new ReactiveProperty<string>("");

        /// <summary>
        /// DB の読み込み中か。ここが true の間は解析を始めさせない
        /// </summary>
        public ReactiveProperty<bool> IsDbLoading { get; } = new ReactiveProperty<bool>(false);

        /// <summary>
        /// Full fingerprint database.
        /// </summary>
        public FingerprintDatabase Database { get; private set; }

        /// <summary>
        /// Database starts empty, so analysis and matching work before any load has run.
        /// </summary>
        public LipSyncAnalyzer(string dbPath = null)
        {
            _dbPath = dbPath ?? Path.Combine(
                Application.persistentDataPath, "LipSync", "fingerprints.json");
            Database = new FingerprintDatabase();
        }

        /// <summary>Load database from file (bg thread, non-blocking)</summary>
        public async UniTask LoadDatabaseAsync()
        {
            // Raised before the load starts so that an AnalyzeFiles call made meanwhile waits
            // instead of adding tracks to an instance about to be replaced.
            IsDbLoading.Value = true;
            try
            {
                // The thread-pool lambda reads this local rather than the field.
                var path = _dbPath;
                // The loaded instance replaces the reference wholesale; anything added to the old
                // instance is not carried over.
                Database = await UniTask.RunOnThreadPool(() =>
                    FingerprintDatabase.LoadFromFile(path));
            }
            finally
            {
                // Cleared in finally so a failed load does not leave AnalyzeFiles waiting forever.
                IsDbLoading.Value = false;
            }
        }

        /// <summary>Save database to file</summary>
        public UniTask SaveDatabaseAsync()
        {
            // Writes whichever instance Database refers to at the moment of the call.
            return Database.SaveToFileAsync(_dbPath);
        }

        /// <summary>
        /// Compared against the lowercased result of Path.GetExtension, which includes the leading
        /// dot.
        /// </summary>
        private static readonly string[] AudioOnlyExtensions = {
            ".mp3", ".wav", ".flac", ".ogg", ".m4a", ".aac"
        };

        /// <summary>解析の対象にする拡張子（音声＋動画）</summary>
        private static bool IsAnalyzableFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // "Song.MP3" becomes ".mp3" and matches; a path without an extension yields an empty
            // string and matches neither list.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return Array.IndexOf(AudioOnlyExtensions, ext) >= 0
                || Array.IndexOf(ContentClassifier.VideoExtensions, ext) >= 0;
        }

        /// <summary>
        /// 中のフォルダまで入って集める。
        /// リパースポイント（シンボリックリンク／ジャンクション）では枝に下りない。
        /// </summary>
        private static void CollectAnalyzableFiles(string folderPath, List<string> files)
        {
            // Each top-level call gets a fresh visited set; ordinal comparison treats paths that
            // differ only in letter case as different folders.
            CollectAnalyzableFiles(folderPath, files, new HashSet<string>(StringComparer.Ordinal));
        }

        private static void CollectAnalyzableFiles(
            string folderPath, List<string> files, HashSet<string> visited)
        {
            // GetFullPath は引数の不備で投げる。バックグラウンドのタスクが止まらないように、ここで受け止める
            try
            {
                // Resolving to a full path makes "a/../a" and "a" the same key, so a folder
                // reached twice is scanned only once.
                var canonical = Path.GetFullPath(folderPath);
                if (!visited.Add(canonical)) return;
            }
            catch (Exception e) when (e is ArgumentException
                || e is NotSupportedException || e is PathTooLongException)
            {
                Debug.LogWarning($"[LipSync] パスを解決できないので飛ばす: {folderPath}\n{e}");
                return;
            }

            try
            {
                // Only the folder's own files are enumerated here; depth comes from the recursion
                // below. If enumeration fails partway, files already added stay in the list and
                // the subfolders are not visited.
                foreach (var file in Directory.EnumerateFiles(folderPath))
                {
                    if (IsAnalyzableFile(file)) files.Add(file);
                }
            }
            // 読み取れないフォルダで全体が止まらないように受け止める
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
            {
                Debug.LogWarning($"[LipSync] 読み取れないフォルダを飛ばす: {folderPath}\n{e}");
                return;
            }

            string[] subDirs;
            try
            {
                // Subfolders are listed separately so a failure here still keeps this folder's
                // files.
                subDirs = Directory.GetDirectories(folderPath);
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
            {
                Debug.LogWarning($"[LipSync] サブフォルダを列挙できないので飛ばす: {folderPath}\n{e}");
                return;
            }

            foreach (var sub in subDirs)
            {
                // A folder whose attributes cannot be read is also reported as a reparse point and
                // skipped.
                if (IsReparsePoint(sub)) continue;   // 枝に下りない（循環の防止）
                CollectAnalyzableFiles(sub, files, visited);
            }
        }

        /// <summary>
        /// リパースポイント（シンボリックリンク／ジャンクション／マウントポイント等）か。
        /// （読めないフォルダは安全側でリパースポイント扱いにして枝に下りない）
        /// </summary>
        private static bool IsReparsePoint(string folderPath)
        {
            try
            {
                // Tests the ReparsePoint bit of the attribute mask.
                return (File.GetAttributes(folderPath) & FileAttributes.ReparsePoint) != 0;
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
            {
                Debug.LogWarning($"[LipSync] 属性を読めないフォルダを飛ばす: {folderPath}\n{e}");
                // Returning true makes the caller skip the folder rather than recurse into it.
                return true;
            }
        }

        /// <summary>
        /// ファイルの印（書き込み時刻）とサイズを取る。
        /// DB 側に同じファイルの印がほぼ同じで残っていたら、再解析を飛ばせる。
        /// </summary>
        private static bool TryGetFileStamp(string path, out long stampTicks, out long length)
        {
            // The outputs are zeroed first because AnalyzeSingleFile ignores the return value and
            // stores whatever is here.
            stampTicks = 0;
            length = 0;
            try
            {
                var info = new FileInfo(path);
                // A missing file returns false, so AnalyzeFiles analyzes it instead of skipping
                // it.
                if (!info.Exists) return false;
                stampTicks = info.LastWriteTimeUtc.Ticks;
                length = info.Length;
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning($"[LipSync] ファイルの印を取得できない: {path}\n{e}");
                return false;
            }
        }

        /// <summary>
        /// Analyze all audio/video files in a folder, generate fingerprints, and update the database.
        /// </summary>
        public async UniTask AnalyzeFolder(string folderPath, CancellationToken externalToken = default)
        {
            // A missing folder returns before IsAnalyzing or the status are touched.
            if (!Directory.Exists(folderPath))
            {
                Debug.LogWarning($"[LipSync] Folder not found: {folderPath}");
                return;
            }

            AnalysisStatus.Value = "Scanning folder...";

            // ★ フォルダの中まで入って集める（裏のスレッドで）
            var files = await UniTask.RunOnThreadPool(() =>
            {
                var collected = new List<string>();
                // The recursive walk does not observe the token, so a cancellation cannot stop it
                // once it is running.
                CollectAnalyzableFiles(folderPath, collected);
                return collected;
            }, cancellationToken: externalToken);

            // An empty result is reported by AnalyzeFiles.
            await AnalyzeFiles(files, externalToken);
        }

        /// <summary>
        /// 渡された一覧を解析する。
        /// 解析済みでファイルの印が同じ項目は飛ばす。
        /// </summary>
        private async UniTask AnalyzeFiles(IReadOnlyList<string> files, CancellationToken externalToken = default)
        {
            // Null and empty lists only set the status; IsAnalyzing and AnalysisProgress are left
            // as they were.
            if (files == null || files.Count == 0)
            {
                Debug.LogWarning("[LipSync] No media files to analyze.");
                AnalysisStatus.Value = "No media files found.";
                return;
            }

            // The wait takes no token, so it ends only when the load finishes.
            if (IsDbLoading.Value)
            {
                // DB の読み込みが終わるまで待つ（読み込みで追加分が上書きされないように）
                await UniTask.WaitUntil(() => !IsDbLoading.Value, cancellationToken: default);
            }

            // 前の解析が残っていたら止める。
            _analysisCts?.Cancel();
            // A fresh source per batch, so cancelling the previous batch does not affect this one.
            _analysisCts = new CancellationTokenSource();
            // Linked so that either the next batch, Dispose or the caller's token stops this loop.
            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_analysisCts.Token, externalToken);

            IsAnalyzing.Value = true;
            AnalysisProgress.Value = 0f;

            // Used only in the log line below.
            var profileCount = FingerprintProfile.PresetList.Count;
            Debug.Log($"[LipSync] Starting analysis of {files.Count} files × {profileCount} profiles + chroma...");

            int analyzed = 0, skipped = 0, failed = 0;

            try
            {
                for (int i = 0; i < files.Count; i++)
                {
                    // Cancellation is checked once per file; a file already in AnalyzeSingleFile
                    // is stopped only by that method's own token checks.
                    linkedCts.Token.ThrowIfCancellationRequested();

                    var filePath = files[i];
                    var fileName = Path.GetFileName(filePath);

                    // 再解析の要否を取る
                    if (TryGetFileStamp(filePath, out var stampTicks, out var stampLength)
                        && Database.IsUpToDate(filePath, stampTicks, stampLength))
                    {
                        skipped++;
                        // Skipped files still advance progress: with 10 files, skipping index 3
                        // sets 4/10 = 0.4.
                        AnalysisProgress.Value = (float)(i + 1) / files.Count;
                        continue;   // 解析もフレーム待ちも飛ばす
                    }

                    // The skipped count appears in the status only once at least one file has been
                    // skipped.
                    AnalysisStatus.Value = skipped > 0
                        ? $"Analyzing ({i + 1}/{files.Count}, {skipped} up to date): {fileName}"
                        : $"Analyzing ({i + 1}/{files.Count}): {fileName}";

                    Debug.Log($"[LipSync] Analyzing: {fileName}");

                    try
                    {
                        await AnalyzeSingleFile(filePath, linkedCts.Token);
                        analyzed++;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so the batch ends at once and the save below is
                        // not reached; tracks added so far remain only in memory.
                        throw;
                    }
                    catch (Exception e)
                    {
                        // 1本の音声ファイルが壊れていても、残りの解析は続ける
                        failed++;
                        // Only the message is logged and the loop moves to the next file.
                        Debug.LogWarning($"[LipSync] Failed to analyze {fileName}: {e.Message}");
                    }

                    // Progress counts files handled, analyzed or failed alike.
                    AnalysisProgress.Value = (float)(i + 1) / files.Count;
                    // Letting a frame pass between files gives the UI a chance to show the new
                    // status and progress.
                    await UniTask.Yield();
                }

                // 1本でも解析できたら保存する。
                if (analyzed > 0)
                {
                    // Saving happens once per batch and only when at least one file was analyzed;
                    // a batch where every file was skipped or failed writes nothing.
                    await SaveDatabaseAsync();
                }
            }
            finally
            {
                // Cleared in finally so cancellation or a save error still ends the busy state.
                IsAnalyzing.Value = false;
            }

            // The summary is reached only on normal completion; after cancellation the status
            // keeps its last "Analyzing" text.
            var failNote = failed > 0 ? $", {failed} failed" : "";
            AnalysisStatus.Value = $"Done. {analyzed} analyzed, {skipped} up to date{failNote}. DB: {Database.TrackCount} tracks.";
            Debug.Log($"[LipSync] Analysis complete. analyzed={analyzed} skipped={skipped} failed={failed} / {Database.TrackCount} tracks, {Database.TotalHashes} peak hashes, {Database.TotalChromaHashes} chroma hashes.");
        }

        /// <summary>
        /// Analyze a single audio/video file for all profiles.
        /// Extracts PCM, computes spectrogram, extracts peaks, generates hashes per profile, stores in DB.
        /// </summary>
        public async UniTask AnalyzeSingleFile(string filePath, CancellationToken token = default)
        {
            // The return value is ignored; if the stamp cannot be read, zero ticks and zero length
            // are stored with the track.
            TryGetFileStamp(filePath, out var stampTicks, out var stampLength);

            // Extract PCM via FFmpeg
            var samples = await SymeVex.Content.FFmpeg.FFmpegHelper.ExtractPcmFloat(filePath, 32000, token);
            // An empty extraction adds no track yet returns normally, so AnalyzeFiles counts the
            // file as analyzed.
            if (samples.Length == 0)
            {
                Debug.LogWarning($"[LipSync] No audio data in: {filePath}");
                return;
            }

            // Compute spectrogram + peaks + hashes for ALL profiles (bg thread)
            var result = await UniTask.RunOnThreadPool(() =>
                AudioFingerprinter.FingerprintAllProfiles(samples), cancellationToken: token);

            // Store all profiles' hashes in database
            float durationSeconds = samples.Length / 32000f;
            // Duration assumes the 32000 samples per second requested above: 9,600,000 samples
            // give 300 seconds.
            Database.AddTrack(filePath, durationSeconds, result.PeakHashesByProfile,
                result.ChromaHashes, stampTicks, stampLength);
        }

        /// <summary>
        /// Start listening to audio from the input device.
        /// Uses LASP input streams.
        /// </summary>
        public void StartListening(GameObject host, string deviceId = null)
        {
            // Stopping first cancels any earlier loop so only one loop fills the input fields at a
            // time.
            StopListening();
            _listenCts = new CancellationTokenSource();
            IsListening.Value = true;

            // Fire-and-forget; the loop catches and logs its own errors.
            ListenLoop(deviceId, _listenCts.Token).Forget();
        }

        /// <summary>Stop listening to audio</summary>
        public void StopListening()
        {
            // Cancelling makes the running loop exit at its next yield.
            _listenCts?.Cancel();
            _listenCts = null;
            IsListening.Value = false;
            // Only IsMatched is reset; track path, position, speed and confidence keep their last
            // values.
            IsMatched.Value = false;

            // ストリームの参照を手放す
            _inputStream = null;

            // 入力レベルも空に戻す
            InputLevel = 0f;
        }

        /// <summary>
        /// Main listening loop: continuously capture audio from LASP input and attempt matching.
        /// </summary>
        private async UniTaskVoid ListenLoop(string deviceId, CancellationToken token)
        {
            try
            {
                // 1. Get LASP input stream
                if (string.IsNullOrEmpty(deviceId))
                {
                    // A null or empty device id selects the default input device.
                    _inputStream = AudioSystem.GetDefaultInputStream();
                }
                else
                {
                    _inputStream = AudioSystem.GetInputStream(deviceId);
                }
                
                // On a missing or invalid stream the loop ends and IsListening is turned off.
                if (_inputStream == null || !_inputStream.IsValid)
                {
                    Debug.LogError("[LipSync] Failed to open LASP input stream.");
                    IsListening.Value = false;
                    return;
                }
                
                int nativeRate = _inputStream.SampleRate;
                int targetRate = 32000;
                // A 48000 Hz device gives a ratio of 1.5; a 44100 Hz device gives about 1.378.
                float downsampleRatio = (float)nativeRate / targetRate;
                
                // With the default 5 seconds the window holds 160000 samples.
                int captureSizeSamples = (int)(targetRate * CaptureWindowSeconds);

                // Ring buffer for capturing audio
                float[] ringBuffer = new float[captureSizeSamples];
                // Next slot to write; once the buffer has wrapped it also points at the oldest
                // sample.
                int ringWritePos = 0;
                // Stays true after the first wrap for the rest of this loop.
                bool ringBufferFull = false;

                // Accumulator state for resampling
                float resampleAccum = 0f;
                
                Debug.Log($"[LipSync] LASP stream opened: {nativeRate}Hz, downsample ratio: {downsampleRatio:F2}");

                // The first match is not attempted until a full interval has passed since the
                // stream opened.
                float lastMatchAttempt = Time.realtimeSinceStartup;

                while (!token.IsCancellationRequested)
                {
                    // 2. Get incoming audio data from LASP
                    var channelSlice = _inputStream.GetChannelDataSlice(0);
                    
                    // Update UI level meter
                    UpdateInputLevel(channelSlice);

                    // Each frame processes the slice LASP currently returns for channel 0 only.
                    if (channelSlice.Length > 0)
                    {
                        for (int i = 0; i < channelSlice.Length; i++)
                        {
                            // The accumulator counts input samples and keeps one each time it
                            // reaches the ratio. At 1.5 it goes 1 (drop), 2 (keep, 0.5), 1.5
                            // (keep, 0), 1 (drop) and so on, keeping 2 of every 3 samples, which
                            // turns 48000 into 32000 per second.
                            resampleAccum += 1f;
                            // 間引き（down-sampling）: その時点のサンプルをそのまま使う
                            if (resampleAccum >= downsampleRatio)
                            {
                                resampleAccum -= downsampleRatio;
                                
                                ringBuffer[ringWritePos] = channelSlice[i];
                                ringWritePos++;
                                
                                // Wrapping overwrites the oldest audio, so the buffer always holds
                                // the most recent window.
                                if (ringWritePos >= captureSizeSamples)
                                {
                                    ringWritePos = 0;
                                    ringBufferFull = true;
                                }
                            }
                        }
                    }

                    // 3. Periodic matching attempt
                    float now = Time.realtimeSinceStartup;
                    // Matching starts once more than half the window is filled: 80001 of 160000
                    // samples, just over 2.5 seconds.
                    bool hasEnoughData = ringBufferFull || ringWritePos > captureSizeSamples / 2;

                    if (now - lastMatchAttempt >= MatchIntervalSeconds && hasEnoughData)
                    {
                        lastMatchAttempt = now;

                        // Snapshot the ring buffer into a linear array
                        var snapshotTime = now;
                        // The snapshot is always the full window length; when the buffer has not
                        // wrapped, the part after the written samples stays zero.
                        var snapshot = new float[captureSizeSamples];
                        if (ringBufferFull)
                        {
                            // Unwraps oldest-first: with 160000 slots and the write position at
                            // 40000, slots 40000–159999 come first, then 0–39999.
                            int firstPart = captureSizeSamples - ringWritePos;
                            Array.Copy(ringBuffer, ringWritePos, snapshot, 0, firstPart);
                            Array.Copy(ringBuffer, 0, snapshot, firstPart, ringWritePos);
                        }
                        else
                        {
                            Array.Copy(ringBuffer, 0, snapshot, 0, ringWritePos);
                        }

                        // Run the expensive spectrogram+peak+hash+matching pipeline on bg thread
                        // MatchProfileId が空なら全書類版、指定があればその書類版だけで照合する
                        AudioFingerprinter.CombinedMatchResult? combined;
                        // An empty MatchProfileId fingerprints every profile in one pass;
                        // otherwise only the chosen profile's peaks are hashed.
                        if (string.IsNullOrEmpty(MatchProfileId))
                        {
                            // ★ 全書類版を1回の指紋抽出でやる
                            combined = await UniTask.RunOnThreadPool(() =>
                            {
                                // Fingerprinting and matching both run on the thread pool so the
                                // frame loop is not stalled.
                                var fp = AudioFingerprinter.FingerprintAllProfiles(snapshot);
                                return AudioFingerprinter.MatchCombined(fp, Database);
                            }, cancellationToken: token);
                        }
                        else
                        {
                            // 絞り込んだときは対象の書類版だけで取る
                            // （型の受け渡し：Dictionary<string, List<HashEntry>> に対象版を1つ詰めて渡す）
                            combined = await UniTask.RunOnThreadPool(() =>
                            {
                                var spec = AudioFingerprinter.ComputeSpectrogram(snapshot);
                                // MatchProfileId is read inside the lambda, so its value at the
                                // moment the thread-pool work runs is the one used.
                                var profile = FingerprintProfile.Get(MatchProfileId);
                                var peaks = AudioFingerprinter.ExtractPeaks(spec, profile);
                                var hashes = AudioFingerprinter.GenerateHashes(peaks, profile);
                                // Chroma hashes are always included, so matching still sees them
                                // when only one peak profile is hashed.
                                var chroma = ChromaFingerprinter.Fingerprint(spec, 32000, 4096);
                                // The single profile's hashes are wrapped in the same result shape
                                // FingerprintAllProfiles produces, so MatchCombined handles both
                                // paths alike.
                                var fp = new AudioFingerprinter.FullFingerprintResult
                                {
                                    PeakHashesByProfile = new Dictionary<string, List<AudioFingerprinter.HashEntry>>
                                    {
                                        { profile.Id, hashes }
                                    },
                                    ChromaHashes = chroma
                                };
                                return AudioFingerprinter.MatchCombined(fp, Database);
                            }, cancellationToken: token);
                        }
                        // Taken after the await, so the time spent matching is part of the
                        // position estimate.
                        var snapshotEndTime = Time.realtimeSinceStartup;
                        // Profiling math: estimate capture-to-result latency
                        float matchDuration = snapshotEndTime - snapshotTime;

                        if (combined.HasValue)
                        {
                            var res = combined.Value;
                            
                            // For a partly filled buffer the captured length is the written sample
                            // count at 32000 per second: 96000 samples give 3 seconds.
                            float captureDuration = ringBufferFull ? CaptureWindowSeconds : ringWritePos / 32000f;
                            // 捕捉結果時間（結果が来た時点の実時間）を足して返す
                            float resultPlaybackPos = res.TimeOffset + captureDuration + matchDuration;

                            MatchedTrackPath.Value = res.TrackPath;
                            MatchedPosition.Value = resultPlaybackPos;
                            MatchedConfidence.Value = res.Confidence;
                            MatchedProfileId.Value = res.ProfileId;
                            ChromaRefined.Value = res.ChromaRefined;
                            // Set after the other values, so a subscriber reacting to it sees the
                            // new track, position and confidence.
                            IsMatched.Value = true;

                            // Speed estimation:
                            // Only computed if: (1) same track as previous, (2) >0.5s since last match,
                            // (3) >0.1s position change. Otherwise MatchedSpeed keeps its last value (or default 1.0).
                            if (_lastMatchTrack == res.TrackPath && !string.IsNullOrEmpty(_lastMatchTrack))
                            {
                                // Speed is position change over real time between two results for
                                // the same track: 65.3 s at t=100.0 then 67.6 s at t=102.0 gives
                                // 2.3 / 2.0 = 1.15.
                                float timeDelta = snapshotEndTime - _lastMatchTime;
                                float posDelta = resultPlaybackPos - _lastMatchPosition;
                                // Results closer than half a second, or with under 0.1 seconds of
                                // movement, are too noisy and leave MatchedSpeed unchanged.
                                if (timeDelta > 0.5f && Mathf.Abs(posDelta) > 0.1f)
                                {
                                    float rawSpeed = posDelta / timeDelta;
                                    // Accept only a plausible playback range (0.5×–2.0×)
                                    if (rawSpeed > 0.5f && rawSpeed < 2.0f)
                                    {
                                        // A rate outside the accepted range also keeps the
                                        // previous speed rather than resetting it to 1.0.
                                        MatchedSpeed.Value = rawSpeed;
                                    }
                                }
                            }
                            // The reference point is updated on every match, even when no speed
                            // was computed.
                            _lastMatchTime = snapshotEndTime;
                            _lastMatchPosition = resultPlaybackPos;
                            _lastMatchTrack = res.TrackPath;
                            
                            // Only the log text depends on whether chroma refined the match.
                            string matchType = res.ChromaRefined 
                                ? $"CHROMA(pr:{res.ChromaPeakRatio:F1})" 
                                : "PEAK";
                            Debug.Log($"[LipSync] Match [{res.ProfileId}|{matchType}]: {Path.GetFileName(res.TrackPath)} @ {resultPlaybackPos:F1}s (peakN:{res.PeakMatchCount} chromaN:{res.ChromaMatchCount} conf:{res.Confidence:F2})");
                        }
                        else
                        {
                            // Track path, position and speed keep their last values when no match
                            // is found.
                            IsMatched.Value = false;
                            MatchedConfidence.Value = 0f;
                            MatchedProfileId.Value = "";
                            ChromaRefined.Value = false;
                            // Clearing the last track means the next match cannot compute speed
                            // against a stale result.
                            _lastMatchTrack = null;
                        }
                    }

                    // Passing the token makes the yield throw on cancellation, which the empty
                    // catch below treats as a normal stop.
                    await UniTask.Yield(token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                // Any other error ends the loop but leaves IsListening as it was.
                Debug.LogError($"[LipSync] Listen error: {e.Message}\n{e.StackTrace}");
            }
            finally
            {
                // A cancelled loop leaves the field alone: StopListening has already cleared it,
                // or a newer loop now owns it.
                if (!token.IsCancellationRequested) _inputStream = null;
                // Logged on every exit, whether cancelled, failed or ended because the stream was
                // invalid.
                Debug.Log("[LipSync] Listening stopped.");
            }
        }

        /// <summary>
        /// Stops listening and cancels any running analysis batch; the analysis batch ends at its
        /// next check.
        /// </summary>
        public void Dispose()
        {
            StopListening();
            _analysisCts?.Cancel();
        }
    }
}
