/*
 * Rebuilds the in-memory content catalogue from the JSON cache files under the content cache
 * folder. LoadAllCache clears six per-type lists and reads each file's contentType through
 * PolymorphicContentData. Video-family entries with a different classifierVersion can first be
 * reclassified and rewritten by ReconcileClassifierFreshness. The JSON then goes to a CacheTo*
 * method that deserializes the concrete type, sets isMissing when the media file cannot be found,
 * fills in a thumbnail name and asks a thumbnail factory to build an absent thumbnail. Files that
 * cannot be parsed are renamed to ".corrupt" so later scans skip them.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SymeVex.Content
{
    /// <summary>
    /// Scene component that owns the per-type lists; ContentDataStorage drives it through
    /// LoadAllCache and reads the lists afterwards.
    /// </summary>
    public class ContentCacheLoader : MonoBehaviour
    {
        /// <summary>
        /// Inspector-assigned factories, called synchronously during a load whenever a present
        /// item's thumbnail file is absent; VLC entries have no factory and never get one generated
        /// here.
        /// </summary>
        [SerializeField] private HapThumbnailFactory hapThumbnailFactory;
        [SerializeField] private VideoThumbnailFactory videoThumbnailFactory;
        [SerializeField] private ShaderThumbnailFactory shaderThumbnailFactory;
        [SerializeField] private ImageThumbnailFactory imageThumbnailFactory;

        /// <summary>
        /// Cleared and refilled in place on every LoadAllCache, so the list objects stay the same
        /// across reloads.
        /// </summary>
        [SerializeField] private List<TempContent> tempContents = new List<TempContent>();
        [SerializeField] private List<HapContent> hapContents = new List<HapContent>();
        [SerializeField] private List<VideoContent> videoContents = new List<VideoContent>();
        [SerializeField] private List<VLCContent> vlcContents = new List<VLCContent>();
        [SerializeField] private List<ImageContent> imageContents = new List<ImageContent>();
        [SerializeField] private List<ShaderContent> shaderContents = new List<ShaderContent>();

        /// <summary>
        /// These return the live lists rather than copies, so anyone holding one sees the next
        /// reload's contents and can edit what the loader holds.
        /// </summary>
        public List<HapContent> HapContents => hapContents;
        public List<VideoContent> VideoContents => videoContents;
        public List<VLCContent> VLCContents => vlcContents;
        public List<ImageContent> ImageContents => imageContents;
        public List<ShaderContent> ShaderContents => shaderContents;
        public List<TempContent> TempContents => tempContents;

        /// <summary>
        /// filePath が存在すればそのまま、無ければ baseFolder + filePath を
        /// 試し (従来ファイル名のみ保存だった形式を解決する)、実在しない場合は null
        /// </summary>
        private string ResolveFilePath(string filePath, string baseFolder)
        {
            // An absolute or already-valid path wins; only a bare file name falls through to
            // baseFolder, joined with a single separator.
            if (File.Exists(filePath)) return filePath;
            // Example: filePath "/clip.mov" with baseFolder "C:/media/hap" becomes
            // "C:/media/hap/clip.mov"; leading slashes and backslashes are trimmed so the join has
            // one separator.
            string candidate = baseFolder + "/" + filePath.TrimStart('/', '\\');
            return File.Exists(candidate) ? candidate : null;
        }

        /// <summary>
        /// Only an empty or null thumbnailPath is replaced; an existing name is kept even if that
        /// file is absent, in which case the caller's factory check handles it.
        /// </summary>
        private void EnsureThumbnailPath(PolymorphicContentData content, string cachePath)
        {
            if (!string.IsNullOrEmpty(content.thumbnailPath)) return;

            content.thumbnailPath = content.uniqueName + ".jpg";
            // The name change is written back at once so the cache file and the in-memory object
            // agree on the next load.
            AtomicJsonFile.Write(cachePath, JsonUtility.ToJson(content));
        }

        /// <summary>
        /// パースや解釈に失敗したキャッシュJSONを ".corrupt" 拡張子に退避し、
        /// "*.json" 走査対象から外して毎回の再パース失敗を防ぐ
        /// </summary>
        private void QuarantineCorruptCache(string path, string reason)
        {
            Debug.LogWarning($"[ContentCacheLoader] 破損キャッシュを隔離します: {path} ({reason})");
            // A failed move is only logged; the file stays a ".json" and is tried again, and
            // quarantined again, on the next load.
            try
            {
                string quarantinePath = path + ".corrupt";
                // File.Move throws when the destination already exists, so an earlier quarantined
                // copy of the same path is deleted first.
                if (File.Exists(quarantinePath)) File.Delete(quarantinePath);
                File.Move(path, quarantinePath);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[ContentCacheLoader] 破損キャッシュの隔離に失敗: {path} ({e})");
            }
        }

        /// <summary>
        /// The cache folder must exist: Directory.GetFiles throws for a missing folder and this
        /// call sits outside the per-file try, so the whole load fails.
        /// </summary>
        public void LoadAllCache()
        {
            tempContents.Clear();
            hapContents.Clear();
            videoContents.Clear();
            vlcContents.Clear();
            imageContents.Clear();
            shaderContents.Clear();

            // Subfolders are searched too; quarantined files end in ".corrupt" and no longer match
            // the pattern.
            var jsonPaths = Directory.GetFiles(ContentPathManager.contentCacheFolder, "*.json", SearchOption.AllDirectories);
            int staleSkipCount = 0;
            foreach (var path in jsonPaths)
            {
                // Separates a file that could not be read or parsed, which is quarantined, from
                // one that parsed but failed later, which is only logged and kept.
                bool parsed = false;
                try
                {
                    var rawJson = File.ReadAllText(path);
                    var content = JsonUtility.FromJson<PolymorphicContentData>(rawJson);
                    // A null result counts as a parse failure; the continue still leaves through
                    // the loop.
                    if (content == null)
                    {
                        QuarantineCorruptCache(path, "JSONのパースに失敗（null）");
                        continue;
                    }
                    // From here on an exception no longer quarantines the file, because the JSON
                    // itself was readable.
                    parsed = true;
                    // 型はキャッシュJSONの contentType が正源。再分類は
                    // classifierVersion が古い動画キャッシュのみで行う。
                    if (ContentClassifier.IsVideoFamily(content.contentType) &&
                        content.classifierVersion != ContentClassifier.ClassifierVersion)
                    {
                        // Both the text and content.contentType may change here, so the switch
                        // below dispatches on the new type and deserializes the rewritten JSON.
                        rawJson = ReconcileClassifierFreshness(content, rawJson, path, ref staleSkipCount);
                    }
                    // A contentType outside these six cases, such as ContentType.Null, matches
                    // nothing and the entry goes into no list.
                    switch (content.contentType)
                    {
                        case ContentType.Hap:
                            CacheToHapContent(rawJson, path);
                            break;
                        case ContentType.Video:
                            CacheToVideoContent(rawJson, path);
                            break;
                        case ContentType.VLC:
                            CacheToVLCContent(rawJson, path);
                            break;
                        case ContentType.Image:
                            CacheToImageContent(rawJson, path);
                            break;
                        case ContentType.Shader:
                            CacheToShaderContent(rawJson, path);
                            break;
                        case ContentType.Temp:
                            CacheToTempContent(rawJson, path);
                            break;
                    }
                }
                catch (System.Exception e)
                {
                    // Any exception from reading or parsing one entry moves that file aside, so
                    // one bad cache never aborts the rest of the scan and is not re-parsed next
                    // run. A failure after a successful parse is only logged and retried next load.
                    if (parsed)
                    {
                        Debug.LogWarning($"[ContentCacheLoader] キャッシュの読み込みに失敗: {path} ({e})");
                        continue;
                    }
                    QuarantineCorruptCache(path, e.ToString());
                    continue;
                }
            }

            // One summary warning per load instead of one per skipped file.
            if (staleSkipCount > 0)
            {
                Debug.LogWarning(
                    $"[ContentCacheLoader] classifierVersion不一致だがcodecName未保存のため再分類スキップ: {staleSkipCount}件（次回の再取り込みで解消）");
            }
        }

        /// <summary>
        /// 古い classifierVersion のキャッシュに codecName が残っている場合だけ
        /// 新ロジックで再分類する。codecName 未保存の動画キャッシュは再分類できない
        /// ため現在の型を維持する（次回の再取り込みで解消）。
        /// </summary>
        private string ReconcileClassifierFreshness(PolymorphicContentData content, string rawJson,
            string cachePath, ref int staleSkipCount)
        {
            // Reparses the same text into a small probe type to read codecName and filePath, which
            // the base data type is not relied on to carry.
            var probe = JsonUtility.FromJson<ClassifierProbeFields>(rawJson);
            string codecName = probe != null ? probe.codecName : null;
            // Without a stored codec name the type cannot be recomputed; the file is left
            // untouched, so it stays stale and is counted again on every load until it is
            // re-imported.
            if (string.IsNullOrEmpty(codecName))
            {
                staleSkipCount++;
                return rawJson;
            }

            // Example: codecName "h264" gives Video, "hap_alpha" gives Hap, and "prores" gives
            // VLC, since only H.264/AVC and HAP names have their own types.
            ContentType reclassified = ContentClassifier.ContentTypeFromCodec(codecName, probe.filePath);
            // Rewritten even when the type is unchanged, so the stored classifierVersion becomes
            // current and this file is not reconsidered on later loads.
            string rewritten = RewriteToType(rawJson, reclassified, codecName);

            if (reclassified != content.contentType)
            {
                Debug.Log($"[ContentCacheLoader] 分類ロジック更新に伴い再分類: " +
                          $"{content.uniqueName} {content.contentType}→{reclassified} ({codecName})");
                // Changing the already parsed object is what makes LoadAllCache's switch pick the
                // new type.
                content.contentType = reclassified;
            }

            // If this write throws, parsed is already true in LoadAllCache, so the entry is logged
            // and skipped for this load rather than quarantined.
            AtomicJsonFile.Write(cachePath, rewritten);
            return rewritten;
        }

        /// <summary>
        /// キャッシュJSONを指定の型名・classifierVersionに書き換える
        /// </summary>
        private static string RewriteToType(string rawJson, ContentType newType, string codecName)
        {
            // Deserializing into the target class keeps the fields that class shares with the old
            // JSON; JsonUtility ignores the rest, and ToJson then writes only the target class's
            // fields.
            switch (newType)
            {
                case ContentType.Hap:
                    var hap = JsonUtility.FromJson<HapContent>(rawJson);
                    hap.typeName = typeof(HapContent).FullName;
                    hap.contentType = ContentType.Hap;
                    hap.classifierVersion = ContentClassifier.ClassifierVersion;
                    hap.codecName = codecName;
                    return JsonUtility.ToJson(hap);

                case ContentType.Video:
                    var video = JsonUtility.FromJson<VideoContent>(rawJson);
                    video.typeName = typeof(VideoContent).FullName;
                    video.contentType = ContentType.Video;
                    video.classifierVersion = ContentClassifier.ClassifierVersion;
                    video.codecName = codecName;
                    return JsonUtility.ToJson(video);

                // Every type other than Hap and Video becomes VLC, which covers every other value
                // ContentTypeFromCodec can return.
                default:
                    var vlc = JsonUtility.FromJson<VLCContent>(rawJson);
                    vlc.typeName = typeof(VLCContent).FullName;
                    vlc.contentType = ContentType.VLC;
                    vlc.classifierVersion = ContentClassifier.ClassifierVersion;
                    vlc.codecName = codecName;
                    return JsonUtility.ToJson(vlc);
            }
        }

        /// <summary>
        /// Hap, Video, Image and Shader loading share this shape: deserialize, resolve the media
        /// path, flag a missing file, otherwise ensure a thumbnail name and generate the thumbnail
        /// if its file is absent.
        /// </summary>
        private void CacheToHapContent(string rawJson, string cachePath)
        {
            HapContent hapContent = JsonUtility.FromJson<HapContent>(rawJson);

            // Only the null check on the result is used; the stored filePath itself is not
            // replaced by the resolved path.
            string resolvedPath = ResolveFilePath(hapContent.filePath, ContentPathManager.hapFolder);
            if (resolvedPath == null)
            {
                // Missing media is still listed, flagged, so it stays visible; no thumbnail work
                // or cache rewrite happens for it.
                hapContent.isMissing = true;
                hapContents.Add(hapContent);
                return;
            }
            hapContent.isMissing = false;
            EnsureThumbnailPath(hapContent, cachePath);

            // Folder and file name are concatenated directly, with no separator added between
            // them.
            if (!File.Exists(ContentPathManager.thumbnailFolder + hapContent.thumbnailPath))
            {
                hapThumbnailFactory.Create(hapContent);
            }
            hapContents.Add(hapContent);
        }

        private void CacheToVideoContent(string rawJson, string cachePath)
        {
            VideoContent videoContent = JsonUtility.FromJson<VideoContent>(rawJson);

            // Video and VLC entries both fall back to the videos folder.
            string resolvedPath = ResolveFilePath(videoContent.filePath, ContentPathManager.videosFolder);
            if (resolvedPath == null)
            {
                videoContent.isMissing = true;
                videoContents.Add(videoContent);
                return;
            }
            videoContent.isMissing = false;
            EnsureThumbnailPath(videoContent, cachePath);

            if (!File.Exists(ContentPathManager.thumbnailFolder + videoContent.thumbnailPath))
            {
                videoThumbnailFactory.Create(videoContent);
            }
            videoContents.Add(videoContent);
        }

        /// <summary>
        /// VLC entries get a thumbnail name but no thumbnail generation and no check that the
        /// thumbnail file exists.
        /// </summary>
        private void CacheToVLCContent(string rawJson, string cachePath)
        {
            VLCContent vlcContent = JsonUtility.FromJson<VLCContent>(rawJson);

            string resolvedPath = ResolveFilePath(vlcContent.filePath, ContentPathManager.videosFolder);
            if (resolvedPath == null)
            {
                vlcContent.isMissing = true;
                vlcContents.Add(vlcContent);
                return;
            }
            vlcContent.isMissing = false;
            EnsureThumbnailPath(vlcContent, cachePath);

            vlcContents.Add(vlcContent);
        }

        private void CacheToImageContent(string rawJson, string cachePath)
        {
            ImageContent imageContent = JsonUtility.FromJson<ImageContent>(rawJson);

            string resolvedPath = ResolveFilePath(imageContent.filePath, ContentPathManager.imageFolder);
            if (resolvedPath == null)
            {
                imageContent.isMissing = true;
                imageContents.Add(imageContent);
                return;
            }
            imageContent.isMissing = false;

            // サムネイルファイル名は {uniqueName}.jpg に揃え、不一致ならキャッシュを書き直す
            string expectedThumbnailPath = imageContent.uniqueName + ".jpg";
            // Unlike EnsureThumbnailPath, any differing name is replaced, not just an empty one;
            // ClassifyAsync stores an image's source path as its thumbnailPath, so the first load
            // after import rewrites it to "{uniqueName}.jpg".
            if (imageContent.thumbnailPath != expectedThumbnailPath)
            {
                imageContent.thumbnailPath = expectedThumbnailPath;
                AtomicJsonFile.Write(cachePath, JsonUtility.ToJson(imageContent));
            }
            if (!File.Exists(ContentPathManager.thumbnailFolder + imageContent.thumbnailPath))
            {
                imageThumbnailFactory.Create(imageContent);
            }
            imageContents.Add(imageContent);
        }

        private void CacheToShaderContent(string rawJson, string cachePath)
        {
            ShaderContent shaderContent = JsonUtility.FromJson<ShaderContent>(rawJson);

            string resolvedPath = ResolveFilePath(shaderContent.filePath, ContentPathManager.shaderFolder);
            if (resolvedPath == null)
            {
                shaderContent.isMissing = true;
                shaderContents.Add(shaderContent);
                return;
            }
            shaderContent.isMissing = false;
            EnsureThumbnailPath(shaderContent, cachePath);

            if (!File.Exists(ContentPathManager.thumbnailFolder + shaderContent.thumbnailPath))
            {
                shaderThumbnailFactory.Create(shaderContent);
            }
            shaderContents.Add(shaderContent);
        }

        /// <summary>
        /// Temp entries are checked only at their stored path, with no base-folder fallback, and
        /// get no thumbnail name, generation or cache rewrite.
        /// </summary>
        private void CacheToTempContent(string rawJson, string _)
        {
            TempContent tempContent = JsonUtility.FromJson<TempContent>(rawJson);
            if (!File.Exists(tempContent.filePath))
            {
                tempContent.isMissing = true;
                tempContents.Add(tempContent);
                return;
            }
            tempContent.isMissing = false;
            tempContents.Add(tempContent);
        }

        /// <summary>
        /// Serializable so JsonUtility can fill it; only these two fields are read from a cache
        /// file and the others are ignored.
        /// </summary>
        [System.Serializable]
        private class ClassifierProbeFields
        {
            public string codecName;
            public string filePath;
        }
    }
}
