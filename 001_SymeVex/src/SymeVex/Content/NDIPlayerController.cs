/*
 * Receives an NDI stream and copies it into the caller's render texture every frame. Play attaches
 * an NdiReceiver and waits for its first texture. It then creates an intermediate ARGB32 texture
 * at the stream's size, points the receiver's targetTexture at it, and resizes the caller's
 * texture to match before setting isPlay. Update blits the intermediate texture into the caller's
 * texture while isPlay is set. Stop, which OnDestroy also runs, removes the receiver and frees the
 * intermediate texture.
 */
using UnityEngine;
using UniRx;
using Cysharp.Threading.Tasks;
using Klak.Ndi;

namespace SymeVex.Content
{
    /// <summary>
    /// NDIPlayerController
    /// NDIコンテンツを再生するコントローラー
    /// 
    /// 使用パッケージ: Klak.NDI (com.keijiro.klak.ndi)
    /// </summary>
    public class NDIPlayerController : MonoBehaviour, IPlayContent
    {
        // NDI受信コンポーネント
        private NdiReceiver receiver;
        
        // 受信したテクスチャ
        private RenderTexture outputRT;
        
        // 出力先RenderTexture
        private RenderTexture toTex;
        
        // 再生中フラグ
        private bool isPlay;

        /// <summary>
        /// NDIコンテンツの再生を開始
        /// </summary>
        public async UniTask Play(PolymorphicContentData contentData, RenderTexture renderTexture)
        {
            var ndiContent = contentData as NDIContent;
            if (ndiContent == null)
            {
                Debug.LogError("[NDIPlayer] Invalid content type");
                return;
            }

            // NDIReceiverを追加
            receiver = gameObject.AddComponent<NdiReceiver>();
            
            // NdiResourcesを取得してセット
            var resources = Resources.Load<NdiResources>("NdiResources");
            if (resources != null)
            {
                receiver.SetResources(resources);
            }
            else
            {
                Debug.LogError("[NDIPlayer] NdiResources not found in Resources folder");
                // Returns with the receiver attached but with no source name set; a later Stop
                // removes it.
                return;
            }

            // ソース名を設定
            receiver.ndiName = ndiContent.ndiName;

            // テクスチャの受信待ち（最大5秒）
            int waitCount = 0;
            // Checking receiver each frame lets a Stop during the wait end the loop; 300 frames is
            // about five seconds at 60 fps.
            while (receiver != null && receiver.texture == null && waitCount < 300)
            {
                await UniTask.DelayFrame(1);
                waitCount++;
            }

            // Stopped or destroyed while waiting.
            if (receiver == null) return;

            if (receiver.texture == null)
            {
                Debug.LogWarning($"[NDIPlayer] Failed to receive: {ndiContent.ndiName}");
                return;
            }

            // 解像度を取得
            int width = receiver.texture.width;
            int height = receiver.texture.height;
            Debug.Log($"[NDIPlayer] Resolution: {width}x{height}");

            // 中間テクスチャを作成
            outputRT = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            // This controller owns the intermediate texture and releases it in Stop; the caller's
            // texture is only resized.
            outputRT.Create();
            
            // NdiReceiverの出力先を中間テクスチャに設定
            receiver.targetTexture = outputRT;
            
            // 出力先のRenderTextureを更新
            renderTexture.Release();
            // A created RenderTexture cannot change size, so it was released above and is created
            // again at the stream's size.
            renderTexture.width = width;
            renderTexture.height = height;
            renderTexture.Create();
            
            toTex = renderTexture;
            isPlay = true;
            
            Debug.Log($"[NDIPlayer] Started: {ndiContent.ndiName}");
        }

        /// <summary>
        /// 毎フレームBlit
        /// </summary>
        private void Update()
        {
            if (!isPlay) return;

            // receiver.textureが再取得される可能性があるので、targetTextureにコピー
            if (outputRT != null)
            {
                Graphics.Blit(outputRT, toTex);
            }
        }

        /// <summary>
        /// 再生を停止
        /// </summary>
        public void Stop()
        {
            isPlay = false;
            
            if (receiver != null)
            {
                Destroy(receiver);
                receiver = null;
            }
            
            if (outputRT != null)
            {
                outputRT.Release();
                Destroy(outputRT);
                outputRT = null;
            }
        }

        private void OnDestroy()
        {
            // Frees the receiver and the intermediate texture even when the object is destroyed
            // without an explicit Stop.
            Stop();
        }
    }
}
