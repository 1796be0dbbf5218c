/*
 * Serializable metadata records for content items, built on one base class whose virtual
 * properties give file path, codec, size, duration, fps and hot cues with empty defaults, so
 * callers can read them without casting. The base constructor stores the runtime type's full name
 * in typeName. FromCacheJson reads that name back from cached JSON and parses the JSON again as
 * the matching subclass. Two MonoBehaviour factories write JPG thumbnails into the thumbnail
 * folder: one shrinks an image file with a GPU blit, the other opens a HAP file in a temporary
 * player, seeks to a frame and reads the rendered texture back.
 */
using JetBrains.Annotations;
using UnityEngine;
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;

namespace SymeVex.Content
{
    [Serializable]
    public class PolymorphicContentData
    {
        /// <summary>
        /// Set to GetType().FullName by the constructor and compared against typeof(T).FullName
        /// when a cache is loaded, so renaming or moving a subclass makes its old cache entries
        /// load as the plain base class.
        /// </summary>
        public string typeName;
        /// <summary>
        /// Both thumbnail factories use this as the base name of the thumbnail file when
        /// thumbnailPath is empty.
        /// </summary>
        public string uniqueName;
        public ContentType contentType;
        public string groupName;
        /// <summary>
        /// Relative to ContentPathManager.thumbnailFolder; the factories fill it with uniqueName +
        /// ".jpg" only when it is null or empty, so an existing name is reused and its file
        /// overwritten.
        /// </summary>
        public string thumbnailPath;

        /// <summary>
        /// 対応するファイルが見つからなかったメタデータに立つフラグ。
        /// </summary>
        public bool isMissing;

        /// <summary>
        /// マルチバイト（CJK）文字を含むファイル名かどうか。
        /// </summary>
        public bool hasMultibyteName;

        /// <summary>
        /// 自動タグ／分類を計算した分類器のバージョン。
        /// </summary>
        public int classifierVersion;

        /// <summary>
        /// 自動タグが付けたタグ。ユーザー操作のタグが入る <see cref="tags"/> とは保存先を分けている。
        /// </summary>
        public List<string> autoTags = new();

        public List<string> tags = new();

        /// <summary>
        /// The base returns null or zero for every video property; subclasses with matching fields
        /// override these, so content without video data reads as empty rather than failing.
        /// </summary>
        public virtual List<HotCueData> HotCues => null;

        public virtual string CodecName => null;
        public virtual int VideoWidth => 0;
        public virtual int VideoHeight => 0;
        public virtual long VideoDurationMs => 0L;
        public virtual float VideoFps => 0f;
        public virtual string SourceFilePath => null;

        /// <summary>
        /// Because typeName comes from GetType(), each subclass instance records its own full name;
        /// subclasses without a constructor of their own keep ContentType.Null until the field is
        /// assigned or deserialized.
        /// </summary>
        public PolymorphicContentData()
        {
            typeName = GetType().FullName;
            contentType = ContentType.Null;
        }

        /// <summary>
        /// MemberwiseClone copies field values only, so tags, autoTags and any hotCues list stay
        /// shared between the copy and the original, and changing one list changes both.
        /// </summary>
        public PolymorphicContentData ShallowCopy()
        {
            return (PolymorphicContentData)MemberwiseClone();
        }

        /// <summary>
        /// Only when the type name already parsed into baseData equals T's full name is the whole
        /// JSON parsed a second time as T, which fills the subclass fields; otherwise it returns
        /// false and derivedData stays null.
        /// </summary>
        public static bool TryCast<T>(
            PolymorphicContentData baseData,
            string jsonData,
            [CanBeNull] out T derivedData
        )
            where T : PolymorphicContentData
        {
            derivedData = null;
            if (baseData.typeName != typeof(T).FullName)
            {
                return false;
            }

            derivedData = JsonUtility.FromJson<T>(jsonData);
            return true;
        }

