/*
 * Resolves Unity built-in meshes and builds the SymeVex preview materials with a shared depth and
 * blend setup. Get asks Resources for a built-in asset by name and spawns a primitive only when
 * that lookup returns null. Both material factories return null when their shader is absent, so
 * callers must check. Both factories end in ApplyDepthConvention, and the checker material also
 * goes through ApplyOpaqueState, which sets blend, depth write and render queue together so they
 * agree.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace SymeVex.Render3D
{
    /// <summary>
    /// Unityビルトインプリミティブ由来のメッシュ参照ユーティリティ。
    /// </summary>
    public static class BuiltinMeshUtil
    {
        /// <summary>
        /// Unity ビルトインメッシュを取得する。
        /// 名前で解決できない場合は指定プリミティブを一時生成してそのメッシュを返す。
        /// </summary>
        public static Mesh Get(string builtinName, PrimitiveType fallback)
        {
            Mesh mesh = Resources.GetBuiltinResource<Mesh>(builtinName);
            if (mesh != null)
            {
                return mesh;
            }

            // The temporary object only supplies its MeshFilter's shared mesh; Destroy removes the
            // GameObject at the end of the frame, and the shared mesh is what the caller gets.
            GameObject temp = GameObject.CreatePrimitive(fallback);
            mesh = temp.GetComponent<MeshFilter>().sharedMesh;
            Object.Destroy(temp);
            return mesh;
        }

        /// <summary>ビルトインのCubeメッシュを取得する。</summary>
        public static Mesh Cube()
        {
            return Get("Cube.fbx", PrimitiveType.Cube);
        }

        /// <summary>SRLit のデフォルトマテリアルを生成する。</summary>
        public static Material CreateDefaultLitMaterial()
        {
            Shader shader = Shader.Find("SymeVex/SRLit");
            if (shader == null)
            {
                // A missing shader yields no material; the preview renderer treats a null fallback
                // as "do not draw".
                return null;
            }

            // Instancing is enabled at creation because the preview draws through
            // DrawMeshInstanced, which requires it.
            Material m = new Material(shader) { enableInstancing = true };
            ApplyDepthConvention(m);
            return m;
        }

        /// <summary>
        /// GPU depth規約を適用する。
        /// _ZTestをLessEqualにする（reversed-Zでの比較反転はエンジンが行う）。
        /// </summary>
        public static void ApplyDepthConvention(Material material)
        {
            if (material == null)
            {
                return;
            }

            // Reversed-Z clears depth to 0 and nearer fragments get larger values; the engine
            // flips the comparison on such platforms itself, so LessEqual keeps nearer surfaces.
            material.SetFloat("_ZTest", (float)CompareFunction.LessEqual);
        }

        /// <summary>VJ汎用のUV確認用チェッカーマテリアル（SRSprite）を生成する。</summary>
        public static Material CreateCheckerMaterial()
        {
            Shader shader = Shader.Find("SymeVex/SRSprite");
            if (shader == null)
            {
                return null;
            }

            Material m = new Material(shader) { enableInstancing = true, mainTexture = CreateCheckerTexture() };
            ApplyDepthConvention(m);
            ApplyOpaqueState(m, true);
            return m;
        }

        /// <summary>不透明/半透明に応じたdepth/blend状態とレンダーキューを設定する。</summary>
        public static void ApplyOpaqueState(Material material, bool opaque)
        {
            if (material == null)
            {
                return;
            }

            // Opaque uses blend One/Zero, which replaces the target, with depth write on and the
            // Geometry queue (2000). Translucent uses SrcAlpha/OneMinusSrcAlpha with no depth
            // write and the Transparent queue (3000), so it draws after opaque geometry.
            material.SetFloat("_Opaque", opaque ? 1f : 0f);
            material.SetFloat("_ZWrite", opaque ? 1f : 0f);
            material.SetFloat("_SrcBlend", (float)(opaque ? BlendMode.One : BlendMode.SrcAlpha));
            material.SetFloat("_DstBlend", (float)(opaque ? BlendMode.Zero : BlendMode.OneMinusSrcAlpha));
            material.renderQueue = opaque ? (int)RenderQueue.Geometry : (int)RenderQueue.Transparent;
        }

        /// <summary>見慣れたUVチェッカー（暗部は完全な黒にならない中灰でUVを常に読み取れるように）。</summary>
        private static Texture2D CreateCheckerTexture()
        {
            const int CellSize = 8;
            const int Cells = 8;
            const int Size = CellSize * Cells;
            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "SR_UVChecker" };
            // Point filtering keeps cell edges hard at any zoom, and Repeat wrap tiles the pattern
            // for UVs outside 0..1.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            Color32 light = new Color32(235, 235, 235, 255);
            Color32 dark = new Color32(130, 130, 130, 255);
            Color32[] pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Cell parity decides the shade. Pixel (9, 3) lies in cell (1, 0), whose sum
                    // of 1 is odd, so it is dark; pixel (3, 3) lies in cell (0, 0) and is light.
                    // Eight cells of 8 pixels make the texture 64x64.
                    bool isLight = ((x / CellSize) + (y / CellSize)) % 2 == 0;
                    pixels[y * Size + x] = isLight ? light : dark;
                }
            }

            tex.SetPixels32(pixels);
            // No mipmaps are built, matching the texture created without a mip chain, and the
            // pixel data stays CPU-readable.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return tex;
        }
    }
}
