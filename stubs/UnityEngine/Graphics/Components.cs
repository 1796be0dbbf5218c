// Stand-in for the Unity engine (Camera, Renderer, MeshRenderer, MeshFilter, SpriteRenderer, Sprite): plain
// components and assets that hold their fields; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Camera
    {
        private static readonly List<Camera> s_All = new List<Camera>();

        public Camera() { s_All.Add(this); }

        // The first enabled camera whose GameObject is tagged "MainCamera".
        public static Camera main
        {
            get
            {
                s_All.RemoveAll(c => c == null);
                return s_All.Find(c => c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera"));
            }
        }

        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public float fieldOfView { get; set; } = 60f;

        public int pixelWidth => (int)((targetTexture != null ? targetTexture.width : Screen.width) * rect.width);
        public int pixelHeight => (int)((targetTexture != null ? targetTexture.height : Screen.height) * rect.height);
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        // position: pixels on the screen, z the distance in front of the camera (which looks along its local +z).
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float nx = pixelWidth > 0 ? position.x / pixelWidth * 2f - 1f : 0f;
            float ny = pixelHeight > 0 ? position.y / pixelHeight * 2f - 1f : 0f;
            float halfHeight = orthographic ? orthographicSize : position.z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return transform.TransformPoint(new Vector3(nx * halfHeight * aspect, ny * halfHeight, position.z));
        }

        // The inverse: pixels on the screen, z the distance in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position);
            float halfHeight = orthographic ? orthographicSize : local.z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float nx = halfHeight != 0f ? local.x / (halfHeight * aspect) : 0f;
            float ny = halfHeight != 0f ? local.y / halfHeight : 0f;
            return new Vector3((nx + 1f) * 0.5f * pixelWidth, (ny + 1f) * 0.5f * pixelHeight, local.z);
        }

        // From the camera (perspective) or the near plane (orthographic) through the screen point.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            var far = ScreenToWorldPoint(new Vector3(pos.x, pos.y, farClipPlane));
            var origin = orthographic ? ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane)) : transform.position;
            return new Ray(origin, far - origin);
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }

    public sealed partial class Sprite
    {
        private Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
    }
}
