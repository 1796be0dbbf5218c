// Stand-in for the Unity engine (UnityEngine math types): declarations filled in by Core/*.cs.
namespace UnityEngine
{
    public partial struct Vector2 { }
    public partial struct Vector3 { }
    public partial struct Vector4 { }
    public partial struct Vector2Int { }
    public partial struct Vector3Int { }
    public partial struct Quaternion { }
    public partial struct Matrix4x4 { }
    public partial struct Color { }
    public partial struct Color32 { }
    public partial struct Rect { }
    public partial struct RectInt { }
    public partial struct Bounds { }
    public static partial class Mathf { }
}
