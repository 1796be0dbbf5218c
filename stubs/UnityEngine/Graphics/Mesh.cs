// Stand-in for the Unity engine (Mesh): vertex data and sub-mesh indices kept in memory; bounds computed for real.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private Vector3[] m_Normals = Array.Empty<Vector3>();
        private Vector2[] m_Uv = Array.Empty<Vector2>();
        private Color[] m_Colors = Array.Empty<Color>();
        private readonly List<(int[] indices, MeshTopology topology)> m_SubMeshes = new List<(int[], MeshTopology)>();

        public Mesh() { }

        public int vertexCount => m_Vertices.Length;
        /// <summary>
        /// This is a fixed true; in Unity a mesh imported without read access, or one whose data
        /// was uploaded with the memory copy dropped, reports false.
        /// </summary>
        public bool isReadable => true;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set => m_Vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone();
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone();
        }

        public Vector2[] uv
        {
            get => (Vector2[])m_Uv.Clone();
            set => m_Uv = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone();
        }

        public Color32[] colors32
        {
            get => Array.ConvertAll(m_Colors, Texture2D.ToColor32);
            set => m_Colors = Array.ConvertAll(value ?? Array.Empty<Color32>(), c => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f));
        }

        // All triangle indices of every triangle sub-mesh; setting them makes one sub-mesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in m_SubMeshes) if (s.topology == MeshTopology.Triangles) all.AddRange(s.indices);
                return all.ToArray();
            }
            set
            {
                m_SubMeshes.Clear();
                SetIndices(value, MeshTopology.Triangles, 0, true);
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add((Array.Empty<int>(), MeshTopology.Triangles));
            }
        }

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices, int start, int length) => m_Vertices = inVertices.AsSpan(start, length).ToArray();
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        /// <summary>
        /// Only channel 0 is kept, and from Vector4 input only x and y; other channels are ignored,
        /// whereas Unity stores up to eight UV channels with up to four components each.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_Uv = uvs.ToArray(); }
        public void SetUVs(int channel, Vector4[] uvs) { if (channel == 0) m_Uv = Array.ConvertAll(uvs, v => new Vector2(v.x, v.y)); }
        public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();

        public void GetVertices(List<Vector3> result) { result.Clear(); result.AddRange(m_Vertices); }
        public void GetNormals(List<Vector3> result) { result.Clear(); result.AddRange(m_Normals); }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true) => SetIndices(indices.ToArray(), topology, submesh, calculateBounds);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            indices ??= Array.Empty<int>();
            foreach (var i in indices)
                if (i < 0 || i >= m_Vertices.Length)
                    throw new ArgumentException($"Mesh.SetIndices: index {i} is out of bounds (vertex count {m_Vertices.Length}).");
            // A sub-mesh index past the end grows subMeshCount here and fills the gap with empty
            // triangle sub-meshes, so setting sub-mesh 2 on an empty mesh gives three; Unity
            // instead reports the index as out of bounds.
            if (submesh >= m_SubMeshes.Count) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = ((int[])indices.Clone(), topology);
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetIndices(int submesh) => (int[])SubMesh(submesh).indices.Clone();
        public void GetIndices(List<int> indices, int submesh) { indices.Clear(); indices.AddRange(SubMesh(submesh).indices); }
        public uint GetIndexCount(int submesh) => (uint)SubMesh(submesh).indices.Length;
        public MeshTopology GetTopology(int submesh) => SubMesh(submesh).topology;

        private (int[] indices, MeshTopology topology) SubMesh(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException($"Specified sub mesh ({submesh}) is out of range.");
            return m_SubMeshes[submesh];
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (var v in m_Vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void Clear(bool keepVertexLayout = true)
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Normals = Array.Empty<Vector3>();
            m_Uv = Array.Empty<Vector2>();
            m_Colors = Array.Empty<Color>();
            m_SubMeshes.Clear();
            bounds = default;
        }

        // Hints for the GPU upload; nothing to do here.
        public void MarkDynamic() { }
    }
}
