// Stand-in for the Unity engine (textures, materials, meshes, cameras): declarations filled in by Graphics/*.cs.
namespace UnityEngine
{
    public partial class Texture : Object { }
    public sealed partial class Texture2D : Texture { }
    public partial class RenderTexture : Texture { }
    public sealed partial class Sprite : Object { }
    public partial class Material : Object { }
    public sealed partial class Shader : Object { }
    public sealed partial class Mesh : Object { }
    public sealed partial class Camera : Behaviour { }
    public sealed partial class Font : Object { }
    public sealed partial class AudioClip : Object { }
}
