/*
 * Receives video from another application over Spout on Windows and copies it each frame into a
 * render texture that the caller owns. Play checks the content type and passes the source name to
 * PlayWithSourceName. That method attaches a SpoutReceiver, waits for the first received frame,
 * resizes the caller's texture to that frame's size, and only then sets isPlay. Update reads
 * isPlay and the stored target and blits the receiver's current texture into it every frame. Stop
 * clears isPlay and removes the receiver, so a later Play adds a fresh one.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using Klak.Spout;

namespace SymeVex.Content
{
    /// <summary>
    /// ExternalVideoPlayerController
    /// 外部アプリからの映像を受信して再生するコントローラー
    /// 
    /// Windows: Spout (Klak.Spout)
    /// </summary>
    public class ExternalVideoPlayerController : MonoBehaviour, IPlayContent
    {
        // Spout受信コンポーネント
        private SpoutReceiver receiver;
        
        // 中間テクスチャ
        private RenderTexture outputRT;
        
        // 出力先RenderTexture
        private RenderTexture toTex;
        
        // 再生中フラグ
        private bool isPlay;

        /// <summary>
        /// プラットフォーム判定
        /// </summary>
        private bool IsWindows => Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor;
        /// <summary>
        /// Used together with IsWindows: on any platform that is neither Windows nor macOS,
        /// PlayWithSourceName returns before it starts waiting.
        /// </summary>
        private bool IsMac => Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor;

        /// <summary>
        /// 外部映像コンテンツの再生を開始
        /// </summary>
        public async UniTask Play(PolymorphicContentData contentData, RenderTexture renderTexture)
        {
            // ExternalVideoContent型をチェック
            var externalContent = contentData as ExternalVideoContent;
            // A null content object, or one of another type, ends here without touching the render
            // texture.
            if (externalContent == null)
            {
                Debug.LogError("[ExternalVideoPlayer] Invalid content type");
                return;
            }

            await PlayWithSourceName(externalContent.sourceName, renderTexture);
        }

        private async UniTask PlayWithSourceName(string sourceName, RenderTexture renderTexture)
        {
            if (IsWindows)
            {
                // Spout受信コンポーネントを追加
                receiver = gameObject.AddComponent<SpoutReceiver>();
                
                // SpoutResourcesを取得してセット
                var resources = Resources.Load<SpoutResources>("SpoutResources");
                // Without the resources asset, the receiver has already been added, but playback
                // returns before the source name or isPlay is set.
                if (resources != null)
                {
                    receiver.SetResources(resources);
                }
                else
                {
                    Debug.LogError("[ExternalVideoPlayer] SpoutResources not found in Resources folder");
                    return;
                }
                
                // Spoutソース名を設定
                receiver.sourceName = sourceName;
            }
            else if (!IsMac)
            {
                Debug.LogError("[ExternalVideoPlayer] Platform not supported");
                return;
            }

            // 最初のフレームを待つ（テクスチャ受信開始まで）
            Texture receivedTexture = null;
            int waitCount = 0;
            // Polls once per frame for up to 300 frames, about five seconds at 60 fps, and leaves
            // as soon as a texture appears.
            while (waitCount < 300) // 最大5秒待つ（60fps想定）
            {
                await UniTask.DelayFrame(1);
                waitCount++;
                
                // 受信テクスチャ取得
                if (IsWindows)
                {
                    // Stop can run during the wait and null the receiver; returning here keeps a
                    // stopped player from being marked as playing.
                    if (receiver == null) return;
                    receivedTexture = receiver.receivedTexture;
                }
                
                if (receivedTexture != null) break;
            }

            if (receivedTexture == null)
            {
                Debug.LogWarning($"[ExternalVideoPlayer] Failed to receive texture from: {sourceName}");
                return;
            }

            // 解像度を取得して renderTexture に合わせる
            int width = receivedTexture.width;
            int height = receivedTexture.height;
            Debug.Log($"[ExternalVideoPlayer] Resolution: {width}x{height}");

            // 出力先のRenderTextureを更新
            renderTexture.Release();
            // The texture was released just above because a created RenderTexture cannot change
            // size. For example, a 1920x1080 source makes the target 1920x1080 before the first
            // blit.
            renderTexture.width = width;
            renderTexture.height = height;
            renderTexture.Create();
            
            toTex = renderTexture;
            // Set last, so Update never blits before the target has the source's size.
            isPlay = true;
            Debug.Log($"[ExternalVideoPlayer] Started: {sourceName}");
        }

        /// <summary>
        /// 毎フレームBlit
        /// </summary>
        private void Update()
        {
            if (!isPlay) return;

            if (IsWindows)
            {
                // receiver.receivedTexture が再取得される可能性があるので直接ブリット
                if (receiver != null && receiver.receivedTexture != null)
                {
                    // The target keeps the size taken from the first frame, and Blit scales any
                    // later frame of a different size to fit it.
                    Graphics.Blit(receiver.receivedTexture, toTex);
                }
            }
        }

        /// <summary>
        /// 再生を停止
        /// </summary>
        public void Stop()
        {
            // Clearing isPlay stops Update from blitting, so the target keeps its last frame.
            isPlay = false;
            
            if (IsWindows)
            {
                if (receiver != null)
                {
                    // Removing the component ends Spout reception; the caller's render texture is
                    // not released here.
                    Destroy(receiver);
                    receiver = null;
                }
            }
            
            if (outputRT != null)
            {
                outputRT.Release();
                Destroy(outputRT);
                outputRT = null;
            }
        }
    }
}
