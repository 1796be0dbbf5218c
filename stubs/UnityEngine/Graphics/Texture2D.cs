// Stand-in for the Unity engine (Texture2D, Texture2DArray, ImageConversion): pixel data for real; PNG and JPG
// encoding and decoding hand on to SkiaSharp.
using System;
using System.Runtime.InteropServices;
using SkiaSharp;
using Unity.Collections;

namespace UnityEngine
{
    public sealed partial class Texture2D
    {
        private static Texture2D s_White, s_Black, s_Gray;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// mipChain and linear are ignored, so one level and a UNorm format are kept.
        /// GetRawTextureData and LoadRawTextureData therefore cover level 0 only, unlike Unity,
        /// where a texture made with a mip chain also carries every smaller level in its raw data;
        /// the two-argument constructor asks for such a chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            InitStorage(width, height, 1, PixelFormat.Of(textureFormat));
        }

        public TextureFormat format { get; private set; }

        public static Texture2D whiteTexture => Builtin(ref s_White, "UnityWhite", new Color(1, 1, 1, 1));
        public static Texture2D blackTexture => Builtin(ref s_Black, "UnityBlack", new Color(0, 0, 0, 1));
        public static Texture2D grayTexture => Builtin(ref s_Gray, "UnityGrey", new Color(0.5f, 0.5f, 0.5f, 1));

        private static Texture2D Builtin(ref Texture2D cache, string name, Color color)
        {
            if (cache == null)
            {
                cache = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
                cache.Fill(color);
            }
            return cache;
        }

        public Color[] GetPixels() => GetPixels(0, 0, m_Width, m_Height);

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    result[j * blockWidth + i] = GetTexel((y + j) * m_Width + x + i);
            return result;
        }

        public Color32[] GetPixels32()
        {
            var result = new Color32[PixelCount];
            for (int i = 0; i < result.Length; i++) result[i] = ToColor32(GetTexel(i));
            return result;
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Coordinates outside the texture are dropped here, unlike Unity, where SetPixel
            // clamps or repeats them according to the texture's wrap mode.
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            EnsureStorage();
            SetTexel(y * m_Width + x, color);
        }

        public void SetPixels(Color[] colors)
        {
            CheckLength(colors?.Length ?? 0, "SetPixels");
            EnsureStorage();
            for (int i = 0; i < PixelCount; i++) SetTexel(i, colors[i]);
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckLength(colors?.Length ?? 0, "SetPixels32");
            EnsureStorage();
            for (int i = 0; i < PixelCount; i++)
            {
                var c = colors[i];
                SetTexel(i, new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f));
            }
        }

        private void CheckLength(int length, string call)
        {
            if (length < PixelCount) throw new ArgumentException($"Texture2D.{call}: size of data to be filled was larger than the size of data provided");
        }

        // Raw data in the texture's own format (e.g. RGBA32: r, g, b, a bytes per pixel, row 0 first).
        public byte[] GetRawTextureData() => EncodeRaw(RawLayout, 0);

        public NativeArray<T> GetRawTextureData<T>() where T : struct =>
            new NativeArray<T>(MemoryMarshal.Cast<byte, T>(GetRawTextureData()).ToArray());

        public void LoadRawTextureData(byte[] data) => DecodeRaw(data, RawLayout, 0);

        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct =>
            DecodeRaw(MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex)), RawLayout, 0);

        private PixelFormat RawLayout => PixelFormat.Of(format);

        // Uploading is a no-op: the stand-in's pixels are the GPU's.
        public void Apply() => Apply(true, false);
        /// <summary>
        /// makeNoLongerReadable is ignored, so the pixels stay readable after Apply, unlike Unity,
        /// where a texture made non-readable can no longer be read with GetPixels or
        /// GetRawTextureData.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        // Reads from RenderTexture.active (Unity reads the screen when it is null; the stand-in has no screen).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var src = RenderTexture.active;
            if (src == null) return;
            CopyRegion(src, 0, (int)source.x, (int)source.y, (int)source.width, (int)source.height, this, 0, destX, destY);
        }

        // PNG, JPG and the other formats SkiaSharp reads; the texture takes the image's size (RGBA32).
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            if (data == null || data.Length == 0) return false;
            using var codec = SKCodec.Create(new SKMemoryStream(data));
            if (codec == null) return false;
            var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            using var bitmap = SKBitmap.Decode(codec, info);
            if (bitmap == null) return false;
            int w = bitmap.Width, h = bitmap.Height, stride = w * 4;
            format = TextureFormat.RGBA32;
            InitStorage(w, h, 1, PixelFormat.RGBA8);
            EnsureStorage();
            // Files store the top row first; texture rows count from the bottom.
            for (int y = 0; y < h; y++) Marshal.Copy(bitmap.GetPixels() + y * bitmap.RowBytes, m_Bytes, (h - 1 - y) * stride, stride);
            return true;
        }

        // For Resources: an image file is a texture.
        internal static Object LoadResourceFile(string file)
        {
            var ext = System.IO.Path.GetExtension(file).ToLowerInvariant();
            if (ext != ".png" && ext != ".jpg" && ext != ".jpeg") return null;
            var tex = new Texture2D(2, 2);
            return tex.LoadImage(System.IO.File.ReadAllBytes(file)) ? tex : null;
        }

        public byte[] EncodeToPNG() => ImageConversion.Encode(this, SKEncodedImageFormat.Png, 100);
        public byte[] EncodeToJPG(int quality = 75) => ImageConversion.Encode(this, SKEncodedImageFormat.Jpeg, quality);

        internal static Color32 ToColor32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
    }

    public static class ImageConversion
    {
        internal static byte[] Encode(Texture2D tex, SKEncodedImageFormat kind, int quality)
        {
            int w = tex.width, h = tex.height, stride = w * 4;
            if (w == 0 || h == 0) return null;
            var rgba = tex.EncodeRaw(PixelFormat.RGBA8, 0);
            var info = new SKImageInfo(w, h, SKColorType.Rgba8888, kind == SKEncodedImageFormat.Jpeg ? SKAlphaType.Opaque : SKAlphaType.Unpremul);
            using var bitmap = new SKBitmap(info);
            var dst = bitmap.GetPixels();
            for (int y = 0; y < h; y++) Marshal.Copy(rgba, (h - 1 - y) * stride, dst + y * bitmap.RowBytes, stride);
            using var image = SKImage.FromBitmap(bitmap);
            using var encoded = image.Encode(kind, Math.Clamp(quality, 1, 100));
            return encoded?.ToArray();
        }
    }

    public sealed class Texture2DArray : Texture
    {
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            InitStorage(width, height, depth, PixelFormat.Of(textureFormat));
        }

        public int depth => m_Slices;
        public TextureFormat format { get; }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }
}