        [CanBeNull]
        public static PolymorphicContentData FromCacheJson(string json)
        {
            PolymorphicContentData metadata;
            try
            {
                // The first parse reads only base fields, which is enough to learn typeName;
                // malformed JSON surfaces as ArgumentException and is turned into a null result,
                // while other exception types are not caught here.
                metadata = JsonUtility.FromJson<PolymorphicContentData>(json);
            }
            catch (ArgumentException)
            {
                return null;
            }

            if (metadata == null)
            {
                return null;
            }

            // Each check is an exact name match, so at most one branch can succeed; for example
            // JSON whose typeName is "SymeVex.Content.VideoContent" fails the HapContent check,
            // then matches and is parsed again as VideoContent.
            if (TryCast<HapContent>(metadata, json, out var hap))
            {
                return hap;
            }

            if (TryCast<VideoContent>(metadata, json, out var video))
            {
                return video;
            }

            if (TryCast<VLCContent>(metadata, json, out var vlc))
            {
                return vlc;
            }

            if (TryCast<ImageContent>(metadata, json, out var image))
            {
                return image;
            }

            if (TryCast<ShaderContent>(metadata, json, out var shader))
            {
                return shader;
            }

            if (TryCast<TempContent>(metadata, json, out var tempContent))
            {
                return tempContent;
            }

            // Any type name not tested above, including NDIContent, ExternalVideoContent,
            // NodeContent and CustomContentData, comes back as the base instance holding only the
            // base fields.
            return metadata;
        }
    }

    /// <summary>
    /// Hot Cue 1 スロット分の永続データ（8 スロット固定）。
    /// </summary>
    [Serializable]
    public class HotCueData
    {
        /// <summary>
        /// Fixed slot count per content; the hotCues lists below start empty and are not sized to
        /// it here.
        /// </summary>
        public const int SlotCount = 8;

        /// <summary>配色番号。</summary>
        public int colorIndex;

        /// <summary>再生位置。<c>-1</c> = 未使用スロット。</summary>
        public float position = -1.0f;
    }

    [Serializable]
    public class HapContent : PolymorphicContentData
    {
        public string filePath;
        /// <summary>
        /// Frame index the HAP thumbnail is taken from; HapThumbnailFactory wraps it with modulo
        /// frameCount, so an index past the end lands back inside the clip.
        /// </summary>
        public int thumFrame;

        public string codecName;

        public int width;
        public int height;
        public long durationMs;

        public float fps;

        public bool isCrossfade;
        public int beat;
        public List<HotCueData> hotCues = new();

        public override string SourceFilePath => filePath;
        public override List<HotCueData> HotCues => hotCues;
        /// <summary>
        /// An empty or null codecName reports as "hap"; VideoContent and VLCContent return their
        /// field unchanged, null included.
        /// </summary>
        public override string CodecName => string.IsNullOrEmpty(codecName) ? "hap" : codecName;
        public override int VideoWidth => width;
        public override int VideoHeight => height;
        public override long VideoDurationMs => durationMs;
        public override float VideoFps => fps;
    }

    public class ImageContent : PolymorphicContentData
    {
        public string filePath;
        public override string SourceFilePath => filePath;
    }

    public class CustomContentData : PolymorphicContentData
    {
        public RenderTexture renderTexture;
    }

    public class NDIContent : PolymorphicContentData
    {
        public string ndiName;

        public NDIContent()
        {
            contentType = ContentType.NDI;
        }
    }

    public class ExternalVideoContent : PolymorphicContentData
    {
        public string sourceName;

        public ExternalVideoContent()
        {
            contentType = ContentType.Spout;
        }
    }

    [Serializable]
    public class ShaderContent : PolymorphicContentData
    {
        public string filePath;
        public override string SourceFilePath => filePath;
    }

    [Serializable]
    public class VideoContent : PolymorphicContentData
    {
        public string filePath;
        public int thumFrame;

        public string codecName;

        public int width;
        public int height;
        public long durationMs;

