// Stand-in for Unity's uGUI graphics (UnityEngine.UI.Graphic, Image, RawImage, VertexHelper, UIVertex): data only, nothing is drawn.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract partial class Graphic : UIBehaviour
    {
        private static Material s_DefaultUI;

        [SerializeField] protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;
        [System.NonSerialized] private RectTransform m_RectTransform;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public RectTransform rectTransform => m_RectTransform != null ? m_RectTransform : (m_RectTransform = GetComponent<RectTransform>());
        public virtual Material defaultMaterial => s_DefaultUI != null ? s_DefaultUI : (s_DefaultUI = new Material(Shader.Find("UI/Default")));
        public virtual Material material { get => m_Material != null ? m_Material : defaultMaterial; set => m_Material = value; }
        public virtual Texture mainTexture => Texture2D.whiteTexture;

        /// <summary>
        /// The base graphic leaves the mesh empty here. Unity's base Graphic fills a quad of the
        /// rect in its color.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public abstract partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic
    {
        [SerializeField] private Sprite m_Sprite;
        /// <summary>
        /// Image keeps the base mainTexture here, so it stays the white texture even with a sprite
        /// set. In Unity an Image's mainTexture is its sprite's texture.
        /// </summary>
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
    }

    public partial class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture m_Texture;
        /// <summary>
        /// RawImage keeps the base mainTexture, the white texture. In Unity a RawImage's
        /// mainTexture is this texture.
        /// </summary>
        public Texture texture { get => m_Texture; set => m_Texture = value; }
    }

    public partial struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;

        public static UIVertex simpleVert = new UIVertex { position = Vector3.zero, color = new Color32(255, 255, 255, 255), uv0 = Vector4.zero };
    }

    public partial class VertexHelper
    {
        private readonly List<UIVertex> m_Vertices = new List<UIVertex>();
        private readonly List<int> m_Indices = new List<int>();

        public void Clear() { m_Vertices.Clear(); m_Indices.Clear(); }
        public void AddVert(UIVertex v) => m_Vertices.Add(v);
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => AddVert(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddTriangle(int idx0, int idx1, int idx2) { m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2); }
    }
}
