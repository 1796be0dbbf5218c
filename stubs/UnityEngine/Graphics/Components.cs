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
    }

    public class Renderer : Component { }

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
