/*
 * Makes a thumbnail JPEG for a VideoContent. It adds a temporary VideoPlayer to this GameObject,
 * seeks to the content's thumFrame and reads the frame back from a 192x108 render texture. The
 * image is written under ContentPathManager.thumbnailFolder using thumbnailPath, which is set to
 * uniqueName plus ".jpg" when empty. The player and render texture are removed afterwards, also
 * when preparation reports an error.
 */
using System.IO;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Video;

namespace SymeVex.Content
{
    public class VideoThumbnailFactory : MonoBehaviour
    {
        public async UniTask Create(VideoContent videoContent)
        {
            if (string.IsNullOrEmpty(videoContent.thumbnailPath))
            {
                // Assigned before any loading, so the path is set even when no thumbnail ends up
                // being written.
                videoContent.thumbnailPath = videoContent.uniqueName + ".jpg";
            }

            // サムネイル用のRenderTexture
            var thumbnailTexture = new RenderTexture(192, 108, 0, RenderTextureFormat.ARGB32);

            // VideoPlayerを一時的に追加
            var unityThumbnailPlayer = gameObject.AddComponent<VideoPlayer>();
            unityThumbnailPlayer.renderMode = VideoRenderMode.RenderTexture;
            unityThumbnailPlayer.targetTexture = thumbnailTexture;
            unityThumbnailPlayer.playOnAwake = false;
            unityThumbnailPlayer.isLooping = true;
            unityThumbnailPlayer.audioOutputMode = VideoAudioOutputMode.None;
            unityThumbnailPlayer.source = VideoSource.Url;

            var path = string.Concat(ContentPathManager.videosFolder, videoContent.filePath);
            // Uses the path under the videos folder when that file exists; otherwise filePath is
            // used as given.
            path = File.Exists(path)
                ? path
                : videoContent.filePath;
            var prepareFailed = false;
            // The handler only raises a flag; the wait loop below checks it once per frame.
            unityThumbnailPlayer.errorReceived += (source, message) => prepareFailed = true;
            unityThumbnailPlayer.url = path;
            unityThumbnailPlayer.Prepare();

            // There is no timeout; if the player reports an error, the temporary player is
            // removed and no thumbnail is written.
            while (!unityThumbnailPlayer.isPrepared)
            {
                if (prepareFailed)
                {
                    thumbnailTexture.Release();
                    Destroy(unityThumbnailPlayer);
                    return;
                }
                await UniTask.Yield();
            }

            unityThumbnailPlayer.Play();
            var index = videoContent.thumFrame;
            // Wraps the frame into range; for example, thumFrame 250 with 100 frames seeks to
            // frame 50.
            index %= (int)unityThumbnailPlayer.frameCount;
            unityThumbnailPlayer.frame = index;
            unityThumbnailPlayer.Pause();

            // サムネイル生成
            await UniTask.DelayFrame(60);

            var thumbnail = new Texture2D(192, 108, TextureFormat.ARGB32, false);
            // ReadPixels copies from RenderTexture.active, so the render texture is made active
            // first and reset to null after the readback.
            RenderTexture.active = thumbnailTexture;
            thumbnail.ReadPixels(new Rect(0, 0, thumbnailTexture.width, thumbnailTexture.height), 0, 0);
            thumbnail.Apply();

            var bytes = thumbnail.EncodeToJPG();
            // The target folder is concatenated directly with thumbnailPath, so the folder string
            // must already end with a separator.
            File.WriteAllBytes(ContentPathManager.thumbnailFolder + videoContent.thumbnailPath, bytes);

            // クリーンアップ
            RenderTexture.active = null;
            thumbnailTexture.Release();
            Destroy(thumbnail);
            Destroy(unityThumbnailPlayer); // 一時的なVideoPlayerを削除

            return;
        }
    }
}
