/*
 * Converts textures between straight and premultiplied alpha by blitting through passes of one
 * shader-backed material. The material is created on first use and cached in a static field. When
 * the shader cannot be found, Premultiply and Unpremultiply fall back to a plain copy, while
 * UnpremultiplyInPlace leaves the target untouched.
 */
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Straight ⇔ premultiplied alpha の Blit 変換。
    /// Shaders/PostEffect/AlphaConvert.shader を使用する。
    /// </summary>
    public static class AlphaConvert
    {
        const string ShaderName = "SymeVex/AlphaConvert";
        /// <summary>
        /// Pass indices must match the pass order in the shader named above.
        /// </summary>
        const int PremultiplyPass = 0;
        const int UnpremultiplyPass = 1;

        static Material material;

        /// <summary>変換用マテリアル。shader が見つからない場合は null を返す。</summary>
        static Material Material
        {
            get
            {
                // Unity's null check also treats a destroyed material as null, so it is rebuilt.
                // While the shader is missing nothing is cached, so every call repeats Shader.Find
                // and logs the error again.
                if (material != null) return material;

                var shader = Shader.Find(ShaderName);
                if (shader == null)
                {
                    Debug.LogError($"[AlphaConvert] Shader '{ShaderName}' が見つからない（Resources 配下に無い／ビルドから外れた）");
                    return null;
                }

                material = new Material(shader)
                {
                    name = "AlphaConvert",
                    hideFlags = HideFlags.HideAndDontSave
                };
                return material;
            }
        }

        /// <summary>Straight → premultiplied。</summary>
        public static void Premultiply(Texture source, RenderTexture destination)
        {
            var m = Material;
            // Without the material the pixels are copied unchanged, so no alpha conversion
            // happens.
            if (m != null) Graphics.Blit(source, destination, m, PremultiplyPass);
            else Graphics.Blit(source, destination);
        }

        /// <summary>Premultiplied → straight。</summary>
        public static void Unpremultiply(Texture source, RenderTexture destination)
        {
            var m = Material;
            if (m != null) Graphics.Blit(source, destination, m, UnpremultiplyPass);
            else Graphics.Blit(source, destination);
        }

        /// <summary>
        /// RenderTexture の中身をその場で premultiplied → straight に変換する。
        /// </summary>
        public static void UnpremultiplyInPlace(RenderTexture target)
        {
            if (target == null || !target.IsCreated()) return;
            var m = Material;
            if (m == null) return;

            // Blit は source と destination に同一テクスチャを渡せないため、一時 RT を経由する。
            var temp = RenderTexture.GetTemporary(target.descriptor);
            try
            {
                Graphics.Blit(target, temp);
                Graphics.Blit(temp, target, m, UnpremultiplyPass);
            }
            finally
            {
                RenderTexture.ReleaseTemporary(temp);
            }
        }
    }
}
