// Stand-in for TextMesh Pro's generated text data (TMPro.TMP_TextInfo, TMP_CharacterInfo, TMP_MeshInfo, TMP_SubMesh),
// filled by TMP_Text's layout.
using System;
using UnityEngine;

namespace TMPro
{
    public partial class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = Array.Empty<TMP_CharacterInfo>();
        public TMP_MeshInfo[] meshInfo;

        public TMP_TextInfo(Mesh mesh) { meshInfo = new[] { new TMP_MeshInfo(mesh, 0) }; }
    }

    public partial struct TMP_CharacterInfo
    {
        public char character;
        public TMP_FontAsset fontAsset;
        public bool isVisible;
        public int materialReferenceIndex;
        public int vertexIndex;
    }

    // Four vertices per visible character (bottom-left, top-left, top-right, bottom-right) and two triangles.
    public partial struct TMP_MeshInfo
    {
        public Mesh mesh;
        public Vector3[] vertices;
        public Vector4[] uvs0;
        public Color32[] colors32;
        public int[] triangles;

        public TMP_MeshInfo(Mesh mesh, int quadCount)
        {
            this.mesh = mesh;
            vertices = new Vector3[quadCount * 4];
            uvs0 = new Vector4[quadCount * 4];
            colors32 = new Color32[quadCount * 4];
            triangles = new int[quadCount * 6];
        }

        internal void UpdateMesh()
        {
            var uv = new Vector2[uvs0.Length];
            for (int i = 0; i < uv.Length; i++) uv[i] = uvs0[i];
            mesh.Clear();
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.colors32 = colors32;
            mesh.triangles = triangles;
        }
    }

    // The mesh of the characters in one font other than the text's own.
    [RequireComponent(typeof(MeshRenderer))]
    public partial class TMP_SubMesh : MonoBehaviour
    {
        [NonSerialized] private Mesh m_mesh;

        public TMP_FontAsset fontAsset { get; set; }
        public Mesh mesh => m_mesh != null ? m_mesh : (m_mesh = new Mesh { name = "TMP SubMesh" });
        public Renderer renderer => GetComponent<Renderer>();
    }
}
