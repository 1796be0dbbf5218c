/*
 * Imports dropped files and folders as content. Paths are expanded into supported files and split
 * into video, image and shader lists; each list gets its own task, and all the tasks are awaited
 * together. Videos go through FFmpegContentAnalyzer, images are registered directly as
 * ImageContent, and shaders get a thumbnail from ShaderThumbnailFactory on the main thread. Every
 * kind writes its content JSON into ContentPathManager.contentCacheFolder through SaveJsonAsync,
 * which lets one write run at a time per processor, and skips the write when IsAlreadyCached
 * reports a usable file. All outcomes are gathered in one DroppedContentProcessResult that goes
 * back to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Cysharp.Threading.Tasks;
using SymeVex.Content;
using SymeVex.Content.FFmpeg;

namespace SymeVex.Content.FFmpeg
{
    /// <summary>
    /// ドロップされたコンテンツを処理
    /// AVファイル → FFmpeg解析、 画像ファイル → ポリモーフィック型JSON生成 + メモリキャッシュ登録
    /// </summary>
    public class DroppedContentProcessor
    {
        // 対応拡張子（画像はUnity標準の読み込みが推奨）
        private static readonly string[] ImageExtensions = new[] { ".png", ".jpg", ".jpeg" };
        private static readonly string[] ShaderExtensions = new[] { ".hlsl" };
        /// <summary>
        /// Upper bound on images in progress in ProcessImagesAsync; each one only builds an object
        /// and may write one JSON file.
        /// </summary>
        private const int ImageConcurrency = 20;

        private readonly ContentDataStorage contentDataStorage;
        private readonly ShaderThumbnailFactory shaderThumbnailFactory;

        // サムネイル縮小比率
        public float ThumbnailScale { get; set; } = 0.1f;

        // 並列処理数
        public int MaxConcurrency { get; set; } = FFmpegHelper.MaxParallelProcesses;

        // 進捗通知
        public event Action<ProcessingProgress> OnProgressUpdated;

        // JSON書き込みの直列化（複数フォルダ並行取り込み時の同時書き込み防止）
        private readonly SemaphoreSlim jsonWriteSemaphore = new SemaphoreSlim(1, 1);

        public DroppedContentProcessor(ContentDataStorage contentDataStorage, ShaderThumbnailFactory shaderThumbnailFactory)
        {
            this.contentDataStorage = contentDataStorage;
            this.shaderThumbnailFactory = shaderThumbnailFactory;
        }

        /// <summary>
        /// ドロップされたパスを処理
        /// </summary>
        public async UniTask<DroppedContentProcessResult> ProcessAsync(string[] paths, string folderName = null, CancellationToken token = default)
        {
            // The result is built even when nothing is found, so callers always get a non-null
            // object; its TargetFolder is null when no folder name was given.
            var result = new DroppedContentProcessResult(folderName);
            var allFiles = CollectFiles(paths);

            if (allFiles.Count == 0)
            {
                Debug.Log("[DroppedContentProcessor] No valid files");
                return result;
            }

            Debug.Log($"[DroppedContentProcessor] Processing {allFiles.Count} files");

            // ファイルを種別ごとに分類
            var videoFiles = new List<string>();
            var imageFiles = new List<string>();
            var shaderFiles = new List<string>();

            ClassifyFiles(allFiles, videoFiles, imageFiles, shaderFiles);

            // Only non-empty kinds get a task. CollectFiles kept only files passing the same three
            // tests that ClassifyFiles uses, so at least one task is always added here.
            var tasks = new List<UniTask>();

            if (videoFiles.Count > 0)
            {
                tasks.Add(ProcessVideosAsync(videoFiles, folderName, result, token));
            }

            if (imageFiles.Count > 0)
            {
                tasks.Add(ProcessImagesAsync(imageFiles, folderName, result, token));
            }

            if (shaderFiles.Count > 0)
            {
                tasks.Add(ProcessShadersAsync(shaderFiles, folderName, result, token));
            }

            // The kinds run concurrently. The video task logs and swallows its own exceptions,
            // while exceptions escaping the image or shader task come out of WhenAll.
            await UniTask.WhenAll(tasks);

            // Work inside the tasks switches threads, so control returns to Unity's main thread
            // before the result is handed back.
            await UniTask.SwitchToMainThread();
            Debug.Log($"[DroppedContentProcessor] Completed");

            return result;
        }

        /// <summary>
        /// ファイルパスを収集（フォルダの場合は再帰的に取得）
        /// </summary>
        private List<string> CollectFiles(string[] paths)
        {
            var files = new List<string>();

            foreach (var path in paths)
            {
                // A folder contributes every supported file beneath it. A plain path is kept only
                // if the file exists and has a supported extension; any other path is dropped
                // without a message.
                if (Directory.Exists(path))
                {
                    files.AddRange(GetFilesRecursive(path));
                }
                else if (File.Exists(path) && IsSupportedFile(path))
                {
                    files.Add(path);
                }
            }

            // Distinct compares exact strings, so a file reached directly and also through its
            // folder collapses to one entry only when both spellings match.
            return files.Distinct().ToList();
        }

        /// <summary>
        /// ディレクトリを再帰的にスキャン
        /// </summary>
        private List<string> GetFilesRecursive(string directory)
        {
            var files = new List<string>();

            try
            {
                // If GetFiles throws, nothing from this directory is kept, and the warning below
                // is the only trace.
                foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
                {
                    if (IsSupportedFile(file))
                    {
                        files.Add(file);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[DroppedContentProcessor] Error reading {directory}: {ex.Message}");
            }

            return files;
        }

        /// <summary>
        /// 対応形式かチェック
        /// </summary>
        private bool IsSupportedFile(string path)
        {
            // Extensions are lowercased first, so "clip.MP4" and "clip.mp4" match alike; a file
            // with no extension yields an empty string and matches none.
            var ext = Path.GetExtension(path).ToLower();
            return FFmpegContentAnalyzer.IsSupportedFile(path) || 
                   ImageExtensions.Contains(ext) || 
                   ShaderExtensions.Contains(ext);
        }

        /// <summary>
        /// ファイルを種別ごとに分類
        /// </summary>
        private void ClassifyFiles(
            List<string> files, 
            List<string> videoFiles, 
            List<string> imageFiles,
            List<string> shaderFiles)
        {
            foreach (var file in files)
            {
                var ext = Path.GetExtension(file).ToLower();
                if (FFmpegContentAnalyzer.IsSupportedFile(file))
                {
                    videoFiles.Add(file);
                }
                else if (ImageExtensions.Contains(ext))
                {
                    imageFiles.Add(file);
                }
                else if (ShaderExtensions.Contains(ext))
                {
                    shaderFiles.Add(file);
                }
            }
        }

        /// <summary>
        /// 動画ファイルを処理（ポリモーフィック型対応）
        /// </summary>
        private async UniTask ProcessVideosAsync(
            List<string> files, 
            string targetFolderName, 
            DroppedContentProcessResult importResult,
            CancellationToken token)
        {
            try
            {
                Debug.Log($"[DroppedContentProcessor] ProcessVideosAsync: {files.Count} files, targetFolder: {targetFolderName}");

                // 先に「取り込んだファイル名一覧」を記録（登録失敗の検知に使う）
                foreach (var file in files)
                {
                    // Unique names come from PathToUniqueStr.ToUnique, the same key the analyzer
                    // gives each record, so these entries line up with the produced contents
                    // recorded later.
                    importResult.RecordImported(PathToUniqueStr.ToUnique(file));
                }

                // A fresh analyzer is made for each drop, so no results from earlier drops mix in;
                // its per-file timeout is fixed at 30 seconds here.
                var analyzer = new FFmpegContentAnalyzer
                {
                    MaxConcurrency = MaxConcurrency,
                    ThumbnailScale = ThumbnailScale,
                    TimeoutSeconds = 30
                };

                // Without a folder name, the analyzer groups each file under its parent folder
                // name.
                if (!string.IsNullOrEmpty(targetFolderName))
                {
                    analyzer.SetTargetFolder(targetFolderName);
                }

                // The analyzer raises this from its per-file work after switching to the thread
                // pool, so handlers of OnProgressUpdated may run on a worker thread.
                analyzer.OnProgressUpdated += (progress) =>
                {
                    OnProgressUpdated?.Invoke(new ProcessingProgress
                    {
                        Type = "Video",
                        Current = progress.ProcessedFiles,
                        Total = progress.TotalFiles,
                        CurrentFile = progress.CurrentFile
                    });
                };

                // AddFiles checks existence and extension again, so files deleted since collection
                // are skipped without an error entry.
                analyzer.AddFiles(files);

                Debug.Log($"[DroppedContentProcessor] Thumbnail output dir: {ContentPathManager.thumbnailFolder}");
                // Thumbnails go to ContentPathManager.thumbnailFolder, while the content JSON goes
                // to contentCacheFolder below.
                await analyzer.StartAnalysis(token, ContentPathManager.thumbnailFolder);

                var results = analyzer.GetSuccessResults();
                var errors = analyzer.GetErrors();

                Debug.Log($"[DroppedContentProcessor] Results: {results.Count}, Errors: {errors.Count}");
                foreach (var error in errors)
                {
                    Debug.LogError($"[DroppedContentProcessor] Error: {error.FilePath} - {error.ErrorMessage}");
                }

                foreach (var content in results)
                {
                    Debug.Log($"[DroppedContentProcessor] Content: {content.uniqueName}, group: {content.groupName}, thumb: {content.thumbnailPath}");
                    // 登録成功のみ記録する（これが取り込み成功件数になる）
                    importResult.RecordProduced(content);

                    // 既存ファイルを上書きしない（再解析で情報が消えることを防ぐ）
                    if (!IsAlreadyCached(content.uniqueName, content.contentType))
                    {
                        // This is the same path SaveJsonAsync builds; it is computed here only for
                        // the log line.
                        var jsonPath = ContentPathManager.contentCacheFolder + content.uniqueName + ".json";
                        Debug.Log($"[DroppedContentProcessor] Saving to: {jsonPath}");
                        // Awaited inside the loop, so video JSON files are written one after
                        // another in results order.
                        await SaveJsonAsync(content);
                    }
                    else
                    {
                        // 既にキャッシュにある場合はスキップ（取り込み済みカウントとは別）
                        importResult.RecordAlreadyCached();
                        Debug.Log($"[DroppedContentProcessor] Already cached: {content.uniqueName}");
                    }
                }

                Debug.Log($"[DroppedContentProcessor] Videos: {results.Count} processed");
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so a video failure, including cancellation, leaves the
                // result with whatever was recorded before it.
                Debug.LogError($"[DroppedContentProcessor] Video error: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// 画像ファイルを処理（ポリモーフィック型対応）
        /// </summary>
        private async UniTask ProcessImagesAsync(
            List<string> files, 
            string targetFolderName, 
            DroppedContentProcessResult importResult,
            CancellationToken token)
        {
            int processed = 0;
            // This is separate from jsonWriteSemaphore: it limits images in progress to
            // ImageConcurrency, while the JSON writes themselves still go one at a time.
            var semaphore = new SemaphoreSlim(ImageConcurrency);

            await UniTask.WhenAll(files.Select(async (file) =>
            {
                // WaitAsync sits outside the try, so a wait cancelled by token never releases a
                // slot it did not take; that cancellation then propagates out of WhenAll.
                await semaphore.WaitAsync(token);
                try
                {
                    await ProcessSingleImageAsync(file, targetFolderName, importResult);
                    // Interlocked, because images finish concurrently and all update the same
                    // counter.
                    System.Threading.Interlocked.Increment(ref processed);

                    OnProgressUpdated?.Invoke(new ProcessingProgress
                    {
                        Type = "Image",
                        Current = processed,
                        Total = files.Count,
                        CurrentFile = Path.GetFileName(file)
                    });
                }
                finally
                {
                    semaphore.Release();
                }
            }));

            Debug.Log($"[DroppedContentProcessor] Images: {processed} processed");
        }

        /// <summary>
        /// 単一画像を処理
        /// </summary>
        private async UniTask ProcessSingleImageAsync(string filePath, string targetFolderName, DroppedContentProcessResult importResult)
        {
            // The unique name serves as the JSON file name and, with ".jpg", as the thumbnail file
            // name; no thumbnail is generated here.
            var fileName = PathToUniqueStr.ToUnique(filePath);

            // 画像は常に ContentType.Image で作成
            var content = new ImageContent
            {
                uniqueName = fileName,
                contentType = ContentType.Image,
                groupName = targetFolderName ?? Path.GetFileName(Path.GetDirectoryName(filePath)),
                filePath = filePath,
                thumbnailPath = fileName + ".jpg"
            };

            // 登録成功のみ記録する
            importResult.RecordProduced(content);

            // 既存ファイルを上書きしない
            if (IsAlreadyCached(fileName, ContentType.Image))
            {
                // 既にキャッシュにある場合はスキップ
                importResult.RecordAlreadyCached();
                return;
            }

            // Reached only when no JSON exists for this unique name; an existing image JSON counts
            // as cached whatever it contains.
            await SaveJsonAsync(content);
        }

        /// <summary>
        /// シェーダファイルを処理
        /// </summary>
        private async UniTask ProcessShadersAsync(List<string> files, string targetFolderName, DroppedContentProcessResult importResult, CancellationToken token)
        {
            // The whole shader loop runs on the main thread, one file at a time, unlike the video
            // and image paths.
            await UniTask.SwitchToMainThread();

            int processed = 0;

            foreach (var file in files)
            {
                // Cancellation stops the loop between files without throwing, so shaders already
                // done stay recorded.
                if (token.IsCancellationRequested) break;

                await ProcessSingleShaderAsync(file, targetFolderName, importResult);
                processed++;

                OnProgressUpdated?.Invoke(new ProcessingProgress
                {
                    Type = "Shader",
                    Current = processed,
                    Total = files.Count,
                    CurrentFile = Path.GetFileName(file)
                });

                // Yields a frame after each shader, so the main thread is not held for the whole
                // batch.
                await UniTask.Yield();
            }

            Debug.Log($"[DroppedContentProcessor] Shaders: {processed} processed");
        }

        /// <summary>
        /// 単一シェーダファイルを処理
        /// </summary>
        private async UniTask ProcessSingleShaderAsync(string filePath, string targetFolderName, DroppedContentProcessResult importResult)
        {
            var fileName = PathToUniqueStr.ToUnique(filePath);

            var content = new ShaderContent
            {
                uniqueName = fileName,
                contentType = ContentType.Shader,
                groupName = targetFolderName ?? Path.GetFileName(Path.GetDirectoryName(filePath)),
                filePath = filePath,
                thumbnailPath = fileName + ".jpg"
            };

            // A cached shader is still recorded as produced, and no new thumbnail is made for it.
            if (IsAlreadyCached(fileName, ContentType.Shader))
            {
                // 登録成功のみ記録する
                importResult.RecordProduced(content);
                importResult.RecordAlreadyCached();
                return;
            }

            // If thumbnail creation or the save throws, the error is only logged, and the shader
            // appears in neither list of the result.
            try
            {
                await shaderThumbnailFactory.Create(content);
                await SaveJsonAsync(content);
                // 登録成功のみ記録する
                importResult.RecordProduced(content);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[DroppedContentProcessor] Shader error: {filePath} - {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// 既にキャッシュされているかチェック
        /// 種別が映像系（Hap同系を含む）なら、さらにキャッシュが現行規則で
        /// 再解釈可能かも確認する。不可なら上書き再生成する
        /// </summary>
        private bool IsAlreadyCached(string uniqueName, ContentType type)
        {
            // An empty name counts as not cached.
            if (string.IsNullOrEmpty(uniqueName)) return false;

            var path = ContentPathManager.contentCacheFolder + uniqueName + ".json";
            if (!File.Exists(path)) return false;

            // Non-video types count as cached as soon as the file exists. Video-family entries
            // must also pass CanReinterpretCache, and returning false here makes the caller
            // overwrite the JSON.
            if (ContentClassifier.IsVideoFamily(type))
            {
                try
                {
                    var json = File.ReadAllText(path);
                    if (!ContentClassifier.CanReinterpretCache(json))
                    {
                        return false;
                    }
                }
                catch (IOException e)
                {
                    // 読込失敗時は未キャッシュ扱いとし、上書き再生成する
                    Debug.LogWarning($"[DroppedContentProcessor] キャッシュ読込失敗のため上書き再生成: {path} {e}");
                    // Only IOException is turned into a rebuild; any other exception from reading
                    // propagates to the caller.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// JSONを保存（並行書き込みを直列化し、AtomicJsonFileで書き込む）
        /// </summary>
        private async UniTask SaveJsonAsync(PolymorphicContentData content)
        {
            var path = ContentPathManager.contentCacheFolder + content.uniqueName + ".json";

            // The write runs on the thread pool, and the shared semaphore makes writes from all
            // three kinds go one at a time for this processor instance.
            await UniTask.RunOnThreadPool(async () =>
            {
                await jsonWriteSemaphore.WaitAsync();
                try
                {
                    var json = JsonUtility.ToJson(content);
                    AtomicJsonFile.Write(path, json);
                }
                finally
                {
                    jsonWriteSemaphore.Release();
                }
            });
        }
    }

    /// <summary>
    /// 処理進捗情報
    /// </summary>
    public class ProcessingProgress
    {
        /// <summary>
        /// Type is "Video", "Image" or "Shader"; Current counts finished files of that kind and
        /// Total the files of that kind being processed.
        /// </summary>
        public string Type { get; set; }
        public int Current { get; set; }
        public int Total { get; set; }
        public string CurrentFile { get; set; }
    }
}
