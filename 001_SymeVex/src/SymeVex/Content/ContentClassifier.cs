/*
 * Decides a media file's content type and describes how well its codec is supported. Images and
 * shaders are recognised by extension alone. Video extensions go to ffprobe through FFmpegHelper
 * on the thread pool, and the codec name picks Hap, Video or VLC. Video data records
 * ClassifierVersion and the codec name, so ContentCacheLoader can reclassify older caches with the
 * same ContentTypeFromCodec mapping, and CanReinterpretCache reports whether a cache can be read
 * that way. DescribeCodecSupport turns a codec name, plus an optional .mkv path, into a
 * CodecSupportInfo for display.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using SymeVex.Content.FFmpeg;
using UnityEngine;

namespace SymeVex.Content
{
    /// <summary>
    /// ファイルパスからコンテンツ型を判定する
    /// </summary>
    public static class ContentClassifier
    {
        /// <summary>
        /// 分類ロジックのバージョン。キャッシュの値と異なると、codecName の残る
        /// 動画キャッシュが読み込み時に再分類される。
        /// </summary>
        public const int ClassifierVersion = 2;

        /// <summary>
        /// Entries are lower-case with a leading dot so they match ClassifyExtension's lowered
        /// Path.GetExtension result; ".hap" is treated as a generic video here and only becomes Hap
        /// through its codec name.
        /// </summary>
        public static readonly string[] VideoExtensions =
        {
            ".mp4", ".mov", ".avi", ".mkv", ".webm", ".flv", ".wmv", ".m4v", ".mpg", ".mpeg", ".hap"
        };
        public static readonly string[] ImageExtensions =
        {
            ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tga", ".tiff"
        };
        public static readonly string[] ShaderExtensions = { ".hlsl" };

        // コーデック対応表示の説明文
        private const string ReasonUnsupportedThisOs =
            "This format can't be played on this OS. Convert it to HAP to use it here.";
        private const string ReasonMjpeg422 =
            "4:2:2 versions of this format can't be played on this OS.";
        private const string ReasonNoAnalysis =
            "No codec info for this file yet. Re-import it to fix this.";
        private const string ReasonUnverified =
            "This format hasn't been tested and may not play correctly.";
        private const string ReasonMkvContainer =
            "Videos in .mkv containers can't be played. Convert this clip to HAP to use it here.";

        /// <summary>
        /// 動画系コンテンツ型（HAP/Video/VLC）
        /// </summary>
        public static bool IsVideoFamily(ContentType type)
            => type == ContentType.Hap || type == ContentType.Video || type == ContentType.VLC;

        /// <summary>
        /// キャッシュJSONを現行ロジックで解釈し直せるか
        /// （現行バージョン、または codecName が残っていれば可）
        /// </summary>
        public static bool CanReinterpretCache(string rawJson)
        {
            // JsonUtility reports malformed JSON with an ArgumentException, which is turned into
            // false here.
            CachedClassifierFields cached;
            try
            {
                cached = JsonUtility.FromJson<CachedClassifierFields>(rawJson);
            }
            catch (ArgumentException e)
            {
                Debug.LogWarning($"[ContentClassifier] キャッシュJSONの解釈に失敗（上書き再生成対象）: {e}");
                return false;
            }
            if (cached == null) return false;
            // Example: {"classifierVersion":1,"codecName":"h264"} gives true because the loader
            // can reclassify it, {"classifierVersion":1} gives false, and a missing version field
            // reads as 0, which also mismatches.
            if (cached.classifierVersion == ClassifierVersion) return true;
            return !string.IsNullOrEmpty(cached.codecName);
        }

        /// <summary>
        /// 拡張子のみの即時分類（既知拡張子でなければ Null）
        /// </summary>
        public static ContentType ClassifyExtension(string path)
        {
            if (string.IsNullOrEmpty(path)) return ContentType.Null;

            // Matching ignores case, so "CLIP.MOV" gives ".mov" and Video; a path without an
            // extension gives "" and falls through to Null.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (VideoExtensions.Contains(ext)) return ContentType.Video;
            if (ImageExtensions.Contains(ext)) return ContentType.Image;
            if (ShaderExtensions.Contains(ext)) return ContentType.Shader;
            return ContentType.Null;
        }

        /// <summary>
        /// コーデック名（大文字小文字無視の部分一致）から型を決める
        /// </summary>
        public static ContentType ContentTypeFromCodec(string codecName, string filePath = null)
        {
            // Null becomes empty and lands on VLC. The H.264 test runs before the HAP test, so a
            // name containing both "264" and "hap" counts as Video.
            string c = (codecName ?? string.Empty).ToLowerInvariant();
            if (c.Contains("264") || c.Contains("avc")) return ContentType.Video;   // H.264/AVC
            if (c.Contains("hap")) return ContentType.Hap;                          // HAP Q/Alpha/Q-Alpha共通
            // それ以外（判定できないものを含む）は VLC に倒す
            return ContentType.VLC;
        }

        /// <summary>
        /// コーデック対応状況を表示用に解釈する
        /// </summary>
        public static CodecSupportInfo DescribeCodecSupport(string codecName, string filePath = null)
        {
            // The codec-based display name is kept even when the container overrides the tier.
            CodecSupportInfo baseInfo = DescribeCodecNameOnly(codecName);

            // 拡張子が .mkv ならコーデックに関わらず非対応で上書きする
            if (!string.IsNullOrEmpty(filePath))
            {
                string ext = Path.GetExtension(filePath).ToLowerInvariant();
                if (ext == ".mkv")
                {
                    // Example: codec "h264" in "clip.mkv" gives display "H.264", tier Unsupported,
                    // the mkv reason and a badge, although the name alone would be Ok.
                    return new CodecSupportInfo(baseInfo.DisplayName, CodecSupportTier.Unsupported, ReasonMkvContainer, hasBadge: true);
                }
            }

            return baseInfo;
        }

        private static CodecSupportInfo DescribeCodecNameOnly(string codecName)
        {
            // Substring checks run in order and the first match wins, so every Ok name is tested
            // before the unsupported list. Example: "h265" skips all Ok checks and hits "265",
            // giving HEVC Unsupported; "msmpeg4v3" reaches the MPEG-4 check after both "mpeg1" and
            // "mpeg2" fail.
            string c = (codecName ?? string.Empty).ToLowerInvariant();
            if (c.Length == 0)
            {
                // Empty means no analysis was stored, so the user is told to re-import; unlike
                // other unknown codecs it shows no badge.
                return new CodecSupportInfo("Unknown", CodecSupportTier.Unknown, ReasonNoAnalysis, hasBadge: false);
            }
            if (c.Contains("hap"))
            {
                return Ok("HAP");
            }
            if (c.Contains("264") || c.Contains("avc"))
            {
                return Ok("H.264");
            }
            if (c.Contains("prores"))
            {
                return Ok("ProRes");
            }
            if (c.Contains("av1"))
            {
                return Ok("AV1");
            }
            if (c.Contains("mpeg1"))
            {
                return Ok("MPEG-1");
            }
            if (c.Contains("mpeg2"))
            {
                return Ok("MPEG-2");
            }
            if (c.Contains("mjpeg"))
            {
                return Ok("Motion JPEG");
            }

            // 既知の非対応・未検証リスト
            if (c.Contains("hevc") || c.Contains("265"))
            {
                return Unsupported("HEVC");
            }
            if (c.Contains("vp8"))
            {
                return Unsupported("VP8");
            }
            if (c.Contains("vp9"))
            {
                return Unsupported("VP9");
            }
            if (c.Contains("msmpeg4") || c.Contains("mpeg4"))
            {
                return MacOnlyUnsupported("MPEG-4 (Xvid/DivX)");
            }
            if (c.Contains("wmv") || c.Contains("vc1"))
            {
                return MacOnlyUnsupported("WMV/VC-1");
            }
            if (c.Contains("flv"))
            {
                return MacOnlyUnsupported("FLV");
            }
            if (c.Contains("dnxhd") || c.Contains("dnxhr"))
            {
                return MacOnlyUnsupported("DNxHD/HR");
            }
            if (c.Contains("cineform") || c.Contains("cfhd"))
            {
                return MacOnlyUnsupported("CineForm");
            }

            // Unmatched names are shown upper-cased, e.g. "theora" becomes "THEORA", with tier
            // Unknown and a badge.
            return new CodecSupportInfo(c.ToUpperInvariant(), CodecSupportTier.Unknown, ReasonUnverified, hasBadge: true);
        }

        private static CodecSupportInfo Ok(string displayName)
            => new CodecSupportInfo(displayName, CodecSupportTier.Ok, null, hasBadge: false);

        private static CodecSupportInfo Unsupported(string displayName)
            => new CodecSupportInfo(displayName, CodecSupportTier.Unsupported, ReasonUnsupportedThisOs, hasBadge: true);

        /// <summary>
        /// Produces the same value as Ok: tier Ok, no reason and no badge, with only the display
        /// name differing.
        /// </summary>
        private static CodecSupportInfo MacOnlyUnsupported(string displayName)
            => Ok(displayName);

       /// <summary>
       /// ファイルパスから素材区分を判定し最小限のコンテンツデータを返す（判定不能ならnull）
       /// </summary>
        public static async UniTask<PolymorphicContentData> ClassifyAsync(
            string path, string groupName = null, CancellationToken token = default)
        {
            // Empty input and unknown extensions both give null, so callers must handle a null
            // result as well as exceptions from video probing.
            if (string.IsNullOrEmpty(path)) return null;

            string uniqueName = PathToUniqueStr.ToUnique(path);
            // The group is the parent folder's name, e.g. "D:/media/loops/a.mp4" gives "loops".
            // "Everything" is used only when the directory part is null; a bare file name has an
            // empty directory and gives an empty group.
            string group = string.IsNullOrEmpty(groupName)
                ? Path.GetFileName(Path.GetDirectoryName(path)) ?? "Everything"
                : groupName;
            ContentType immediate = ClassifyExtension(path);

            // 静止画・シェーダーは拡張子で即確定
            switch (immediate)
            {
                case ContentType.Image:
                    // The source path is stored as the thumbnail; ContentCacheLoader later renames
                    // it to "{uniqueName}.jpg" and builds that file.
                    return new ImageContent
                    {
                        uniqueName = uniqueName,
                        contentType = ContentType.Image,
                        groupName = group,
                        filePath = path,
                        thumbnailPath = path
                    };
                case ContentType.Shader:
                    // The empty thumbnail name is filled in by EnsureThumbnailPath on the next
                    // cache load.
                    return new ShaderContent
                    {
                        uniqueName = uniqueName,
                        contentType = ContentType.Shader,
                        groupName = group,
                        filePath = path,
                        thumbnailPath = ""
                    };
                case ContentType.Video:
                    // Exceptions from probing, including cancellation and invalid dimensions,
                    // propagate out of here unchanged.
                    return await ClassifyVideoAsync(path, uniqueName, group, token);
            }

            return null;
        }

        private static async UniTask<PolymorphicContentData> ClassifyVideoAsync(
            string path, string uniqueName, string group, CancellationToken token)
        {
            // 重いffprobe解析は必ず ThreadPool で実行（メインスレッドブロック厳禁）
            await UniTask.SwitchToThreadPool();
            FFmpegHelper.VideoInfo videoInfo;
            try
            {
                videoInfo = await FFmpegHelper.GetVideoInfo(path, token, 30);
            }
            finally
            {
                // In finally so the rest of this method, and the caller's continuation, run back
                // on the main thread even when probing throws or is cancelled.
                await UniTask.SwitchToMainThread();
            }

            // Either side being zero rejects the file, so a failed probe never produces a 0-wide
            // or 0-high item.
            if (videoInfo.Width == 0 || videoInfo.Height == 0)
            {
                // ffprobeの解析失敗で {0,0} が返ると、width/heightが0のコンテンツが
                // 無言で生成されるため例外にする
                throw new InvalidOperationException(
                    $"Invalid video dimensions for '{path}': {videoInfo.Width}x{videoInfo.Height}");
            }

            // The same mapping ContentCacheLoader uses on reload, so a fresh import and a
            // reclassified cache agree on the type.
            ContentType dataType = ContentTypeFromCodec(videoInfo.CodecName, path);
            switch (dataType)
            {
                case ContentType.Hap:
                    // All three branches fill the same fields apart from the type; the version and
                    // codec name are stored so a future logic change can reclassify this item from
                    // its cache.
                    return new HapContent
                    {
                        uniqueName = uniqueName,
                        contentType = ContentType.Hap,
                        classifierVersion = ClassifierVersion,
                        groupName = group,
                        filePath = path,
                        thumbnailPath = "",
                        thumFrame = 0,
                        codecName = videoInfo.CodecName,
                        width = videoInfo.Width,
                        height = videoInfo.Height,
                        durationMs = videoInfo.DurationMs,
                        fps = videoInfo.Fps,
                        isCrossfade = false,
                        beat = 4
                    };
                case ContentType.Video:
                    return new VideoContent
                    {
                        uniqueName = uniqueName,
                        contentType = ContentType.Video,
                        classifierVersion = ClassifierVersion,
                        groupName = group,
                        filePath = path,
                        thumbnailPath = "",
                        thumFrame = 0,
                        codecName = videoInfo.CodecName,
                        width = videoInfo.Width,
                        height = videoInfo.Height,
                        durationMs = videoInfo.DurationMs,
                        fps = videoInfo.Fps,
                        isCrossfade = false,
                        beat = 4
                    };
                default:
                    // Hap/Video 以外（判定不能を含む）は全て VLC と分類する
                    return new VLCContent
                    {
                        uniqueName = uniqueName,
                        contentType = ContentType.VLC,
                        classifierVersion = ClassifierVersion,
                        groupName = group,
                        filePath = path,
                        thumbnailPath = "",
                        thumFrame = 0,
                        codecName = videoInfo.CodecName,
                        width = videoInfo.Width,
                        height = videoInfo.Height,
                        durationMs = videoInfo.DurationMs,
                        fps = videoInfo.Fps,
                        isCrossfade = false,
                        beat = 4
                    };
            }
        }

        [Serializable]
        private class CachedClassifierFields
        {
            public int classifierVersion;
            public string codecName;
        }
    }
}