        public float fps;

        public bool isCrossfade;
        public int beat;
        public List<HotCueData> hotCues = new();

        public override string SourceFilePath => filePath;
        public override List<HotCueData> HotCues => hotCues;
        public override string CodecName => codecName;
        public override int VideoWidth => width;
        public override int VideoHeight => height;
        public override long VideoDurationMs => durationMs;
        public override float VideoFps => fps;
    }

    [Serializable]
    public class VLCContent : PolymorphicContentData
    {
        public string filePath;
        public int thumFrame;

        public string codecName;

        public int width;
        public int height;
        public long durationMs;

        public float fps;

        //BPM
        public bool isCrossfade;
        /// <summary>
        /// Defaults to 4 beats, where the other content types default to 0; VLCPlaySpeedController
        /// also replaces a stored 0 with 4 when playback starts.
        /// </summary>
        public int beat = 4;
        public List<HotCueData> hotCues = new();

        public override string SourceFilePath => filePath;
        public override List<HotCueData> HotCues => hotCues;
        public override string CodecName => codecName;
        public override int VideoWidth => width;
        public override int VideoHeight => height;
        public override long VideoDurationMs => durationMs;
        public override float VideoFps => fps;
    }

    [Serializable]
    public class TempContent : PolymorphicContentData
    {
        public ContentType realContentType;
        public string filePath;
        public int thumFrame;
        public bool isCrossfade;
        public int beat;
    }

    public class NodeContent : PolymorphicContentData
    {
        /// <summary>
        /// ノードを識別する ID。
        /// </summary>
        public string nodeId;

        /// <summary>
        /// 表示名。
        /// </summary>
        public string displayName;

        /// <summary>
        /// ノードの描画結果の RenderTexture。
        /// </summary>
        public RenderTexture renderTexture;

        /// <summary>
        /// プレビュー表示用の RenderTexture。
        /// </summary>
        public RenderTexture previewTexture;

        public NodeContent()
        {
            contentType = ContentType.Node;
        }
    }

    public class ImageThumbnailFactory : MonoBehaviour
    {
        /// <summary>
        /// サムネイルの長辺の上限（ピクセル）。
        /// </summary>
        private const int MaxEdge = 256;

        /// <summary>
        /// Runs synchronously and returns an already completed task, so the thumbnail file is
        /// written before the caller's await resumes.
        /// </summary>
        public UniTask Create(ImageContent imageContent)
        {
            if (string.IsNullOrEmpty(imageContent.thumbnailPath))
            {
                imageContent.thumbnailPath = imageContent.uniqueName + ".jpg";
            }

            // The path is first tried relative to the image folder; if no file exists there,
            // filePath is used as it stands, for example as an absolute path.
            var path = ContentPathManager.imageFolder + imageContent.filePath;
            if (!System.IO.File.Exists(path))
            {
                path = imageContent.filePath;
            }

            // The 2x2 size is only a starting point; LoadImage resizes the texture to the decoded
            // image.
            Texture2D texture = new Texture2D(2, 2);
            var bytes = System.IO.File.ReadAllBytes(path);
            texture.LoadImage(bytes);

            // 長辺を MaxEdge 以下に縮小したコピーを JPG で保存する。
            int longEdge = Mathf.Max(texture.width, texture.height);
            // A 1920x1080 image gives scale 256/1920 ≈ 0.133 and a 256x144 thumbnail; images with
            // both sides at or below 256 keep scale 1; Max(1, …) keeps a 4000x2 image at 256x1
            // instead of 0 pixels high.
            float scale = longEdge > MaxEdge ? (float)MaxEdge / longEdge : 1f;
            int thumbWidth = Mathf.Max(1, Mathf.RoundToInt(texture.width * scale));
            int thumbHeight = Mathf.Max(1, Mathf.RoundToInt(texture.height * scale));

            // 縮小は GPU 側（Blit）で行う。
            RenderTexture rt = RenderTexture.GetTemporary(thumbWidth, thumbHeight, 0, RenderTextureFormat.ARGB32);
            // ReadPixels reads from RenderTexture.active, so the previous active target is saved
            // here and restored after the read.
            var previous = RenderTexture.active;
            Graphics.Blit(texture, rt);
            RenderTexture.active = rt;

            // RGB24 drops alpha, which JPG encoding cannot store anyway.
            var thumbTexture = new Texture2D(thumbWidth, thumbHeight, TextureFormat.RGB24, false);
            thumbTexture.ReadPixels(new Rect(0, 0, thumbWidth, thumbHeight), 0, 0);
            thumbTexture.Apply();
            RenderTexture.active = previous;

            var bytesJpg = thumbTexture.EncodeToJPG();
            System.IO.File.WriteAllBytes(
                ContentPathManager.thumbnailFolder + imageContent.thumbnailPath, bytesJpg);

            // The temporary texture goes back to Unity's pool and both Texture2D objects are
            // destroyed explicitly, because the garbage collector does not free their native
            // memory.
            RenderTexture.ReleaseTemporary(rt);
            Destroy(texture);
            Destroy(thumbTexture);

            return UniTask.CompletedTask;
        }
    }

