/*
 * Mirrors a node graph's render texture into the caller's render texture. Play stores both
 * textures, and Update blits source to target each frame until Stop runs or the source is
 * destroyed.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;

namespace SymeVex.Content
{
    public class NodeGraphPlayerController : MonoBehaviour, IPlayContent
    {
        // NodeContent の RenderTexture を毎フレーム toTex にコピー
        private RenderTexture sourceRT;
        private RenderTexture toTex;
        private bool isPlay;

        public async UniTask Play(PolymorphicContentData contentData, RenderTexture renderTexture)
        {
            var nodeContent = contentData as NodeContent;
            // With invalid content isPlay stays unset, so Update does nothing.
            if (nodeContent == null || nodeContent.renderTexture == null)
            {
                Debug.LogWarning("[NodeGraphPlayer] Invalid NodeContent / null renderTexture");
                return;
            }

            sourceRT = nodeContent.renderTexture;
            toTex = renderTexture;
            isPlay = true;
            await UniTask.DelayFrame(1);
        }

        private void Update()
        {
            if (!isPlay) return;
            if (toTex == null) return;

            // source RT が破棄された場合は黒背景にフォールバック
            if (sourceRT == null)
            {
                Graphics.Blit(Texture2D.blackTexture, toTex);
                // isPlay is cleared after the black fill, so the fallback is drawn once and the
                // target stays black.
                isPlay = false;
                return;
            }

            Graphics.Blit(sourceRT, toTex);
        }

        public void Stop()
        {
            isPlay = false;
            // Only the reference is dropped; the node graph's texture belongs to the content and
            // is not released here.
            sourceRT = null;
        }
    }
}
