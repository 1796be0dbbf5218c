// Stand-in for the Unity engine: UnityEngine.TextAnchor, FontStyle and ScaleMode, which UI Toolkit styles use.
// Declared here because UI Toolkit needs them; the engine-core stand-in does not declare them.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
}
