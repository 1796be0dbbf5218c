// Stand-in for the Unity engine (RenderTexture, RenderTextureDescriptor, RenderBuffer): a render target keeps its
// pixels in memory; Create takes them, Release drops them; GetTemporary hands out pooled textures.
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) : this()
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            volumeDepth = 1;
            msaaSamples = 1;
            dimension = TextureDimension.Tex2D;
            autoGenerateMips = true;
        }

        public int width { get; set; }
        public int height { get; set; }
        public int volumeDepth { get; set; }
        public int msaaSamples { get; set; }
        public int depthBufferBits { get; set; }
        public TextureDimension dimension { get; set; }
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }

        public RenderTextureFormat colorFormat { get; set; }

        public GraphicsFormat graphicsFormat
        {
            get
            {
                var f = RenderTexture.ToGraphicsFormat(colorFormat);
                return sRGB && f == GraphicsFormat.R8G8B8A8_UNorm ? GraphicsFormat.R8G8B8A8_SRGB : f;
            }
            set
            {
                // GraphicsFormats missing from ToRenderTextureFormat's table become ARGB32, so
                // such a format reads back as ARGB32's, not as set, whereas Unity's descriptor
                // keeps the format it was given.
                colorFormat = RenderTexture.ToRenderTextureFormat(value);
                sRGB = value == GraphicsFormat.R8G8B8A8_SRGB;
            }
        }
    }

    // A colour or depth surface of a render texture, as render-target calls take them.
    public struct RenderBuffer
    {
        internal RenderTexture m_Owner;
        internal RenderBuffer(RenderTexture owner) { m_Owner = owner; }
    }

    public partial class RenderTexture
    {
        private static readonly List<RenderTexture> s_Pool = new List<RenderTexture>();
        private static RenderTexture s_Active;

        private RenderTextureDescriptor m_Desc;
        private bool m_Created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(new RenderTextureDescriptor(width, height, format, depth)) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(new RenderTextureDescriptor(width, height, format, depth) { sRGB = readWrite == RenderTextureReadWrite.sRGB }) { }

        public RenderTexture(RenderTexture textureToCopy) : this(textureToCopy.descriptor) { }

        public RenderTexture(RenderTextureDescriptor desc)
        {
            if (desc.volumeDepth < 1) desc.volumeDepth = 1;
            if (desc.msaaSamples < 1) desc.msaaSamples = 1;
            m_Desc = desc;
            Reshape();
        }

        public static RenderTexture active
        {
            get => s_Active == null ? null : s_Active;
            set => s_Active = value;
        }

        public RenderTextureDescriptor descriptor
        {
            get => m_Desc;
            set { m_Desc = value; Reshape(); }
        }

        public override int width { get => m_Desc.width; set { m_Desc.width = value; Reshape(); } }
        public override int height { get => m_Desc.height; set { m_Desc.height = value; Reshape(); } }
        public int volumeDepth { get => m_Desc.volumeDepth; set { m_Desc.volumeDepth = value; Reshape(); } }
        public TextureDimension dimension { get => m_Desc.dimension; set => m_Desc.dimension = value; }
        public RenderTextureFormat format { get => m_Desc.colorFormat; set { m_Desc.colorFormat = value; Reshape(); } }
        public override GraphicsFormat graphicsFormat => m_Desc.graphicsFormat;
        public bool enableRandomWrite { get => m_Desc.enableRandomWrite; set => m_Desc.enableRandomWrite = value; }
        public int antiAliasing { get => m_Desc.msaaSamples; set => m_Desc.msaaSamples = value; }
        public RenderBuffer colorBuffer => new RenderBuffer(this);
        public RenderBuffer depthBuffer => new RenderBuffer(this);

        // Size or format changed: the old pixels are gone (Unity requires a Release first; the stand-in just drops them).
        private void Reshape()
        {
            int slices = m_Desc.dimension == TextureDimension.Tex2DArray ? m_Desc.volumeDepth : 1;
            var pixel = PixelFormat.Of(m_Desc.colorFormat);
            if (m_Width == m_Desc.width && m_Height == m_Desc.height && m_Slices == slices && m_Format == pixel) return;
            InitStorage(m_Desc.width, m_Desc.height, slices, pixel);
            m_Created = false;
        }

        /// <summary>
        /// This always reports success; Unity's Create returns false when the texture cannot be
        /// made.
        /// </summary>
        public bool Create()
        {
            Reshape();
            EnsureStorage();
            m_Created = true;
            return true;
        }

        public bool IsCreated() => m_Created;

        public void Release()
        {
            FreeStorage();
            m_Created = false;
        }

        // A texture that is drawn into before Create is created on the spot, as Unity does.
        internal void EnsureCreated()
        {
            if (!m_Created) Create();
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
            => GetTemporary(new RenderTextureDescriptor(width, height, format, depthBuffer) { sRGB = readWrite == RenderTextureReadWrite.sRGB });

        public static RenderTexture GetTemporary(RenderTextureDescriptor desc)
        {
            for (int i = 0; i < s_Pool.Count; i++)
            {
                var rt = s_Pool[i];
                if (rt == null) { s_Pool.RemoveAt(i--); continue; }
                var d = rt.m_Desc;
                if (d.width == desc.width && d.height == desc.height && d.colorFormat == desc.colorFormat &&
                    d.depthBufferBits == desc.depthBufferBits && d.volumeDepth == System.Math.Max(1, desc.volumeDepth) &&
                    d.dimension == desc.dimension && d.sRGB == desc.sRGB && d.enableRandomWrite == desc.enableRandomWrite)
                {
                    s_Pool.RemoveAt(i);
                    return rt;
                }
            }
            var created = new RenderTexture(desc) { name = "TempBuffer" };
            created.Create();
            return created;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null || s_Pool.Contains(temp)) return;
            // Pooled textures keep their storage until GetTemporary hands them out again, whereas
            // Unity frees temporaries left unused for a few frames.
            s_Pool.Add(temp);
        }

        internal static GraphicsFormat ToGraphicsFormat(RenderTextureFormat format) => format switch
        {
            RenderTextureFormat.Depth => GraphicsFormat.None,
            _ => PixelFormat.Of(format).Graphics,
        };

        internal static RenderTextureFormat ToRenderTextureFormat(GraphicsFormat format) => format switch
        {
            GraphicsFormat.R16G16B16A16_SFloat => RenderTextureFormat.ARGBHalf,
            GraphicsFormat.R32G32B32A32_SFloat => RenderTextureFormat.ARGBFloat,
            GraphicsFormat.R16G16_SFloat => RenderTextureFormat.RGHalf,
            GraphicsFormat.R32G32_SFloat => RenderTextureFormat.RGFloat,
            GraphicsFormat.R32_SFloat => RenderTextureFormat.RFloat,
            GraphicsFormat.None => RenderTextureFormat.Depth,
            _ => RenderTextureFormat.ARGB32,
        };
    }
}
