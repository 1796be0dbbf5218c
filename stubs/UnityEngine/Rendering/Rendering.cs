// Stand-in for the Unity engine (UnityEngine.Rendering enumerations): names and values as Unity documents them.
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Metal = 16, Direct3D12 = 18 }

    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }

    public enum TextureDimension { Tex2D = 2, Tex2DArray = 5 }

    public enum CompareFunction { LessEqual = 4, GreaterEqual = 7 }

    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }

    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public enum RenderQueue { Geometry = 2000, Transparent = 3000 }
}
