// Stand-in for the Unity engine (graphics enumerations): names and values as Unity documents them.
namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public enum TextureFormat
    {
        RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RFloat = 18, RGBAFloat = 20
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14
    }

    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    /// <summary>
    /// Unity also has Quads = 2, LineStrip = 4 and Points = 5.
    /// </summary>
    public enum MeshTopology { Triangles = 0, Lines = 3 }

    public enum CubemapFace { Unknown = -1 }
}
