/*
 * Shows a still image. Play reads an image file, resizes the caller's render texture to the image,
 * and copies the image into it once, with no per-frame work. Stop destroys the loaded texture,
 * after which GetContentSize reports zero.
 */
using UnityEngine;
using UniRx;
using Cysharp.Threading.Tasks;

namespace SymeVex.Content
{
    public class ImagePlayerController : MonoBehaviour, IPlayContent
    {
        private Texture2D texture;
        public Vector2Int GetContentSize()
        {
            if(texture != null)
            {
                return new Vector2Int(texture.width, texture.height);
            }
            else
            {
                return Vector2Int.zero;
            }
        }
        public async UniTask Play(PolymorphicContentData contentData,RenderTexture renderTexture)
        {
            var imageContentData = contentData as ImageContent;
            // The 0x0 size is a placeholder; LoadImage resizes the texture to the decoded image.
            texture = new Texture2D(0, 0);
            var filePath = ContentPathManager.imageFolder + imageContentData.filePath; 
            // A path that is not found under the image folder is used as given, for example an
            // absolute path.
            if(!System.IO.File.Exists(filePath))
            {
                filePath = imageContentData.filePath;
            }
            texture.LoadImage(System.IO.File.ReadAllBytes(filePath));
       
            //renderTextureの解像度をtextureに合わせる
            renderTexture.Release();
            renderTexture.width = texture.width;
            renderTexture.height = texture.height;
            renderTexture.Create();
            
            //Textureの内容をRenderTextureにコピーする
            Graphics.Blit(texture, renderTexture);
        }
        
        //remove texture
        public void Stop()
        {
            // The render texture keeps the copied image after the source texture is destroyed.
            Destroy(texture);
            texture = null;
        }
    }
}
