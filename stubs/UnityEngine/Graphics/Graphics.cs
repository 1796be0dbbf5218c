// Stand-in for the Unity engine (Graphics, GL): the renderer is plain. A blit copies the source's pixels into the
// destination (resampled bilinearly when the sizes differ); a material's shader is not run. Draw calls draw nothing.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        private static readonly int s_MainTex = Shader.PropertyToID("_MainTex");

        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (dest == null) return; // the screen: nothing to keep
            dest.EnsureCreated();
            if (source == null || ReferenceEquals(source, dest)) return;
            Texture.Resample(source, 0, dest, 0, scale, offset);
        }

        // The material's _MainTex is set to the source as Unity does; the shader pass itself is not run, so the
        // result is the copy.
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1)
        {
            if (mat != null && source != null) mat.SetTexture(s_MainTex, source);
            Blit(source, dest);
        }

        // Drawn to the screen, which keeps nothing.
        public static void Blit(Texture source, Material mat, int pass = -1)
        {
            if (mat != null && source != null) mat.SetTexture(s_MainTex, source);
        }

        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src == null || dst == null) return;
            for (int slice = 0; slice < System.Math.Min(src.m_Slices, dst.m_Slices); slice++)
                CopyTexture(src, slice, 0, dst, slice, 0);
        }

        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (src == null || dst == null) return;
            (dst as RenderTexture)?.EnsureCreated();
            Texture.CopyRegion(src, srcElement, 0, 0, src.width, src.height, dst, dstElement, 0, 0);
        }

        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer.Execute();

        // Nothing is rasterized.
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder,
                                       int topBorder, int bottomBorder, Color color, Material mat = null, int pass = -1) { }

        internal static void Fill(RenderTexture target, Color color)
        {
            if (target == null) return;
            target.EnsureCreated();
            target.Fill(color);
        }
    }

    public static class GL
    {
        public const int QUADS = 7;

        public static bool invertCulling { get; set; }

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1.0f)
        {
            if (clearColor) Graphics.Fill(RenderTexture.active, backgroundColor);
        }

        // Row 0 of the stand-in's textures is the bottom (as OpenGL), so the GPU matrix is the projection itself.
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;

        // Immediate-mode drawing rasterizes nothing.
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex3(float x, float y, float z) { }
    }
}
