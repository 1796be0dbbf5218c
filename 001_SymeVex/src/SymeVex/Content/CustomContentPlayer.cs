using Cysharp.Threading.Tasks;
using UnityEngine;


namespace SymeVex.Content
{
    /// <summary>
    /// カスタムコンテンツ（外部 RenderTexture）を解放・再生成した renderTexture へ Blit するプレイヤー。
    /// </summary>
    public class CustomContentPlayer : MonoBehaviour, IPlayContent
    {
        // Blit 元の外部 RenderTexture（contentData.renderTexture）
        private RenderTexture fromTex;
        // Blit 先（Play 時に renderTexture を解放・再生成したもの）
        private RenderTexture toTex;

        // Update での Blit を有効にするフラグ
        private bool isPlay = false;

        /// <summary>
        /// 再生する。renderTexture を解放し、外部 RenderTexture のサイズで作り直してから Blit を開始する。
        /// </summary>
        public async UniTask Play(PolymorphicContentData contentData, RenderTexture renderTexture)
        {
            // No type check is made here, so content that is not CustomContentData or lacks a
            // source texture throws here.
            var renderTextureContent = contentData as CustomContentData;
            var fromTex = renderTextureContent.renderTexture;
            // The texture must be released before width and height can be changed, and then
            // recreated at the source size.
            renderTexture.Release();
            renderTexture.width = fromTex.width;
            renderTexture.height = fromTex.height;
            renderTexture.Create();

            this.fromTex = fromTex;
            this.toTex = renderTexture;
            isPlay = true;
        }


        // 毎フレーム Blit する
        private void Update()
        {
            if (isPlay)
            {
                // A copy is made every frame while playing, so changes to the source texture show
                // up live.
                Graphics.Blit(fromTex,toTex);
            }
        }

        /// <summary>
        /// 停止する
        /// </summary>
        public void Stop()
        {
            // Blitting stops, but both texture references are kept and the target texture keeps
            // its last frame.
            isPlay = false;
        }
    }
}
