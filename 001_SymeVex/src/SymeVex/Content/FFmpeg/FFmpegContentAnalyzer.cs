/*
 * Runs FFmpeg over a set of video files to read codec, size, duration and frame rate, writes one
 * JPEG thumbnail per file and builds a typed content record. Callers queue files or directories
 * with the Add methods and then await StartAnalysis. That method expands the directories, removes
 * duplicates, resets the counters and analyzes files in parallel up to MaxConcurrency. Each file
 * that is not cancelled ends either as a record in _results or as an AnalysisError in _errors,
 * read back through GetSuccessResults and GetErrors; Clear empties everything for reuse.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Cysharp.Threading.Tasks;

namespace SymeVex.Content.FFmpeg
{
    /// <summary>
    /// コンテンツ一括解析
    /// FFmpegを使用してディレクトリ内の映像ファイルからサムネイル取得とJSON生成を実行
    /// </summary>
    public class FFmpegContentAnalyzer
    {
        // 対応拡張子
        private static readonly string[] SupportedExtensions = new string[]
        {
            ".mp4", ".mov", ".avi", ".mkv", ".webm", ".flv", ".wmv", ".m4v", ".mpg", ".mpeg"
        };

        // 並列処理数
        public int MaxConcurrency { get; set; } = FFmpegHelper.MaxParallelProcesses;

        // タイムアウト秒数
        public int TimeoutSeconds { get; set; } = 30;

        // サムネイル縮小比率
        public float ThumbnailScale { get; set; } = 0.1f;

        // 進捗通知イベント
        public event Action<AnalysisProgress> OnProgressUpdated;

        // 内部状態
        private int _totalFiles;
        private int _processedFiles;
        private int _successCount;
        private int _failedCount;
        /// <summary>
        /// This group name is forced onto every record; when it is null or empty, each file is
        /// grouped under its parent folder name.
        /// </summary>
        private string _targetFolderName;

        // 処理キュー
        private ConcurrentQueue<string> _directoryQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Holds individually added files and, once StartAnalysis runs, also the files found in
        /// queued directories.
        /// </summary>
        private List<string> _fileList = new List<string>();

        // 結果格納
        private ConcurrentBag<PolymorphicContentData> _results = new ConcurrentBag<PolymorphicContentData>();
        /// <summary>
        /// Both bags are filled from parallel tasks and keep no order, so results and errors do not
        /// come back in file order.
        /// </summary>
        private ConcurrentBag<AnalysisError> _errors = new ConcurrentBag<AnalysisError>();

        /// <summary>
        /// ターゲットフォルダ名を設定
        /// </summary>
        public void SetTargetFolder(string folderName)
        {
            _targetFolderName = folderName;
        }

        /// <summary>
        /// 解析対象ディレクトリを追加
        /// </summary>
        public void AddDirectory(string directoryPath)
        {
            // Missing directories are ignored without a message; existing ones are only scanned
            // when StartAnalysis runs.
            if (Directory.Exists(directoryPath))
            {
                _directoryQueue.Enqueue(directoryPath);
            }
        }

        /// <summary>
        /// 複数のディレクトリを一括追加
        /// </summary>
        public void AddDirectories(List<string> directoryPaths)
        {
            foreach (var dir in directoryPaths)
            {
                AddDirectory(dir);
            }
        }

        /// <summary>
        /// 個別ファイルを追加
        /// </summary>
        public void AddFile(string filePath)
        {
            // Nonexistent or unsupported files are dropped silently, so they show up neither as
            // results nor as errors.
            if (File.Exists(filePath) && IsSupportedFile(filePath))
            {
                _fileList.Add(filePath);
            }
        }

        /// <summary>
        /// 複数ファイルを一括追加
        /// </summary>
        public void AddFiles(IEnumerable<string> filePaths)
        {
            foreach (var file in filePaths)
            {
                AddFile(file);
            }
        }

        /// <summary>
        /// ファイルが対応形式かどうか
        /// </summary>
        public static bool IsSupportedFile(string filePath)
        {
            // Case-insensitive on the extension only, so "A.MOV" passes; the file's content is not
            // inspected.
            var extension = Path.GetExtension(filePath).ToLower();
            return SupportedExtensions.Contains(extension);
        }

        /// <summary>
        /// 対応拡張子一覧を取得
        /// </summary>
        public static string[] GetSupportedExtensions()
        {
            return SupportedExtensions;
        }

        /// <summary>
        /// 解析実行
        /// </summary>
        public async UniTask StartAnalysis(CancellationToken token, string thumbnailOutputDir)
        {
            // The thumbnail folder is created first so GenerateThumbnail can write into it;
            // CreateDirectory does nothing if the folder exists.
            Directory.CreateDirectory(thumbnailOutputDir);

            // ディレクトリからファイル一覧を収集
            CollectFilesFromDirectories();

            // 重複除去
            _fileList = _fileList.Distinct().ToList();
            // Counters restart on each run, but _results and _errors do not, so results from
            // earlier runs stay unless Clear is called.
            _totalFiles = _fileList.Count;
            _processedFiles = 0;
            _successCount = 0;
            _failedCount = 0;

            // With no files the method returns at once, and no progress event is raised.
            if (_totalFiles == 0)
            {
                return;
            }

            // セマフォで並列数制御
            var semaphore = new SemaphoreSlim(MaxConcurrency);
            var tasks = _fileList.Select(async (filePath) =>
            {
                // The wait is outside the try, so a wait cancelled by token releases nothing, and
                // its OperationCanceledException ends StartAnalysis through WhenAll.
                await semaphore.WaitAsync(token);
                try
                {
                    await AnalyzeFile(filePath, thumbnailOutputDir, token);
                }
                finally
                {
                    semaphore.Release();
                }
            });

            await UniTask.WhenAll(tasks);
        }

        /// <summary>
        /// 成功した結果を取得
        /// </summary>
        public List<PolymorphicContentData> GetSuccessResults()
        {
            // Returns a snapshot copy; call it after StartAnalysis completes to see every file.
            return _results.ToList();
        }

        /// <summary>
        /// エラー一覧を取得
        /// </summary>
        public List<AnalysisError> GetErrors()
        {
            return _errors.ToList();
        }

        /// <summary>
        /// 内部状態をリセット
        /// </summary>
        public void Clear()
        {
            // The queue and bags are replaced rather than emptied, and the target folder name is
            // kept.
            _directoryQueue = new ConcurrentQueue<string>();
            _fileList.Clear();
            _results = new ConcurrentBag<PolymorphicContentData>();
            _errors = new ConcurrentBag<AnalysisError>();
            _totalFiles = 0;
            _processedFiles = 0;
            _successCount = 0;
            _failedCount = 0;
        }

        /// <summary>
        /// ディレクトリからファイル一覧を収集
        /// </summary>
        private void CollectFilesFromDirectories()
        {
            // Drains the queue, so each added directory is scanned once per StartAnalysis call.
            while (_directoryQueue.TryDequeue(out var directory))
            {
                foreach (var extension in SupportedExtensions)
                {
                    try
                    {
                        // One recursive search runs per extension pattern, so a directory is
                        // walked ten times, and a failure logs and moves on to the next pattern.
                        // Paths found here skip the File.Exists and IsSupportedFile checks that
                        // AddFile applies.
                        var files = Directory.GetFiles(directory, "*" + extension, SearchOption.AllDirectories);
                        _fileList.AddRange(files);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"[FFmpegContentAnalyzer] Failed to read directory {directory}: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// 単一ファイルの解析実行
        /// 注意: 半分のフレーム取得がサムネイル取得も兼ねる
        /// </summary>
        private async UniTask AnalyzeFile(string filePath, string thumbnailOutputDir, CancellationToken token)
        {
            try
            {
                // バックグラウンドスレッドで実行
                await UniTask.SwitchToThreadPool();

                // 映像情報取得
                var videoInfo = await FFmpegHelper.GetVideoInfo(filePath, token, TimeoutSeconds);

                // A zero width or height becomes an error for this file, so no record with an
                // unusable size is made.
                if (videoInfo.Width == 0 || videoInfo.Height == 0)
                {
                    throw new Exception($"Invalid video dimensions: {videoInfo.Width}x{videoInfo.Height}");
                }

                // 種別判定
                var contentType = ContentClassifier.ContentTypeFromCodec(videoInfo.CodecName, filePath);

                // サムネイル取得時間と半分のフレーム取得 (同一取得)
                var thumbnailTimeMs = videoInfo.DurationMs / 2;
                // Example: DurationMs 10000 at 30 fps gives thumbnailTimeMs 5000 and frame 150,
                // and that same middle frame is stored as thumFrame in the record.
                var thumbnailFrameNumber = (int)(thumbnailTimeMs / 1000.0 * videoInfo.Fps);

                // サムネイル解像度
                var thumbWidth = (int)(videoInfo.Width * ThumbnailScale);
                var thumbHeight = (int)(videoInfo.Height * ThumbnailScale);
                // Scaling 1920x1080 by 0.1 gives 192x108; 200x100 gives 20x10, which becomes
                // 32x32, so small sources lose their aspect ratio.
                if (thumbWidth < 32) thumbWidth = 32;
                if (thumbHeight < 32) thumbHeight = 32;

                // The thumbnail is named after the file's unique name, the same name the record's
                // uniqueName gets.
                var thumbnailFileName = PathToUniqueStr.ToUnique(filePath) + ".jpg";
                var thumbnailPath = Path.Combine(thumbnailOutputDir, thumbnailFileName);

                // An OperationCanceledException is not caught by the handler below and goes on to
                // the outer one.
                try
                {
                    await FFmpegHelper.GenerateThumbnail(
                        filePath,
                        thumbnailPath,
                        thumbnailTimeMs,
                        thumbWidth,
                        thumbHeight,
                        token,
                        TimeoutSeconds
                    );
                }
                catch (Exception thumbEx) when (!(thumbEx is OperationCanceledException))
                {
                    // 重要: サムネ失敗で本体を失わない。
                    // サムネ生成に失敗してもコンテンツ本体は必ず登録する。
                    Debug.LogError($"[ContentAnalyzer] サムネ生成に失敗（コンテンツ登録は続行）: {filePath}\n{thumbEx}");
                }

                // ポリモーフィック型のJSONデータ生成（サムネ生成失敗でも登録する）
                var data = CreateContentData(
                    filePath,
                    contentType,
                    videoInfo.CodecName,
                    videoInfo.Width,
                    videoInfo.Height,
                    videoInfo.DurationMs,
                    videoInfo.Fps,
                    thumbnailFrameNumber,
                    thumbnailFileName
                );

                // The record and success count are added only after every FFmpeg step has
                // returned.
                _results.Add(data);
                Interlocked.Increment(ref _successCount);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException && token.IsCancellationRequested))
            {
                // Cancellation is left out only while token is cancelled; any other
                // OperationCanceledException is recorded here as an error like other failures.
                _errors.Add(new AnalysisError
                {
                    FilePath = filePath,
                    ErrorMessage = ex.Message
                });
                Interlocked.Increment(ref _failedCount);
            }
            finally
            {
                // Runs for success, error and cancellation alike, so every file that entered this
                // method is counted once.
                Interlocked.Increment(ref _processedFiles);

                // Counter values are read at this moment, from whatever thread the method is
                // running on after its switch to the thread pool.
                OnProgressUpdated?.Invoke(new AnalysisProgress
                {
                    TotalFiles = _totalFiles,
                    ProcessedFiles = _processedFiles,
                    SuccessCount = _successCount,
                    FailedCount = _failedCount,
                    CurrentFile = Path.GetFileName(filePath)
                });
            }
        }

        /// <summary>
        /// ベースクラスを作成
        /// </summary>
        private PolymorphicContentData CreateContentData(
            string filePath,
            ContentType contentType,
            string codecName,
            int width,
            int height,
            long durationMs,
            float fps,
            int thumFrame,
            string thumbnailFileName)
        {
            // Example: "D:/show/loops/a.mp4" with no target folder gets the group "loops".
            var groupName = string.IsNullOrEmpty(_targetFolderName)
                ? Path.GetFileName(Path.GetDirectoryName(filePath))
                : _targetFolderName;

            var fileName = Path.GetFileName(Path.GetDirectoryName(filePath));
            // This is the same unique name the thumbnail file was named after, which keeps the
            // record and its thumbnail linked.
            var unique = PathToUniqueStr.ToUnique(filePath);

            // マルチバイト文字検出
            bool hasMultibyteName = filePath.Any(c => c > 127);

            // ポリモーフィック型を明示的に指定
            PolymorphicContentData data;

            // Video and Hap get their own classes; every other type becomes a VLCContent, while
            // contentType keeps the value that was passed in.
            switch (contentType)
            {
                case ContentType.Video:
                    var videoContent = new VideoContent();
                    videoContent.filePath = filePath;
                    videoContent.thumFrame = thumFrame;
                    videoContent.codecName = codecName;
                    videoContent.width = width;
                    videoContent.height = height;
                    videoContent.durationMs = durationMs;
                    videoContent.fps = fps;
                    videoContent.isCrossfade = false;
                    videoContent.beat = 4;
                    data = videoContent;
                    break;

                case ContentType.Hap:
                    var hapContent = new HapContent();
                    hapContent.filePath = filePath;
                    hapContent.thumFrame = thumFrame;
                    hapContent.codecName = codecName;
                    hapContent.width = width;
                    hapContent.height = height;
                    hapContent.durationMs = durationMs;
                    hapContent.fps = fps;
                    hapContent.isCrossfade = false;
                    hapContent.beat = 4;
                    data = hapContent;
                    break;

                default:
                    var vlcContent = new VLCContent();
                    vlcContent.filePath = filePath;
                    vlcContent.thumFrame = thumFrame;
                    vlcContent.codecName = codecName;
                    vlcContent.width = width;
                    vlcContent.height = height;
                    vlcContent.durationMs = durationMs;
                    vlcContent.fps = fps;
                    vlcContent.isCrossfade = false;
                    vlcContent.beat = 4;
                    data = vlcContent;
                    break;
            }

            // 共通フィールド
            data.uniqueName = unique;
            data.contentType = contentType;
            // 種別分類再評価済み目印
            data.classifierVersion = 2;
            data.groupName = groupName;
            data.thumbnailPath = thumbnailFileName;
            // Set when any character in the full path is above 127, folder names included, not
            // only the file name.
            data.hasMultibyteName = hasMultibyteName;

            return data;
        }
    }
}
