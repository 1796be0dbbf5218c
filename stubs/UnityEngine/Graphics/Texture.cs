// Stand-in for the Unity engine (Texture): the renderer is plain, so a texture's pixels live in memory.
// Rows are stored bottom-up as Unity's texture coordinates count them (v = 0 is row 0); 8-bit formats keep one
// byte per channel, half and float formats keep floats. Memory is taken on the first write.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public partial class Texture
    {
        private static long s_NextHandle = 0x10000;

        internal int m_Width, m_Height, m_Slices = 1;
        internal PixelFormat m_Format = PixelFormat.RGBA8;
        internal byte[] m_Bytes;
        internal float[] m_Floats;
        private IntPtr m_Handle;

        public virtual int width { get => m_Width; set => throw new NotSupportedException("Texture.width can not be set on this texture type"); }
        public virtual int height { get => m_Height; set => throw new NotSupportedException("Texture.height can not be set on this texture type"); }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        /// <summary>
        /// Always reports the UNorm format of the chosen layout and never an sRGB one, unlike
        /// Unity, which can report an _SRGB format for 8-bit colour textures created as non-linear
        /// in a linear colour space project.
        /// </summary>
        public virtual GraphicsFormat graphicsFormat => m_Format.Graphics;

        // A stable fake handle per texture (a native plug-in stand-in only compares or passes it on).
        public IntPtr GetNativeTexturePtr()
        {
            if (m_Handle == IntPtr.Zero) m_Handle = new IntPtr(System.Threading.Interlocked.Add(ref s_NextHandle, 0x100));
            return m_Handle;
        }

        internal int PixelCount => m_Width * m_Height;
        internal bool HasPixels => m_Bytes != null || m_Floats != null;

        // Sets size and format; pixels are dropped and taken again on the next write.
        internal void InitStorage(int w, int h, int slices, PixelFormat format)
        {
            m_Width = Math.Max(0, w);
            m_Height = Math.Max(0, h);
            m_Slices = Math.Max(1, slices);
            m_Format = format;
            FreeStorage();
        }

        internal void FreeStorage() { m_Bytes = null; m_Floats = null; }

        internal void EnsureStorage()
        {
            if (HasPixels) return;
            int n = m_Width * m_Height * m_Slices * 4;
            if (m_Format.IsFloat) m_Floats = new float[n]; else m_Bytes = new byte[n];
        }

        internal Color GetTexel(int index)
        {
            int i = index * 4;
            if (m_Floats != null) return new Color(m_Floats[i], m_Floats[i + 1], m_Floats[i + 2], m_Floats[i + 3]);
            if (m_Bytes != null) return new Color(m_Bytes[i] / 255f, m_Bytes[i + 1] / 255f, m_Bytes[i + 2] / 255f, m_Bytes[i + 3] / 255f);
            return new Color(0, 0, 0, 0);
        }

        // The caller has called EnsureStorage. Channels the format lacks read back as 0 (colour) and 1 (alpha).
        internal void SetTexel(int index, Color c)
        {
            var f = m_Format;
            float r = f.HasR ? c.r : 0, g = f.HasG ? c.g : 0, b = f.HasB ? c.b : 0, a = f.HasA ? c.a : 1;
            int i = index * 4;
            if (m_Floats != null)
            {
                m_Floats[i] = r; m_Floats[i + 1] = g; m_Floats[i + 2] = b; m_Floats[i + 3] = a;
            }
            else
            {
                m_Bytes[i] = ToByte(r); m_Bytes[i + 1] = ToByte(g); m_Bytes[i + 2] = ToByte(b); m_Bytes[i + 3] = ToByte(a);
            }
        }

        internal static byte ToByte(float v) => (byte)(v <= 0 ? 0 : v >= 1 ? 255 : (int)(v * 255f + 0.5f));

        internal void Fill(Color c)
        {
            EnsureStorage();
            int n = m_Width * m_Height * m_Slices;
            if (n == 0) return;
            SetTexel(0, c);
            // The first texel is copied onto the rest in doubling blocks.
            Array data = (Array)m_Floats ?? m_Bytes;
            for (int done = 4; done < n * 4; done *= 2) Array.Copy(data, 0, data, done, Math.Min(done, n * 4 - done));
        }

        private Color TexelWrapped(int x, int y, int sliceOffset)
        {
            x = Wrap(x, m_Width);
            y = Wrap(y, m_Height);
            return GetTexel(sliceOffset + y * m_Width + x);
        }

        private int Wrap(int i, int size)
        {
            if (wrapMode == TextureWrapMode.Repeat) { i %= size; return i < 0 ? i + size : i; }
            return i < 0 ? 0 : i >= size ? size - 1 : i;
        }

        // Samples at normalized (u, v) the way a GPU sampler does: texel centres at (i + 0.5) / size, bilinear
        // unless the filter mode is Point, wrapped by wrapMode.
        internal Color Sample(float u, float v, int slice)
        {
            if (m_Width == 0 || m_Height == 0 || !HasPixels) return new Color(0, 0, 0, 0);
            int off = slice * m_Width * m_Height;
            float fx = u * m_Width - 0.5f, fy = v * m_Height - 0.5f;
            if (filterMode == FilterMode.Point)
                return TexelWrapped((int)Math.Floor(fx + 0.5f), (int)Math.Floor(fy + 0.5f), off);
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            var c00 = TexelWrapped(x0, y0, off);
            var c10 = TexelWrapped(x0 + 1, y0, off);
            var c01 = TexelWrapped(x0, y0 + 1, off);
            var c11 = TexelWrapped(x0 + 1, y0 + 1, off);
            return new Color(
                Lerp2(c00.r, c10.r, c01.r, c11.r, tx, ty), Lerp2(c00.g, c10.g, c01.g, c11.g, tx, ty),
                Lerp2(c00.b, c10.b, c01.b, c11.b, tx, ty), Lerp2(c00.a, c10.a, c01.a, c11.a, tx, ty));
        }

        private static float Lerp2(float a, float b, float c, float d, float tx, float ty)
        {
            float top = a + (b - a) * tx, bottom = c + (d - c) * tx;
            return top + (bottom - top) * ty;
        }

        // Copies a region: row by row where the storage matches, else texel by texel (formats may differ).
        internal static void CopyRegion(Texture src, int srcSlice, int srcX, int srcY, int w, int h,
                                        Texture dst, int dstSlice, int dstX, int dstY)
        {
            dst.EnsureStorage();
            int so = srcSlice * src.m_Width * src.m_Height, d0 = dstSlice * dst.m_Width * dst.m_Height;
            bool sameRep = src.m_Format.IsFloat == dst.m_Format.IsFloat && src.m_Format.SameChannels(dst.m_Format);
            for (int y = 0; y < h; y++)
            {
                int sy = srcY + y, dy = dstY + y;
                if (sy < 0 || sy >= src.m_Height || dy < 0 || dy >= dst.m_Height) continue;
                if (sameRep && src.HasPixels)
                {
                    // One row at a time: the clipped span of the row in a single copy.
                    int x0 = Math.Max(0, Math.Max(-srcX, -dstX)), x1 = Math.Min(w, Math.Min(src.m_Width - srcX, dst.m_Width - dstX));
                    if (x1 > x0) Array.Copy(src.m_Floats ?? (Array)src.m_Bytes, (so + sy * src.m_Width + srcX + x0) * 4,
                        dst.m_Floats ?? (Array)dst.m_Bytes, (d0 + dy * dst.m_Width + dstX + x0) * 4, (x1 - x0) * 4);
                    continue;
                }
                for (int x = 0; x < w; x++)
                {
                    int sx = srcX + x, dx = dstX + x;
                    if (sx < 0 || sx >= src.m_Width || dx < 0 || dx >= dst.m_Width) continue;
                    int si = so + sy * src.m_Width + sx, di = d0 + dy * dst.m_Width + dx;
                    dst.SetTexel(di, src.GetTexel(si));
                }
            }
        }

        // Fills dst (one slice) from src sampled over the (scale, offset) window of its UV space, as a blit does.
        internal static void Resample(Texture src, int srcSlice, Texture dst, int dstSlice, Vector2 scale, Vector2 offset)
        {
            if (src.m_Width == dst.m_Width && src.m_Height == dst.m_Height && scale.x == 1 && scale.y == 1 && offset.x == 0 && offset.y == 0)
            {
                CopyRegion(src, srcSlice, 0, 0, src.m_Width, src.m_Height, dst, dstSlice, 0, 0);
                return;
            }
            dst.EnsureStorage();
            int d0 = dstSlice * dst.m_Width * dst.m_Height;
            // Rows are independent (each writes only its own texels), so they are filled in parallel.
            System.Threading.Tasks.Parallel.For(0, dst.m_Height, y =>
            {
                float v = (y + 0.5f) / dst.m_Height * scale.y + offset.y;
                for (int x = 0; x < dst.m_Width; x++)
                {
                    float u = (x + 0.5f) / dst.m_Width * scale.x + offset.x;
                    dst.SetTexel(d0 + y * dst.m_Width + x, src.Sample(u, v, srcSlice));
                }
            });
        }

        // Pixels of one slice in a memory layout (row 0 first, as Unity's raw data and readbacks give them).
        internal byte[] EncodeRaw(PixelFormat layout, int slice)
        {
            int n = PixelCount, bpp = layout.BytesPerPixel;
            var data = new byte[n * bpp];
            if (!HasPixels) { if (layout.HasA && !m_Format.HasA) FillOpaqueAlpha(data, layout, n); return data; }
            int off = slice * n;
            if (m_Bytes != null && layout.IsRGBA8)
            {
                Buffer.BlockCopy(m_Bytes, off * 4, data, 0, n * 4);
                return data;
            }
            var span = data.AsSpan();
            for (int p = 0; p < n; p++) layout.Write(span.Slice(p * bpp, bpp), GetTexel(off + p));
            return data;
        }

        private static void FillOpaqueAlpha(byte[] data, PixelFormat layout, int n)
        {
            var opaque = new Color(0, 0, 0, 1);
            int bpp = layout.BytesPerPixel;
            for (int p = 0; p < n; p++) layout.Write(data.AsSpan(p * bpp, bpp), opaque);
        }

        internal void DecodeRaw(ReadOnlySpan<byte> data, PixelFormat layout, int slice)
        {
            int n = PixelCount, bpp = layout.BytesPerPixel;
            if (data.Length < n * bpp) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            EnsureStorage();
            int off = slice * n;
            if (m_Bytes != null && layout.IsRGBA8 && m_Format.IsRGBA8)
            {
                data.Slice(0, n * 4).CopyTo(m_Bytes.AsSpan(off * 4));
                return;
            }
            for (int p = 0; p < n; p++) SetTexel(off + p, layout.Read(data.Slice(p * bpp, bpp)));
        }
    }

    // How a texture format lays out one pixel: the channels in memory order (0 r, 1 g, 2 b, 3 a) and the size of
    // one channel (1 byte unorm, 2 half, 4 float).
    internal sealed class PixelFormat
    {
        public static readonly PixelFormat RGBA8 = new PixelFormat(new[] { 0, 1, 2, 3 }, 1, GraphicsFormat.R8G8B8A8_UNorm);
        public static readonly PixelFormat ARGB8 = new PixelFormat(new[] { 3, 0, 1, 2 }, 1, GraphicsFormat.R8G8B8A8_UNorm);
        /// <summary>
        /// Reports R8G8B8A8_UNorm and keeps four bytes per texel in memory, unlike Unity, whose
        /// RGB24 textures have a three-channel graphics format; raw data still comes out at three
        /// bytes per pixel here because Order has three entries.
        /// </summary>
        public static readonly PixelFormat RGB8 = new PixelFormat(new[] { 0, 1, 2 }, 1, GraphicsFormat.R8G8B8A8_UNorm);
        public static readonly PixelFormat RGBAHalf = new PixelFormat(new[] { 0, 1, 2, 3 }, 2, GraphicsFormat.R16G16B16A16_SFloat);
        public static readonly PixelFormat RGBAFloat = new PixelFormat(new[] { 0, 1, 2, 3 }, 4, GraphicsFormat.R32G32B32A32_SFloat);
        public static readonly PixelFormat RGHalf = new PixelFormat(new[] { 0, 1 }, 2, GraphicsFormat.R16G16_SFloat);
        public static readonly PixelFormat RGFloat = new PixelFormat(new[] { 0, 1 }, 4, GraphicsFormat.R32G32_SFloat);
        public static readonly PixelFormat RFloat = new PixelFormat(new[] { 0 }, 4, GraphicsFormat.R32_SFloat);

        public readonly int[] Order;
        public readonly int ElementSize;
        public readonly GraphicsFormat Graphics;
        public readonly bool HasR, HasG, HasB, HasA;

        private PixelFormat(int[] order, int elementSize, GraphicsFormat graphics)
        {
            Order = order;
            ElementSize = elementSize;
            Graphics = graphics;
            HasR = Array.IndexOf(order, 0) >= 0; HasG = Array.IndexOf(order, 1) >= 0;
            HasB = Array.IndexOf(order, 2) >= 0; HasA = Array.IndexOf(order, 3) >= 0;
        }

        public bool IsFloat => ElementSize > 1;
        public int BytesPerPixel => Order.Length * ElementSize;
        public bool IsRGBA8 => this == RGBA8;
        public bool SameChannels(PixelFormat o) => HasR == o.HasR && HasG == o.HasG && HasB == o.HasB && HasA == o.HasA;

        /// <summary>
        /// Any TextureFormat not listed, such as RGBAHalf, RGFloat or R8, falls back to 8-bit RGBA
        /// here, so its pixels lose precision and its raw data is four bytes per pixel. Unity
        /// stores and reads such textures in their own layout, for example eight bytes per pixel
        /// for RGBAHalf.
        /// </summary>
        public static PixelFormat Of(TextureFormat format) => format switch
        {
            TextureFormat.ARGB32 => ARGB8,
            TextureFormat.RGB24 => RGB8,
            TextureFormat.RFloat => RFloat,
            TextureFormat.RGBAFloat => RGBAFloat,
            _ => RGBA8,
        };

        /// <summary>
        /// Render texture formats not listed, such as RHalf or R8, fall back to 8-bit RGBA here,
        /// unlike Unity, where these formats keep their own channel count and precision.
        /// </summary>
        public static PixelFormat Of(RenderTextureFormat format) => format switch
        {
            RenderTextureFormat.ARGBHalf => RGBAHalf,
            RenderTextureFormat.ARGBFloat => RGBAFloat,
            RenderTextureFormat.RGFloat => RGFloat,
            RenderTextureFormat.RGHalf => RGHalf,
            RenderTextureFormat.RFloat or RenderTextureFormat.Depth => RFloat,
            _ => RGBA8, // ARGB32 and Default: R8G8B8A8 in memory
        };

        public static PixelFormat Of(GraphicsFormat format) => format switch
        {
            GraphicsFormat.R16G16B16A16_SFloat => RGBAHalf,
            GraphicsFormat.R32G32B32A32_SFloat => RGBAFloat,
            GraphicsFormat.R16G16_SFloat => RGHalf,
            GraphicsFormat.R32G32_SFloat => RGFloat,
            GraphicsFormat.R32_SFloat => RFloat,
            _ => RGBA8,
        };

        public void Write(Span<byte> dst, Color c)
        {
            for (int k = 0; k < Order.Length; k++)
            {
                float v = Order[k] switch { 0 => c.r, 1 => c.g, 2 => c.b, _ => c.a };
                switch (ElementSize)
                {
                    case 1: dst[k] = Texture.ToByte(v); break;
                    case 2: BitConverter.TryWriteBytes(dst.Slice(k * 2, 2), (Half)v); break;
                    default: BitConverter.TryWriteBytes(dst.Slice(k * 4, 4), v); break;
                }
            }
        }

        public Color Read(ReadOnlySpan<byte> src)
        {
            var c = new Color(0, 0, 0, 1);
            for (int k = 0; k < Order.Length; k++)
            {
                float v = ElementSize switch
                {
                    1 => src[k] / 255f,
                    2 => (float)BitConverter.ToHalf(src.Slice(k * 2, 2)),
                    _ => BitConverter.ToSingle(src.Slice(k * 4, 4)),
                };
                switch (Order[k]) { case 0: c.r = v; break; case 1: c.g = v; break; case 2: c.b = v; break; default: c.a = v; break; }
            }
            return c;
        }
    }
}
