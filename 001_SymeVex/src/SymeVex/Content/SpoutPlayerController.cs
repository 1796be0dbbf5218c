/*
 * Receives a Spout stream named by an ExternalVideoContent and copies it into the caller's render
 * texture each frame. Play adds a SpoutReceiver, waits for its first texture, and resizes the
 * caller's texture to that size. It then keeps a reference to the received texture and sets
 * isPlay. Update blits that reference while isPlay is set, and Stop clears the flag and removes
 * the receiver.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using Klak.Spout;

namespace SymeVex.Content
{
    /// <summary>
    /// SpoutPlayerController
    /// Spout等の外部アプリからの映像を受信して再生するコントローラー
    /// 
    /// 使用パッケージ: Klak.Spout
    /// </summary>
    public class SpoutPlayerController : MonoBehaviour, IPlayContent
    {
        // Spout受信コンポーネント
        private SpoutReceiver spoutReceiver;
        
        // 受信したテクスチャ
        private RenderTexture fromTex;
        
        // 出力先RenderTexture
        private RenderTexture toTex;
        
        // 再生中フラグ
        private bool isPlay;

        /// <summary>
        /// Spoutコンテンツの再生を開始
        /// </summary>
        public async UniTask Play(PolymorphicContentData contentData, RenderTexture renderTexture)
        {
            // Spout受信コンポーネントを追加
            // fromTex の取得
            spoutReceiver = gameObject.AddComponent<SpoutReceiver>();
            // Content of any other type gives a null source name.
            spoutReceiver.sourceName = (contentData as ExternalVideoContent)?.sourceName;

            //Spoutの受信を待つ、
            var whileCount = 0;
            // The loop ends as soon as a texture arrives or once the count passes 100, so the wait
            // is at most 101 frames.
            while (spoutReceiver.receivedTexture == null || whileCount < 100)
            {
                await Cysharp.Threading.Tasks.UniTask.DelayFrame(1);
                whileCount = whileCount + 1;
                if (whileCount > 100 || spoutReceiver.receivedTexture != null)
                { 
                    break;
                }
            }

            RenderTexture receivedTexture = spoutReceiver.receivedTexture;
            if (receivedTexture == null)
            {
                Debug.LogWarning("[SpoutPlayer] Failed to receive texture");
                return;
            }

            int width = receivedTexture.width;
            int height = receivedTexture.height;

            // renderTexture のサイズを受信テクスチャのサイズにする
            renderTexture.Release();
            renderTexture.width = width;
            renderTexture.height = height;
            renderTexture.Create();
            
            // Update blits this texture object as it is kept here, not the receiver's current
            // property.
            fromTex = receivedTexture;
            toTex = renderTexture;
            isPlay = true;
        }
        
        private void Update()
        {
            if(isPlay)
            {
                Graphics.Blit(fromTex, toTex);
            }
        }

        public void Stop()
        {
            // The caller's texture is left holding the last copied frame.
            isPlay = false;
            //receiverをremove
            Destroy(spoutReceiver);
        }
    }
}
