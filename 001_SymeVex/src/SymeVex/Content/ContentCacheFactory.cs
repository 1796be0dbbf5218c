/*
 * Finds files in the hap, video, image and shader folders that ContentDataStorage has no entry
 * for, and writes a JSON description of each into the content cache folder, making thumbnails
 * where a factory exists. CreateCache runs a fixed order: refresh storage, movies, images,
 * shaders, then refresh storage again. For each type, a Get method groups files by top-level
 * subfolder, a Filter method keeps those whose unique name storage lacks, and a Create method
 * walks the result. Per-stage progress fields feed Update, which publishes totalProgress while
 * isProgress is set.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using SymeVex.Content.FFmpeg;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using UniRx;

namespace SymeVex.Content
{
    public class ContentCacheFactory : MonoBehaviour
    {
        /// <summary>
        /// Source of the already-cached entries that every filter and IsContentAlreadyCached
        /// compare against; it is refreshed before and after each run.
        /// </summary>
        [SerializeField]
        private ContentDataStorage contentDataStorage;

        [Header("VLC Settings")]
        [SerializeField]
        private bool useVLCAnalyzer = true;
        [SerializeField]
        private float vlcThumbnailScale = 0.1f;
        
        [Header("Video")][SerializeField]
        private VideoThumbnailFactory videoThumbnailFactory;

        [Header("Hap")][SerializeField]
        private HapThumbnailFactory hapThumbnailFactory;

        /// <summary>
        /// Each "all" list holds every matching file per subfolder from the last scan. Each
        /// "filtered" list keeps only uncached files and drops subfolders left empty. All of them
        /// are cleared and rebuilt on each scan, and the paths are relative to the type's root
        /// folder.
        /// </summary>
        [SerializeField]
        private List<ContentPath> allVideoFilePathList = new List<ContentPath>();

        [SerializeField]
        private List<ContentPath> filteredVideoFilePathList = new List<ContentPath>();
        
        [SerializeField]
        private List<ContentPath> allHapFilePathList = new List<ContentPath>();

        [SerializeField]
        private List<ContentPath> filteredHapFilePathList = new List<ContentPath>();

        [Header("Image")]
        [SerializeField]
        private List<ContentPath> allImageFilePathList = new List<ContentPath>();

        [SerializeField]
        private List<ContentPath> filteredImageFilePathList = new List<ContentPath>();

        [Header("Shader")] 
        [SerializeField]
        private ShaderThumbnailFactory shaderThumbnailFactory;
        [SerializeField] private List<ContentPath> allShaderFilePathList = new List<ContentPath>();
        [SerializeField] private List<ContentPath> filteredShaderFilePathList = new List<ContentPath>();

        /// <summary>
        /// Weighted sum of the three stage fields, from 0 to 1 (see Update); the view observes it.
        /// </summary>
        public ReactiveProperty<float> totalProgress = new ReactiveProperty<float>();
        /// <summary>
        /// True from the start of CreateCache until after the final storage refresh; gates the
        /// per-frame progress update.
        /// </summary>
        public ReactiveProperty<bool> isProgress = new ReactiveProperty<bool>();
        
        /// <summary>
        /// Movie-stage fraction, 0 to 1. In legacy mode the hap step fills the first half and the
        /// video step the second.
        /// </summary>
        private float vlcCacheProgress;
        private float imageCacheProgress;
        private float shaderCacheProgress;
        /// <summary>
        /// A new source is created on every CreateCache call; it is null until the first call.
        /// </summary>
        private CancellationTokenSource tokenSource;
        
        /// <summary>
        /// Runs the full scan as async void, so exceptions are caught and logged here; isProgress is
        /// cleared and the storage refreshed even if a step fails.
        /// </summary>
        public async void CreateCache()
        {
            isProgress.Value = true;
            try
            {
            vlcCacheProgress = 0.0f;
            imageCacheProgress = 0.0f;
            shaderCacheProgress = 0.0f;
            
            tokenSource = new CancellationTokenSource();
            
            // Refresh first so the Filter steps and IsContentAlreadyCached see the current
            // storage.
            contentDataStorage.UpdateStorage();
            
            if (useVLCAnalyzer)
            {
                // Exceptions inside this step are caught there, so this await finishes normally
                // and images and shaders still run.
                await CreateCacheWithVLC(tokenSource.Token);
            }
            else
            {
                // Legacy method
                GetAllHapFile();
                FilterHapFiles();
                await CreateHapCacheLegacy(tokenSource.Token);

                GetAllVideoFile();
                FilterVideoFiles();
                await CreateVideoCacheLegacy(tokenSource.Token);
            }

            GetAllImageFile();
            FilterImageFiles();
            CreateImageCache();
            
            // Return to Unity's main thread before the shader step, since earlier awaits may
            // resume elsewhere.
            await UniTask.SwitchToMainThread();
            
            GetAllShaderFile();
            FilterShaderFiles();
            await CreateShaderCache(tokenSource.Token);
            }
            catch (System.Exception e)
            {
                Debug.LogError($"Cache creation failed: {e.Message}\n{e.StackTrace}");
                // Back on the main thread so the storage refresh and the isProgress update below
                // run there after a failure.
                await UniTask.SwitchToMainThread();
            }
            
            // Runs whether or not a step threw, so storage reflects any JSON files written before
            // a failure.
            contentDataStorage.UpdateStorage();
            
            isProgress.Value = false;
        }

        /// <summary>
        /// FFmpeg path for hap and video. The analyzer scans the immediate subfolders of both
        /// roots, writes thumbnails into the thumbnail folder, and reports successes and errors
        /// separately. Per-file errors are only logged. Only successes whose unique name is not yet
        /// in storage get a JSON file.
        /// </summary>
        private async UniTask CreateCacheWithVLC(CancellationToken token)
        {
            try
            {
                FFmpegContentAnalyzer analyzer = new FFmpegContentAnalyzer
                {
                    ThumbnailScale = vlcThumbnailScale,
                    TimeoutSeconds = 30
                };

                analyzer.OnProgressUpdated += (progress) =>
                {
                    // Fraction of files done; for example, 30 of 120 gives 0.25.
                    vlcCacheProgress = (float)progress.ProcessedFiles / progress.TotalFiles;
                    Debug.Log($"VLC Progress: {progress.ProcessedFiles}/{progress.TotalFiles} - {progress.CurrentFile}");
                };

                List<string> directories = new List<string>();
                // Only the subfolders are passed, so files lying directly in the hap or video root
                // are not analyzed.
                directories.AddRange(Directory.GetDirectories(ContentPathManager.hapFolder));
                directories.AddRange(Directory.GetDirectories(ContentPathManager.videosFolder));
                
                analyzer.AddDirectories(directories);

                await analyzer.StartAnalysis(token, ContentPathManager.thumbnailFolder);

                List<PolymorphicContentData> results = analyzer.GetSuccessResults();
                List<AnalysisError> errors = analyzer.GetErrors();
                
                Debug.Log($"VLC Analysis Complete: Success={results.Count}, Errors={errors.Count}");
                
                foreach (var error in errors)
                {
                    Debug.LogWarning($"Failed to analyze: {error.FilePath}\nReason: {error.ErrorMessage}");
                }

                foreach (var result in results)
                {
                    if (!IsContentAlreadyCached(result))
                    {
                        CreateJson(result);
                    }
                }
                
                // Set to 1 on completion, even when some files failed, so the weighted total can
                // reach 1.
                vlcCacheProgress = 1.0f;
            }
            catch (System.Exception e)
            {
                Debug.LogError($"VLC Cache creation failed: {e.Message}\n{e.StackTrace}");
                // Also forced to 1 after an exception, so the bar does not stall at a partial
                // movie value.
                vlcCacheProgress = 1.0f;
            }
        }

        /// <summary>
        /// Matches the result's unique name against the storage list for its content type. Any
        /// other type counts as uncached, so its JSON is always written.
        /// </summary>
        private bool IsContentAlreadyCached(PolymorphicContentData content)
        {
            switch (content.contentType)
            {
                case ContentType.Video:
                    return contentDataStorage.RawVideoContents.Any(v => v.uniqueName == content.uniqueName);
                case ContentType.Hap:
                    return contentDataStorage.RawHapContents.Any(h => h.uniqueName == content.uniqueName);
                case ContentType.VLC:
                    return contentDataStorage.RawVLCContents.Any(v => v.uniqueName == content.uniqueName);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Does nothing before the first run, while no source exists. Loops that check the token
        /// stop before their next file. The run then carries on through its remaining steps and
        /// still refreshes storage.
        /// </summary>
        public void CancelCurrentProgress()
        {
            tokenSource?.Cancel();
        }

        void Update()
        {
            // Only while a run is active, so the last value stays after isProgress clears.
            if (isProgress.Value)
            {
                // The weights 0.8, 0.1 and 0.1 sum to 1. For example, movies 0.5, images 1 and
                // shaders 0 give 0.4 + 0.1 + 0 = 0.5.
                totalProgress.Value = vlcCacheProgress * 0.8f + imageCacheProgress * 0.1f + shaderCacheProgress * 0.1f;
            }
        }

        /// <summary>
        /// Legacy hap step: for each filtered .mov it builds a HapContent, has the Hap factory make
        /// its thumbnail, then writes its JSON. This step covers the first half of the movie stage.
        /// </summary>
        private async UniTask CreateHapCacheLegacy(CancellationToken token)
        {
            int progressMax = filteredHapFilePathList.Sum(p => p.childPathList.Count);
            if (progressMax == 0) 
            {
                // With nothing to do, jump straight to the half-way mark where the video step
                // starts.
                vlcCacheProgress = 0.5f;
                return;
            }
            
            int progress = 0;
            foreach (var contentPath in filteredHapFilePathList)
            {
                foreach (var childPath in contentPath.childPathList)
                {
                    // Checked per file, so a cancel leaves the files already written in place.
                    if(token.IsCancellationRequested) return;
                    var content = new HapContent();
                    // The unique name keys both the JSON file and the thumbnail name, and it is
                    // what the Filter steps compare against on the next run.
                    content.uniqueName = PathToUniqueStr.ToUnique(childPath);
                    content.contentType = ContentType.Hap;
                    content.classifierVersion = 2;
                    content.groupName = PathToUniqueStr.ToUnique(contentPath.parentPath);
                    content.filePath = childPath;
                    content.thumbnailPath = content.uniqueName + ".jpg";
                    // Fixed values written into every legacy hap entry.
                    content.thumFrame = 2;
                    await hapThumbnailFactory.Create(content);
                    CreateJson(content);
                    progress++;
                    // For example, 3 of 4 files gives 0.375.
                    vlcCacheProgress = (float)progress / progressMax * 0.5f;
                }
            }
        }

        /// <summary>
        /// Legacy video step: the same as the hap step, but with VideoContent, and it fills the
        /// second half of the movie stage.
        /// </summary>
        private async UniTask CreateVideoCacheLegacy(CancellationToken token)
        {
            int progressMax = filteredVideoFilePathList.Sum(p => p.childPathList.Count);
            if (progressMax == 0) 
            {
                // With no videos, the movie stage counts as finished.
                vlcCacheProgress = 1.0f;
                return;
            }
            
            int progress = 0;
            foreach (var contentPath in filteredVideoFilePathList)
            {
                foreach (var childPath in contentPath.childPathList)
                {
                    if(token.IsCancellationRequested) return;
                    var content = new VideoContent();
                    content.uniqueName = PathToUniqueStr.ToUnique(childPath);
                    content.contentType = ContentType.Video;
                    content.classifierVersion = 2;
                    content.groupName = PathToUniqueStr.ToUnique(contentPath.parentPath);
                    content.filePath = childPath;
                    content.thumbnailPath = content.uniqueName + ".jpg";
                    content.thumFrame = 2;
                    await videoThumbnailFactory.Create(content);
                    CreateJson(content);
                    progress++;
                    // For example, 1 of 4 files gives 0.5 + 0.125 = 0.625.
                    vlcCacheProgress = 0.5f + (float)progress / progressMax * 0.5f;
                }
            }
        }

        /// <summary>
        /// Collects .png and .jpg files at any depth under each top-level image subfolder; the pngs
        /// are listed before the jpgs.
        /// </summary>
        private void GetAllImageFile()
        {
            allImageFilePathList.Clear();
            var directories = Directory.GetDirectories(ContentPathManager.imageFolder, "*", 
                SearchOption.TopDirectoryOnly);
            foreach (var path in directories)
            {
                var contentPath = new ContentPath();
                // Replace removes the root folder string, leaving a path relative to it.
                contentPath.parentPath = path.Replace(ContentPathManager.imageFolder, "");
                contentPath.childPathList = new List<string>();
                var pngList = Directory.GetFiles(path, "*.png", SearchOption.AllDirectories);
                foreach (var filePath in pngList)
                {
                    contentPath.childPathList.Add(filePath.Replace(ContentPathManager.imageFolder, ""));
                }
                
                var jpgList = Directory.GetFiles(path, "*.jpg", SearchOption.AllDirectories);
                foreach (var filePath in jpgList)
                {
                    contentPath.childPathList.Add(filePath.Replace(ContentPathManager.imageFolder, ""));
                }
                
                allImageFilePathList.Add(contentPath);
            }
        }

        /// <summary>
        /// Filter pattern shared by all types: copy each group, keep the files whose unique name
        /// storage lacks, and drop groups that end up empty.
        /// </summary>
        private void FilterImageFiles()
        {
            filteredImageFilePathList.Clear();
            foreach (var path in allImageFilePathList)
            {
                var filteredContentPath = new ContentPath();
                filteredContentPath.parentPath = path.parentPath;
                filteredContentPath.childPathList = new List<string>();
                foreach (var filePath in path.childPathList)
                {
                    if (!IsImageAlreadyCached(filePath))
                    {
                        filteredContentPath.childPathList.Add(filePath);
                    }
                }
                
                if (filteredContentPath.childPathList.Count > 0)
                {
                    filteredImageFilePathList.Add(filteredContentPath);
                }
            }
        }

        private bool IsImageAlreadyCached(string filePath)
        {
            string uniqueName = PathToUniqueStr.ToUnique(filePath);
            return contentDataStorage.RawImageContents.Any(i => i.uniqueName == uniqueName);
        }

        /// <summary>
        /// Images get a JSON entry only. thumbnailPath follows the same naming scheme, but no
        /// factory runs here and no await occurs.
        /// </summary>
        private void CreateImageCache()
        {
            int progressMax = filteredImageFilePathList.Sum(p => p.childPathList.Count);
            // An empty set counts as finished.
            if (progressMax == 0)
            {
                imageCacheProgress = 1.0f;
                return;
            }

            int progress = 0;
            foreach (var contentPath in filteredImageFilePathList)
            {
                foreach (var childPath in contentPath.childPathList)
                {
                    var content = new ImageContent();
                    content.uniqueName = PathToUniqueStr.ToUnique(childPath);
                    content.contentType = ContentType.Image;
                    content.groupName = PathToUniqueStr.ToUnique(contentPath.parentPath);
                    content.filePath = childPath;
                    content.thumbnailPath = content.uniqueName + ".jpg";
                    CreateJson(content);
                    progress++;
                    imageCacheProgress = (float)progress / progressMax;
                }
            }
        }

        /// <summary>
        /// Hap files are .mov files at any depth under each top-level hap subfolder.
        /// </summary>
        private void GetAllHapFile()
        {
            allHapFilePathList.Clear();
            var directories = Directory.GetDirectories(ContentPathManager.hapFolder, "*", 
                SearchOption.TopDirectoryOnly);
            foreach (var path in directories)
            {
                var contentPath = new ContentPath();
                contentPath.parentPath = path.Replace(ContentPathManager.hapFolder, "");
                contentPath.childPathList = new List<string>();
                var filterList = Directory.GetFiles(path, "*.mov", SearchOption.AllDirectories);
                foreach (var filePath in filterList)
                {
                    contentPath.childPathList.Add(filePath.Replace(ContentPathManager.hapFolder, ""));
                }
                
                allHapFilePathList.Add(contentPath);
            }
        }

        private void FilterHapFiles()
        {
            filteredHapFilePathList.Clear();
            foreach (var path in allHapFilePathList)
            {
                var filteredContentPath = new ContentPath();
                filteredContentPath.parentPath = path.parentPath;
                filteredContentPath.childPathList = new List<string>();
                foreach (var filePath in path.childPathList)
                {
                    if (!IsHapAlreadyCached(filePath))
                    {
                        filteredContentPath.childPathList.Add(filePath);
                    }
                }
                
                if (filteredContentPath.childPathList.Count > 0)
                {
                    filteredHapFilePathList.Add(filteredContentPath);
                }
            }
        }

        private bool IsHapAlreadyCached(string filePath)
        {
            string uniqueName = PathToUniqueStr.ToUnique(filePath);
            return contentDataStorage.RawHapContents.Any(h => h.uniqueName == uniqueName);
        }

        /// <summary>
        /// Videos are .mp4, .mov and .webm files at any depth, listed in that extension order.
        /// </summary>
        private void GetAllVideoFile()
        {
            allVideoFilePathList.Clear();
            var directories = Directory.GetDirectories(ContentPathManager.videosFolder, "*", 
                SearchOption.TopDirectoryOnly);
            foreach (var path in directories)
            {
                var contentPath = new ContentPath();
                contentPath.parentPath = path.Replace(ContentPathManager.videosFolder, "");
                contentPath.childPathList = new List<string>();
                var mp4List = Directory.GetFiles(path, "*.mp4", SearchOption.AllDirectories);
                foreach (var filePath in mp4List)
                {
                    contentPath.childPathList.Add(filePath.Replace(ContentPathManager.videosFolder, ""));
                }
                
                var movList = Directory.GetFiles(path, "*.mov", SearchOption.AllDirectories);
                foreach (var filePath in movList)
                {
                    contentPath.childPathList.Add(filePath.Replace(ContentPathManager.videosFolder, ""));
                }
                
                var webmList = Directory.GetFiles(path, "*.webm", SearchOption.AllDirectories);
                foreach (var filePath in webmList)
                {
                    contentPath.childPathList.Add(filePath.Replace(ContentPathManager.videosFolder, ""));
                }
                
                allVideoFilePathList.Add(contentPath);
            }
        }

        private void FilterVideoFiles()
        {
            filteredVideoFilePathList.Clear();
            foreach (var path in allVideoFilePathList)
            {
                var filteredContentPath = new ContentPath();
                filteredContentPath.parentPath = path.parentPath;
                filteredContentPath.childPathList = new List<string>();
                foreach (var filePath in path.childPathList)
                {
                    if (!IsVideoAlreadyCached(filePath))
                    {
                        filteredContentPath.childPathList.Add(filePath);
                    }
                }
                
                if (filteredContentPath.childPathList.Count > 0)
                {
                    filteredVideoFilePathList.Add(filteredContentPath);
                }
            }
        }

        private bool IsVideoAlreadyCached(string filePath)
        {
            string uniqueName = PathToUniqueStr.ToUnique(filePath);
            return contentDataStorage.RawVideoContents.Any(v => v.uniqueName == uniqueName);
        }

        /// <summary>
        /// Shaders are .hlsl files at any depth under each top-level shader subfolder.
        /// </summary>
        private void GetAllShaderFile()
        {
            allShaderFilePathList.Clear();
            var directories = Directory.GetDirectories(ContentPathManager.shaderFolder, "*", 
                SearchOption.TopDirectoryOnly);
            foreach (var path in directories)
            {
                var contentPath = new ContentPath();
                contentPath.parentPath = path.Replace(ContentPathManager.shaderFolder, "");
                contentPath.childPathList = new List<string>();
                var hlslList = Directory.GetFiles(path, "*.hlsl", SearchOption.AllDirectories);
                foreach (var filePath in hlslList)
                {
                    contentPath.childPathList.Add(filePath.Replace(ContentPathManager.shaderFolder, ""));
                }
                
                allShaderFilePathList.Add(contentPath);
            }
        }

        private void FilterShaderFiles()
        {
            filteredShaderFilePathList.Clear();
            foreach (var path in allShaderFilePathList)
            {
                var filteredContentPath = new ContentPath();
                filteredContentPath.parentPath = path.parentPath;
                filteredContentPath.childPathList = new List<string>();
                foreach (var filePath in path.childPathList)
                {
                    if (!IsShaderAlreadyCached(filePath))
                    {
                        filteredContentPath.childPathList.Add(filePath);
                    }
                }
                
                if (filteredContentPath.childPathList.Count > 0)
                {
                    filteredShaderFilePathList.Add(filteredContentPath);
                }
            }
        }

        private bool IsShaderAlreadyCached(string filePath)
        {
            string uniqueName = PathToUniqueStr.ToUnique(filePath);
            return contentDataStorage.RawShaderContents.Any(s => s.uniqueName == uniqueName);
        }

        /// <summary>
        /// For each filtered .hlsl it builds a ShaderContent, has the shader factory make its
        /// thumbnail, then writes its JSON. It runs after the switch to the main thread in
        /// CreateCache.
        /// </summary>
        private async UniTask CreateShaderCache(CancellationToken token)
        {
            int progressMax = filteredShaderFilePathList.Sum(p => p.childPathList.Count);
            if (progressMax == 0)
            {
                // An empty set counts as finished.
                shaderCacheProgress = 1.0f;
                return;
            }

            int progress = 0;
            foreach (var contentPath in filteredShaderFilePathList)
            {
                foreach (var childPath in contentPath.childPathList)
                {
                    if(token.IsCancellationRequested) return;
                    var content = new ShaderContent();
                    content.uniqueName = PathToUniqueStr.ToUnique(childPath);
                    content.contentType = ContentType.Shader;
                    content.groupName = PathToUniqueStr.ToUnique(contentPath.parentPath);
                    content.filePath = childPath;
                    content.thumbnailPath = content.uniqueName + ".jpg";
                    await shaderThumbnailFactory.Create(content);
                    CreateJson(content);
                    progress++;
                    shaderCacheProgress = (float)progress / progressMax;
                }
            }
        }

        /// <summary>
        /// Serializes with Unity's JsonUtility and writes to contentCacheFolder + uniqueName +
        /// ".json", so two files with the same unique name share one cache file.
        /// </summary>
        private void CreateJson(PolymorphicContentData contentData)
        {
            string rawContent = JsonUtility.ToJson(contentData);
            AtomicJsonFile.Write(ContentPathManager.contentCacheFolder + contentData.uniqueName + ".json", rawContent);
        }
        
        /// <summary>
        /// One top-level content subfolder. parentPath is its path relative to the type root, and
        /// childPathList holds the files under it, also relative.
        /// </summary>
        [System.Serializable]
        public struct ContentPath
        {
            public string parentPath;
            public List<string> childPathList;
        }
    }
}