    public class HapThumbnailFactory : MonoBehaviour
    {
        /// <summary>
        /// Each call adds its own HapPlayer to this GameObject, renders into a private 192x108
        /// texture and destroys the player at the end, so concurrent calls do not share a player.
        /// </summary>
        public async UniTask Create(HapContent hapContent)
        {
            if (string.IsNullOrEmpty(hapContent.thumbnailPath))
            {
                hapContent.thumbnailPath = hapContent.uniqueName + ".jpg";
            }
            const int thumbWidth = 192;
            const int thumbHeight = 108;
            // サムネ生成専用プレイヤー。
            var thumbnailRT = new RenderTexture(thumbWidth, thumbHeight, 0, RenderTextureFormat.ARGB32);
            var tblPlayer = gameObject.AddComponent<Klak.Hap.HapPlayer>();
            tblPlayer.targetTexture = thumbnailRT;

            var filePath = ContentPathManager.hapFolder + hapContent.filePath;
            var thumFrame = hapContent.thumFrame;
            if (!System.IO.File.Exists(filePath))
            {
                filePath = hapContent.filePath;
            }

            tblPlayer.Open(filePath, Klak.Hap.HapPlayer.PathMode.LocalFileSystem);
            // With 200 frames over a streamDuration of 8, perFrame is 25 frames per unit;
            // thumFrame 250 wraps to 50 and the seek time is 50 / 25 = 2.0.
            thumFrame %= tblPlayer.frameCount;
            var perFrame = tblPlayer.frameCount / (float)tblPlayer.streamDuration;
            var time = (1.0f / perFrame) * thumFrame;
            tblPlayer.time = time;
            // Speed 0 holds the player on the seeked frame instead of advancing.
            tblPlayer.speed = 0;

            // Waiting five frames gives the player time to decode and draw the seeked frame into
            // thumbnailRT before it is read back.
            await UniTask.DelayFrame(5);

            Texture2D image = new Texture2D(thumbWidth, thumbHeight, TextureFormat.ARGB32, false);
            RenderTexture.active = thumbnailRT;
            image.ReadPixels(new Rect(0, 0, thumbnailRT.width, thumbnailRT.height), 0, 0);
            image.Apply();
            var bytes = image.EncodeToJPG();
            PathToUniqueStr.ToUnique(filePath);
            System.IO.File.WriteAllBytes(ContentPathManager.thumbnailFolder + hapContent.thumbnailPath, bytes);

            RenderTexture.active = null;
            // Release frees the texture's GPU memory; the player and readback texture are
            // destroyed so nothing stays on the GameObject after the call.
            thumbnailRT.Release();
            Destroy(image);
            Destroy(tblPlayer);
        }
    }
}
