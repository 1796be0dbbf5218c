// Stand-in for the Unity engine's Camera (the part uGUI's screen-point mapping calls): the ray from the camera through
// a screen point, from its transform, projection and viewport, as Unity computes it. Owner: engine-gfx.
namespace UnityEngine
{
    public sealed partial class Camera
    {
        public float fieldOfView { get; set; } = 60f;

        public Ray ScreenPointToRay(Vector3 pos)
        {
            float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
            float pw = rect.width * w, ph = rect.height * h;
            float nx = (pos.x - rect.x * w) / pw * 2f - 1f, ny = (pos.y - rect.y * h) / ph * 2f - 1f;
            var t = transform;
            if (orthographic)
                return new Ray(t.position + t.right * (nx * orthographicSize * pw / ph) + t.up * (ny * orthographicSize) + t.forward * nearClipPlane, t.forward);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var dir = (t.forward + t.right * (nx * tan * pw / ph) + t.up * (ny * tan)).normalized;
            return new Ray(t.position + dir * (nearClipPlane / Vector3.Dot(dir, t.forward)), dir);
        }
    }
}
