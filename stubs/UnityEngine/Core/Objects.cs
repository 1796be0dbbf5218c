// Stand-in for the Unity engine (UnityEngine core object model): declarations that every other stand-in builds on.
namespace UnityEngine
{
    public partial class Object { }
    public partial class Component : Object { }
    public partial class Behaviour : Component { }
    public partial class MonoBehaviour : Behaviour { }
    public partial class ScriptableObject : Object { }
    public sealed partial class GameObject : Object { }
    public partial class Transform : Component { }
    public sealed partial class RectTransform : Transform { }
    public partial class TextAsset : Object { }
    public partial class YieldInstruction { }
    public sealed partial class Coroutine : YieldInstruction { }
}
