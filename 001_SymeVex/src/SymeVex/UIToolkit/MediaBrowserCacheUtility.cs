/*
 * Runs maintenance commands for the media browser's on-disk cache and content set. It can wipe
 * cached JSON, thumbnails and search embeddings, list content whose source file is gone,
 * regenerate missing thumbnails through FFmpeg, install and re-import bundled sample clips, and
 * import a folder the user picks. Most commands refuse to start while the shared isProcessing flag
 * is set, set it themselves and clear it in a finally block. Imports go through
 * DroppedContentProcessor, then reload the virtual file system, place the imported unique names
 * into VFS folders and refresh every media browser view. Results and errors reach the user through
 * DialogManager message boxes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;
using Cysharp.Threading.Tasks;
using SymeVex.Content;
using SymeVex.Content.FFmpeg;
using SymeVex.Localization;
using SymeVex.VirtualFileSystem;
using UnityEngine;
using SymeVex.Utility;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Cache management utility for MediaBrowser
    /// </summary>
    public class MediaBrowserCacheUtility : MonoBehaviour
    {
        /// <summary>
        /// vfsManager is null-checked only in GetInstalledSampleContents; contentsBrowserManager
        /// may be left empty, in which case browser refresh is skipped.
        /// </summary>
        [Header("Dependencies")]
        [SerializeField] private VirtualFileSystemManager vfsManager;
        [SerializeField] private ContentDataStorage contentDataStorage;
        [SerializeField] private ContentsBrowserManager contentsBrowserManager;
        [SerializeField] private ShaderThumbnailFactory shaderThumbnailFactory;
        [SerializeField] private ImageThumbnailFactory imageThumbnailFactory;

        /// <summary>
        /// thumbnailScale multiplies the source video width and height when thumbnails are
        /// regenerated here, and is handed to DroppedContentProcessor as its ThumbnailScale for
        /// imports.
        /// </summary>
        [Header("Settings")]
        [SerializeField] private float thumbnailScale = 0.1f;

        /// <summary>
        /// Exists only while RegenerateMissingThumbnails runs: it is created at the start and
        /// disposed and set to null in that method's finally block, so CancelThumbnailRegeneration
        /// does nothing at other times.
        /// </summary>
        private System.Threading.CancellationTokenSource thumbnailRegenerationCts;
        /// <summary>
        /// Busy flag shared by the commands below; ImportSampleVideosAsync also returns early when
        /// it is set, so a sample import requested during another command is skipped with only a
        /// warning.
        /// </summary>
        private bool isProcessing;

        /// <summary>
        /// Whether an operation is currently in progress
        /// </summary>
        public bool IsProcessing => isProcessing;

        /// <summary>
        /// Clear all cache (JSON files and thumbnails)
        /// </summary>
        public async void ClearAllCache()
        {
            if (isProcessing)
            {
                Debug.LogWarning("[CacheUtility] Already processing");
                return;
            }

            bool confirm = await DialogManager.Instance.ShowYesNoAsync(
                "Are you sure you want to clear all cache?\nThis will delete all content data and thumbnails.",
                new Vector2(400, 150));

            if (!confirm) return;

            // The flag is set only after the user confirms, so declining the dialog leaves it
            // untouched.
            isProcessing = true;

            try
            {
                int deletedCount = 0;

                // Clear JSON cache files
                string cacheFolder = ContentPathManager.contentCacheFolder;
                // Each folder is cleaned independently and only if it exists; a file that cannot
                // be deleted is logged and skipped, so one locked file does not stop the rest, and
                // the logged count is the number of matched files including any that failed.
                if (Directory.Exists(cacheFolder))
                {
                    string[] files = Directory.GetFiles(cacheFolder, "*.json");
                    foreach (string file in files)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception e)
                        {
                            Debug.LogWarning($"Failed to delete {file}: {e.Message}");
                        }
                    }
                    Debug.Log($"[CacheUtility] Deleted {files.Length} cache files");
                }

                // Clear VFS JSON
                string vfsFolder = ContentPathManager.vfsFolder;
                // Only top-level *.json files are removed here and in the cache folder, since
                // GetFiles without a search option does not descend into subfolders.
                if (Directory.Exists(vfsFolder))
                {
                    string[] vfsFiles = Directory.GetFiles(vfsFolder, "*.json");
                    foreach (string file in vfsFiles)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception e)
                        {
                            Debug.LogWarning($"Failed to delete {file}: {e.Message}");
                        }
                    }
                }

                // Clear thumbnails folder
                string thumbnailFolder = ContentPathManager.thumbnailFolder;
                if (Directory.Exists(thumbnailFolder))
                {
                    // The "*.*" pattern removes every top-level file in the thumbnail folder
                    // regardless of its extension.
                    string[] thumbFiles = Directory.GetFiles(thumbnailFolder, "*.*");
                    foreach (string file in thumbFiles)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception e)
                        {
                            Debug.LogWarning($"Failed to delete {file}: {e.Message}");
                        }
                    }
                    Debug.Log($"[CacheUtility] Deleted {thumbFiles.Length} thumbnail files");
                }

                // Clear semantic search embeddings (memory + disk)
                var semanticIndexManager = SymeVex.SemanticSearch.SemanticIndexManager.Instance;
                // With a live SemanticIndexManager the index is cleared through it so memory and
                // disk are both emptied; without one, the embedding folder's top-level files are
                // deleted directly.
                if (semanticIndexManager != null)
                {
                    semanticIndexManager.ClearIndex();
                    Debug.Log("[CacheUtility] Cleared semantic index (memory + disk)");
                }
                else
                {
                    // Forcibly clear disk files when SemanticIndexManager instance doesn't exist
                    string embeddingsFolder = ContentPathManager.embeddingsFolder;
                    if (Directory.Exists(embeddingsFolder))
                    {
                        string[] embeddingFiles = Directory.GetFiles(embeddingsFolder, "*.*");
                        foreach (string file in embeddingFiles)
                        {
                            try
                            {
                                File.Delete(file);
                            }
                            catch (Exception e)
                            {
                                Debug.LogWarning($"Failed to delete {file}: {e.Message}");
                            }
                        }
                        Debug.Log($"[CacheUtility] Deleted {embeddingFiles.Length} embedding files");
                    }
                }

                // Clear memory
                contentDataStorage.UpdateStorage();

                await DialogManager.Instance.ShowMessageAsync(
                    "Cache cleared successfully.\nPlease restart to reload contents.");
            }
            catch (Exception e)
            {
                // Per-file delete failures are handled above, so reaching here means a step such
                // as a directory listing, the index clear or UpdateStorage threw, and every step
                // after it was skipped.
                Debug.LogError($"[CacheUtility] ClearAllCache failed: {e.Message}");
                await DialogManager.Instance.ShowMessageAsync("Error: " + e.Message);
            }
            finally
            {
                isProcessing = false;
            }
        }

        /// <summary>
        /// Check for missing files
        /// </summary>
        public async void CheckMissingFiles()
        {
            if (isProcessing)
            {
                Debug.LogWarning("[CacheUtility] Already processing");
                return;
            }

            isProcessing = true;

            try
            {
                var missingFiles = new List<(string name, string path, ContentType type)>();

                // Walks every content entry in the VFS; entries whose GetFilePath result is null
                // or empty, that is classes not mapped there, are never reported as missing.
                foreach (var kvp in vfsManager.VFS.contents)
                {
                    PolymorphicContentData content = kvp.Value;
                    string filePath = GetFilePath(content);

                    if (!string.IsNullOrEmpty(filePath) && !File.Exists(filePath))
                    {
                        string displayName = GetDisplayName(content);
                        missingFiles.Add((displayName, filePath, content.contentType));
                    }
                }

                if (missingFiles.Count == 0)
                {
                    await DialogManager.Instance.ShowMessageAsync("All files exist. No missing files found.");
                    return;
                }

                // Build report message
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"Found {missingFiles.Count} missing files:\n");

                // The report lists at most 20 entries: with 35 missing files it shows the first 20
                // and ends with "... and 15 more". The path in each tuple is collected but not
                // shown.
                int showCount = Math.Min(missingFiles.Count, 20);
                for (int i = 0; i < showCount; i++)
                {
                    var (name, path, type) = missingFiles[i];
                    sb.AppendLine($"- [{type}] {name}");
                }

                if (missingFiles.Count > 20)
                {
                    sb.AppendLine($"\n... and {missingFiles.Count - 20} more");
                }

                await DialogManager.Instance.ShowMessageAsync(sb.ToString());
            }
            catch (Exception e)
            {
                Debug.LogError($"[CacheUtility] CheckMissingFiles failed: {e.Message}");
                await DialogManager.Instance.ShowMessageAsync("Error: " + e.Message);
            }
            finally
            {
                isProcessing = false;
            }
        }

        /// <summary>
        /// Regenerate missing thumbnails
        /// </summary>
        public async void RegenerateMissingThumbnails()
        {
            if (isProcessing)
            {
                Debug.LogWarning("[CacheUtility] Already processing");
                return;
            }

            isProcessing = true;
            // A fresh token source per run, which CancelThumbnailRegeneration can signal from
            // outside while the work below is in flight.
            thumbnailRegenerationCts = new System.Threading.CancellationTokenSource();

            try
            {
                var missingThumbnails = new List<PolymorphicContentData>();

                // Spout and NDI entries are skipped, as is content whose mapped source file is
                // absent; content with no mapped path is kept and judged only by its thumbnail.
                foreach (var kvp in vfsManager.VFS.contents)
                {
                    PolymorphicContentData content = kvp.Value;

                    // Skip Spout/NDI (no file)
                    if (content.contentType == ContentType.Spout ||
                        content.contentType == ContentType.NDI)
                        continue;

                    // Check if file exists
                    string filePath = GetFilePath(content);

                    // Skip if original file doesn't exist
                    if (!string.IsNullOrEmpty(filePath) && !File.Exists(filePath))
                        continue;

                    // Check if thumbnail exists
                    string thumbPath = GetThumbnailFullPath(content);
                    // An empty thumbnailPath resolves to an empty string, for which File.Exists
                    // returns false, so such entries are selected as missing too.
                    if (!File.Exists(thumbPath))
                    {
                        missingThumbnails.Add(content);
                    }
                }

                if (missingThumbnails.Count == 0)
                {
                    await DialogManager.Instance.ShowMessageAsync("All thumbnails exist. Nothing to regenerate.");
                    return;
                }

                Debug.Log($"[CacheUtility] Regenerating {missingThumbnails.Count} thumbnails...");

                var token = thumbnailRegenerationCts.Token;
                int processed = 0;
                int failed = 0;

                // Regenerate in parallel (keep FFmpeg concurrency within the configured maximum)
                var semaphore = new System.Threading.SemaphoreSlim(FFmpegHelper.MaxParallelProcesses);

                // All items start at once, but the semaphore admits only
                // FFmpegHelper.MaxParallelProcesses of them into generation at a time; with a
                // limit of 4 and 30 items, 26 wait in WaitAsync.
                await UniTask.WhenAll(missingThumbnails.Select(async content =>
                {
                    // WaitAsync sits outside the try, so a cancellation while waiting throws out
                    // of the lambda, faults WhenAll and lands in the OperationCanceledException
                    // handler without releasing a slot it never took. A cancellation raised inside
                    // GenerateThumbnailForContent is instead caught below and counted as a
                    // failure.
                    await semaphore.WaitAsync(token);
                    try
                    {
                        await GenerateThumbnailForContent(content, token);
                        // Interlocked is used because completions may run on thread-pool threads
                        // after GenerateThumbnailForContent switches there for video. Items with
                        // no file path or an unhandled type return without work and still count as
                        // a success.
                        System.Threading.Interlocked.Increment(ref processed);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning($"[CacheUtility] Thumbnail failed for {content.uniqueName}: {e.Message}");
                        System.Threading.Interlocked.Increment(ref failed);
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }));

                // Update browser on main thread
                await UniTask.SwitchToMainThread();
                // The lambdas may resume on the thread pool, so the switch to the main thread
                // above is needed before RefreshAllBrowsers touches UI views.
                RefreshAllBrowsers();

                Debug.Log($"[CacheUtility] Thumbnail regeneration complete: {processed} success, {failed} failed");

                await DialogManager.Instance.ShowMessageAsync(
                    $"Thumbnail regeneration complete.\nSuccess: {processed}, Failed: {failed}");
            }
            catch (System.OperationCanceledException)
            {
                // Cancellation ends with only a log line: no browser refresh and no summary
                // dialog.
                Debug.Log("[CacheUtility] Thumbnail regeneration cancelled");
            }
            catch (Exception e)
            {
                Debug.LogError($"[CacheUtility] RegenerateMissingThumbnails failed: {e.Message}");
                await DialogManager.Instance.ShowMessageAsync("Error: " + e.Message);
            }
            finally
            {
                isProcessing = false;
                // Disposal and reset run on every exit path, including the early return when no
                // thumbnail is missing.
                thumbnailRegenerationCts?.Dispose();
                thumbnailRegenerationCts = null;
            }
        }

        /// <summary>
        /// Cancel thumbnail regeneration in progress
        /// </summary>
        public void CancelThumbnailRegeneration()
        {
            // Has no effect unless a regeneration run currently owns a token source.
            thumbnailRegenerationCts?.Cancel();
        }

        /// <summary>
        /// Copies bundled sample clips that are not installed yet, and imports the sample folder
        /// into the session when any clip was copied.
        /// </summary>
        public async UniTask EnsureSampleVideosAsync()
        {
            // CopyNewSamples returns the clips it had to copy; the import runs only when at least
            // one was new, so repeated calls on an up-to-date install do no work.
            var missing = SampleVideoLibrary.CopyNewSamples();
            if (missing.Count == 0) return;

            await ImportSampleVideosAsync();
        }

        /// <summary>
        /// セッションの映像一覧のうち、サンプルライブラリのフォルダに置かれた映像（ファイル欠損のものは除く）を返す。
        /// 一括リロードの対象確認に使う。
        /// </summary>
        public List<PolymorphicContentData> GetInstalledSampleContents()
        {
            var installedContents = new List<PolymorphicContentData>();
            // With no VFS manager an empty list is returned rather than null.
            if (vfsManager == null) return installedContents;

            foreach (var kvp in vfsManager.VFS.contents)
            {
                PolymorphicContentData content = kvp.Value;
                // An entry qualifies only if it is non-null, not flagged isMissing, and
                // SampleVideoLibrary.IsInstalledSample accepts its SourceFilePath.
                if (content != null
                    && !content.isMissing
                    && SampleVideoLibrary.IsInstalledSample(content.SourceFilePath))
                {
                    installedContents.Add(content);
                }
            }

            return installedContents;
        }

        /// <summary>
        /// サンプルライブラリをインストールフォルダからセッションへ再取り込みする。
        /// FFmpegでメタデータ（コーデック・解像度など）を最新の判定式で取り直し、
        /// サムネイルも再生成するため、コーデック判定や対応状況の反映を確かめるために行う。
        /// コンテンツ/サムネイルのキャッシュが古い状態のままでも、最新情報に更新できる。
        /// </summary>
        public async void ReinstallSampleVideos()
        {
            // The re-import runs even when nothing was copied; the dialog then picks between the
            // count message and the plain re-import message by copied.Count, both passed through
            // Loc.T with the count filling {0}.
            var copied = SampleVideoLibrary.ReinstallSamples();
            await ImportSampleVideosAsync();
            await DialogManager.Instance.ShowMessageAsync(
                copied.Count > 0
                    ? Loc.T("Reinstalled {0} sample clip(s).", copied.Count)
                    : Loc.T("Re-imported the sample clips."));
        }

        /// <summary>
        /// サンプルライブラリのインストールフォルダをゼロから取り込みし直す
        /// （コンテンツ用JSONとサムネイルは生成し直される。既存行と差し替えるため取り込み済み判定には掛からない）。
        /// </summary>
        private async UniTask ImportSampleVideosAsync()
        {
            // A missing install folder and a held busy flag both end the import with only a
            // warning; callers such as EnsureSampleVideosAsync and ReinstallSampleVideos receive
            // no error.
            if (!Directory.Exists(SampleVideoLibrary.InstalledFolder))
            {
                Debug.LogWarning($"[CacheUtility] サンプルの配置先がありません: {SampleVideoLibrary.InstalledFolder}");
                return;
            }

            if (isProcessing)
            {
                Debug.LogWarning("[CacheUtility] 処理中のためサンプルの取り込みを見送りました");
                return;
            }

            isProcessing = true;
            // There is no catch here: an exception from the processor or the VFS reaches the
            // caller after the finally block clears the flag.
            try
            {
                // Same processor setup as the folder import, but the results go into the single
                // sample folder named SampleVideoLibrary.FolderName, which is also passed to
                // ProcessAsync.
                var processor = new DroppedContentProcessor(contentDataStorage, shaderThumbnailFactory)
                {
                    ThumbnailScale = thumbnailScale,
                    MaxConcurrency = FFmpegHelper.MaxParallelProcesses
                };

                DroppedContentProcessResult result = await processor.ProcessAsync(
                    new[] { SampleVideoLibrary.InstalledFolder },
                    SampleVideoLibrary.FolderName);

                // Reload, folder placement and browser refresh happen only when at least one
                // unique name was imported, and the VFS is reloaded before the names are placed in
                // the folder.
                if (result.ImportedUniqueNames.Count > 0)
                {
                    vfsManager.ReloadContents();
                    vfsManager.EnsureContentsInFolder(result.ImportedUniqueNames, SampleVideoLibrary.FolderName);
                    RefreshAllBrowsers();
                }

                Debug.Log($"[CacheUtility] サンプル映像を{result.ImportedUniqueNames.Count}件取り込みました: {SampleVideoLibrary.InstalledFolder}");
            }
            finally
            {
                isProcessing = false;
            }
        }

        /// <summary>
        /// Import content from directory
        /// </summary>
        public void ImportFromDirectory()
        {
            // Only the flag is checked here; it is set later in OnFolderSelected once a folder has
            // been chosen.
            if (isProcessing)
            {
                Debug.LogWarning("[CacheUtility] Already processing");
                return;
            }

            // The handler is attached just before the picker opens and detaches itself when
            // invoked, so a completed request leaves no subscription behind to fire on the next
            // one.
            Crosstales.FB.FileBrowser.Instance.OnOpenFoldersComplete += OnFolderSelected;
            Crosstales.FB.FileBrowser.Instance.OpenSingleFolderAsync("Select folder to import", "");
        }

        private async void OnFolderSelected(bool selected, string singleFolder, string[] folders)
        {
            Crosstales.FB.FileBrowser.Instance.OnOpenFoldersComplete -= OnFolderSelected;

            // The folder is read from the browser's CurrentOpenSingleFolder rather than the
            // callback arguments; an empty value or a path that does not exist is treated as a
            // cancelled pick.
            string folderPath = Crosstales.FB.FileBrowser.Instance.CurrentOpenSingleFolder;
            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
            {
                Debug.Log("[CacheUtility] Import cancelled or invalid folder");
                return;
            }

            isProcessing = true;

            try
            {
                Debug.Log($"[CacheUtility] Importing from: {folderPath}");

                // Run preprocessing
                var processor = new DroppedContentProcessor(contentDataStorage, shaderThumbnailFactory)
                {
                    ThumbnailScale = thumbnailScale,
                    MaxConcurrency = FFmpegHelper.MaxParallelProcesses
                };

                // Output progress log
                int progressCount = 0;
                // progressCount counts callbacks, not items, so the log fires on the 10th, 20th,
                // 30th callback and so on, whatever progress.Current holds.
                processor.OnProgressUpdated += (ProcessingProgress progress) =>
                {
                    // Log every 10 items
                    if (++progressCount % 10 == 0)
                    {
                        Debug.Log($"[CacheUtility] {progress.Type}: {progress.Current}/{progress.Total} - {progress.CurrentFile}");
                    }
                };

                var result = await processor.ProcessAsync(new[] { folderPath });

                if (result.ImportedUniqueNames.Count > 0)
                {
                    // Update memory
                    vfsManager.ReloadContents();

                    // Register in VFS folders (per import-source folder group)
                    foreach (var group in result.ProducedContents.GroupBy(c => c.groupName))
                    {
                        // Contents are grouped by groupName and each group is placed into the VFS
                        // folder of that name, so one import can fill several folders.
                        vfsManager.EnsureContentsInFolder(
                            group.Select(c => c.uniqueName),
                            group.Key);
                    }

                    RefreshAllBrowsers();
                }

                Debug.Log("[CacheUtility] Import completed");

                // The summary is shown even when nothing new was imported, for example when every
                // produced item was already cached.
                await DialogManager.Instance.ShowMessageAsync(BuildImportSummary(folderPath, result));
            }
            catch (Exception e)
            {
                Debug.LogError($"[CacheUtility] ImportFromDirectory failed: {e.Message}");
                await DialogManager.Instance.ShowMessageAsync("Error: " + e.Message);
            }
            finally
            {
                isProcessing = false;
            }
        }

        private string BuildImportSummary(string folderPath, DroppedContentProcessResult result)
        {
            // Only video-family contents are classified: Unsupported counts as unsupported,
            // Caution and Unknown both count as warnings, and any other tier adds nothing. These
            // counts cover every produced item, including already cached ones.
            int warningCount = 0;
            int unsupportedCount = 0;
            foreach (var content in result.ProducedContents)
            {
                if (!ContentClassifier.IsVideoFamily(content.contentType)) continue;

                switch (ContentClassifier.DescribeCodecSupport(content.CodecName, content.SourceFilePath).Tier)
                {
                    case CodecSupportTier.Unsupported:
                        unsupportedCount++;
                        break;
                    case CodecSupportTier.Caution:
                    case CodecSupportTier.Unknown:
                        warningCount++;
                        break;
                }
            }

            var summary = new System.Text.StringBuilder();
            summary.Append("Import completed from:\n" + folderPath);

            // Newly imported items are the produced count minus those already cached, clamped at
            // zero; 12 produced with 3 cached, 2 warnings and 1 unsupported reads "9 imported (2
            // with warnings, 1 unsupported)" followed by "3 already cached (skipped)".
            int importedCount = Mathf.Max(0, result.ProducedContents.Count - result.AlreadyCachedCount);
            summary.Append($"\n\n{importedCount} imported");

            var details = new List<string>();
            if (warningCount > 0) details.Add($"{warningCount} with warnings");
            if (unsupportedCount > 0) details.Add($"{unsupportedCount} unsupported");
            if (details.Count > 0)
            {
                summary.Append(" (" + string.Join(", ", details) + ")");
            }

            if (result.AlreadyCachedCount > 0)
            {
                summary.Append($"\n{result.AlreadyCachedCount} already cached (skipped)");
            }

            return summary.ToString();
        }

        // === Helper Methods ===

        private string GetFilePath(PolymorphicContentData content)
        {
            // Only these six content classes carry a source path; any other class yields null,
            // which the callers treat as content with no file to check or regenerate from.
            return content switch
            {
                HapContent hap => hap.filePath,
                VideoContent video => video.filePath,
                VLCContent vlc => vlc.filePath,
                ImageContent image => image.filePath,
                ShaderContent shader => shader.filePath,
                TempContent temp => temp.filePath,
                _ => null
            };
        }

        /// <summary>
        /// Fallback order: source file name without extension, then a non-empty NodeContent
        /// displayName, then uniqueName, then "Unknown".
        /// </summary>
        private string GetDisplayName(PolymorphicContentData content)
        {
            string path = GetFilePath(content);
            if (!string.IsNullOrEmpty(path))
            {
                return Path.GetFileNameWithoutExtension(path);
            }

            // Get display name from NodeContent
            if (content is NodeContent node && !string.IsNullOrEmpty(node.displayName))
            {
                return node.displayName;
            }

            return content.uniqueName ?? "Unknown";
        }

        private string GetThumbnailFullPath(PolymorphicContentData content)
        {
            if (string.IsNullOrEmpty(content.thumbnailPath))
                return string.Empty;

            // Absolute thumbnail paths are used as stored; relative ones are joined to
            // ContentPathManager.thumbnailFolder by plain string concatenation.
            if (Path.IsPathRooted(content.thumbnailPath))
                return content.thumbnailPath;

            return ContentPathManager.thumbnailFolder + content.thumbnailPath;
        }

        private async UniTask GenerateThumbnailForContent(PolymorphicContentData content, CancellationToken token)
        {
            string filePath = GetFilePath(content);
            // Each branch below needs both the contentType value and the matching class; content
            // that matches no branch returns without doing anything.
            if (string.IsNullOrEmpty(filePath)) return;

            // For Shader: regenerate thumbnail from original data
            if (content.contentType == ContentType.Shader && content is ShaderContent shaderContent)
            {
                // The shader and image factories run on the main thread, which Unity requires for
                // its rendering and texture APIs; the video branch moves to the thread pool while
                // it waits on FFmpeg.
                await UniTask.SwitchToMainThread();
                await shaderThumbnailFactory.Create(shaderContent);
            }
            // For Image: regenerate thumbnail from original data
            else if (content.contentType == ContentType.Image && content is ImageContent imageContent)
            {
                await UniTask.SwitchToMainThread();
                await imageThumbnailFactory.Create(imageContent);
            }
            // Generate video thumbnail for Video/Hap/VLC
            else if (content.contentType == ContentType.Video ||
                     content.contentType == ContentType.Hap ||
                     content.contentType == ContentType.VLC)
            {
                await UniTask.SwitchToThreadPool();

                string thumbPath = GetThumbnailFullPath(content);
                // The output path is forced to end in ".jpg" by a case-sensitive check, so
                // "clip.png" becomes "clip.png.jpg" while "clip.jpg" is kept.
                if (!thumbPath.EndsWith(".jpg"))
                {
                    thumbPath += ".jpg";
                }

                var info = await FFmpegHelper.GetVideoInfo(filePath, token);
                // The frame is taken at mid-duration with a 100 ms floor: a 7000 ms clip is
                // sampled at 3500 ms, and a 150 ms clip at 100 ms instead of 75.
                long middleMs = info.DurationMs / 2;
                if (middleMs < 100) middleMs = 100;

                // Size is the source size times thumbnailScale, truncated, with each side raised
                // to at least 32 px on its own: 1920x1080 at 0.1 gives 192x108, while 240x180
                // gives 32x32 rather than 24x18, so small sources lose their aspect ratio.
                int thumbWidth = (int)(info.Width * thumbnailScale);
                int thumbHeight = (int)(info.Height * thumbnailScale);

                if (thumbWidth < 32) thumbWidth = 32;
                if (thumbHeight < 32) thumbHeight = 32;

                await FFmpegHelper.GenerateThumbnail(filePath, thumbPath, middleMs, thumbWidth, thumbHeight, token);
            }
        }

        private void RefreshAllBrowsers()
        {
            // Without a browser manager nothing is refreshed; null entries in MediaBrowserViewList
            // are skipped.
            if (contentsBrowserManager == null) return;

            foreach (var mediaBrowser in contentsBrowserManager.MediaBrowserViewList)
            {
                mediaBrowser?.Refresh();
            }
        }
    }
}
