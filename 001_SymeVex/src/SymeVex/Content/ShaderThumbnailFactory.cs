/*
 * Renders a shader content's fragment shader into a 192x108 render texture and saves the result as
 * a JPEG thumbnail. Create attaches a temporary ShaderRenderer to this GameObject and compiles the
 * shader source, falling back to a constant-color shader when compiling reports a message. It then
 * waits five frames, reads the pixels back, writes the file, releases the texture and removes the
 * component.
 */
using Cysharp.Threading.Tasks;
using System.IO;
using UnityEngine;
using UnityRuntimeShader;

namespace SymeVex.Content
{
    public class ShaderThumbnailFactory : MonoBehaviour
    {
        /// <summary>
        /// Fallback fragment shader returning one fixed color, so a failed compile still produces a
        /// thumbnail.
        /// </summary>
        private string errorFragmentShaderCode =
            "float4 Frag(VsOutput input) : SV_TARGET\r\n" +
            "{\r\n" +
            "    return float4(1.0,0.0,1.0,1.0);\r\n" +
            "}";

        public async UniTask Create(ShaderContent shaderContent)
        {
            if (string.IsNullOrEmpty(shaderContent.thumbnailPath))
            {
                // The default name is stored on the content itself, so the caller can see where
                // the thumbnail went.
                shaderContent.thumbnailPath = shaderContent.uniqueName + ".jpg";
            }

            var renderTexture = new RenderTexture(192, 108, 0, RenderTextureFormat.ARGB32);

            var shaderThumbnailRender = gameObject.AddComponent<ShaderRenderer>();
            shaderThumbnailRender.TargetTexture = renderTexture;

            var url = ContentPathManager.shaderFolder + $"{shaderContent.filePath}";
            // A file outside the shader folder is read from its own path, as Compile does.
            if (!File.Exists(url)) url = shaderContent.filePath;
            shaderThumbnailRender.ShaderCode = File.ReadAllText(url);
            shaderThumbnailRender.CompileShader(out var message);

            // Any non-null message counts as failure; the result of the fallback compile is not
            // checked.
            if (message != null)
            {
                shaderThumbnailRender.ShaderCode = errorFragmentShaderCode;
                shaderThumbnailRender.CompileShader(out var _);
            }

            // Five frames give the renderer time to draw into the target texture before the
            // readback.
            await UniTask.DelayFrame(5, PlayerLoopTiming.Update);

            var texture2D = new Texture2D(192, 108, TextureFormat.ARGB32, false);
            // ReadPixels reads from RenderTexture.active, so it must be set first; it is reset to
            // null after the write.
            RenderTexture.active = renderTexture;
            
            texture2D.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);
            texture2D.Apply();

            var bytes = texture2D.EncodeToJPG();
            PathToUniqueStr.ToUnique(url);
            // The folder and file name are joined by plain concatenation, with no separator added.
            File.WriteAllBytes(ContentPathManager.thumbnailFolder + shaderContent.thumbnailPath, bytes);
            
            RenderTexture.active = null;
            renderTexture.Release();
            Destroy(texture2D);
            Destroy(shaderThumbnailRender);
        }
    }
}
