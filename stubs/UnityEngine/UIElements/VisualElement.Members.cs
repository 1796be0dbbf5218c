// Stand-in for Unity UI Toolkit: the coordinate and pointer-capture helpers that the program calls on an element
// itself, from inside its own subclasses (the same work as the extension methods).
namespace UnityEngine.UIElements
{
    public partial class VisualElement
    {
        public Vector2 WorldToLocal(Vector2 p) => VisualElementExtensions.WorldToLocal(this, p);
        public void CapturePointer(int pointerId) => PointerCaptureHelper.CapturePointer(this, pointerId);
        public void ReleasePointer(int pointerId) => PointerCaptureHelper.ReleasePointer(this, pointerId);
    }
}
