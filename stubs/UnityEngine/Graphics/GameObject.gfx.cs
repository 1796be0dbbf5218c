// Stand-in for the Unity engine (GameObject.CreatePrimitive): a GameObject with a MeshFilter holding the built-in
// primitive mesh (generated here, with Unity's sizes) and a MeshRenderer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        private static readonly Dictionary<PrimitiveType, Mesh> s_PrimitiveMeshes = new Dictionary<PrimitiveType, Mesh>();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!s_PrimitiveMeshes.TryGetValue(type, out var mesh) || mesh == null)
                s_PrimitiveMeshes[type] = mesh = PrimitiveMeshes.Build(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Unity also adds a collider fitting the shape, such as a BoxCollider for a cube; no
            // collider is added here.
            go.AddComponent<MeshRenderer>();
            return go;
        }
    }

    internal static class PrimitiveMeshes
    {
        private const int Segments = 24, Rings = 16;

        private sealed class Builder
        {
            public readonly List<Vector3> V = new List<Vector3>(), N = new List<Vector3>();
            public readonly List<Vector2> UV = new List<Vector2>();
            public readonly List<int> T = new List<int>();

            public void Add(Vector3 p, Vector3 n, Vector2 uv) { V.Add(p); N.Add(n); UV.Add(uv); }

            // A square face of the given side centred at c, facing n, with "up" along up; clockwise seen from the front.
            public void Face(Vector3 c, Vector3 n, Vector3 up, float side = 1f)
            {
                var right = Cross(up, new Vector3(-n.x, -n.y, -n.z));
                int b = V.Count;
                for (int t = -1; t <= 1; t += 2)
                    for (int s = -1; s <= 1; s += 2)
                        Add(c + right * (s * 0.5f * side) + up * (t * 0.5f * side), n, new Vector2((s + 1) / 2, (t + 1) / 2));
                T.AddRange(new[] { b, b + 2, b + 3, b, b + 3, b + 1 });
            }

            // Revolves a profile of (radius, height, normal radius, normal height) around the y axis.
            public void Lathe(List<(float r, float y, float nr, float ny)> profile)
            {
                int b = V.Count, cols = Segments + 1;
                for (int i = 0; i < profile.Count; i++)
                {
                    var p = profile[i];
                    for (int j = 0; j < cols; j++)
                    {
                        double phi = 2 * Math.PI * j / Segments;
                        float cx = (float)Math.Cos(phi), cz = (float)Math.Sin(phi);
                        Add(new Vector3(p.r * cx, p.y, p.r * cz), new Vector3(p.nr * cx, p.ny, p.nr * cz),
                            new Vector2((float)j / Segments, (float)i / (profile.Count - 1)));
                    }
                }
                for (int i = 0; i + 1 < profile.Count; i++)
                    for (int j = 0; j < Segments; j++)
                    {
                        int a = b + i * cols + j, c = a + cols;
                        T.AddRange(new[] { a, c, c + 1, a, c + 1, a + 1 });
                    }
            }

            public Mesh Mesh(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(V);
                mesh.SetNormals(N);
                mesh.SetUVs(0, UV);
                mesh.SetTriangles(T, 0);
                return mesh;
            }
        }

        private static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        // Half a sphere of radius 0.5 centred at height cy, from the pole (down: -1, up: +1) to the equator or back.
        private static void Hemisphere(List<(float, float, float, float)> profile, float cy, int from, int to)
        {
            int step = from < to ? 1 : -1;
            for (int k = from; k != to + step; k += step)
            {
                double theta = Math.PI / 2 * k / (Rings / 2);
                float c = (float)Math.Cos(theta), s = (float)Math.Sin(theta);
                profile.Add((0.5f * c, cy + 0.5f * s, c, s));
            }
        }

        public static Mesh Build(PrimitiveType type)
        {
            var b = new Builder();
            var up = new Vector3(0, 1, 0);
            var profile = new List<(float r, float y, float nr, float ny)>();
            switch (type)
            {
                case PrimitiveType.Quad:
                    b.Face(Vector3.zero, new Vector3(0, 0, -1), up);
                    break;
                case PrimitiveType.Plane:
                    // A single four-vertex quad, 10 units a side; Unity's Plane has the same size
                    // but is split into 10 by 10 cells with 121 vertices.
                    b.Face(Vector3.zero, up, new Vector3(0, 0, 1), 10f);
                    break;
                case PrimitiveType.Cube:
                    b.Face(new Vector3(0.5f, 0, 0), new Vector3(1, 0, 0), up);
                    b.Face(new Vector3(-0.5f, 0, 0), new Vector3(-1, 0, 0), up);
                    b.Face(new Vector3(0, 0, 0.5f), new Vector3(0, 0, 1), up);
                    b.Face(new Vector3(0, 0, -0.5f), new Vector3(0, 0, -1), up);
                    b.Face(new Vector3(0, 0.5f, 0), up, new Vector3(0, 0, 1));
                    b.Face(new Vector3(0, -0.5f, 0), new Vector3(0, -1, 0), new Vector3(0, 0, 1));
                    break;
                case PrimitiveType.Sphere:
                    Hemisphere(profile, 0f, -Rings / 2, Rings / 2);
                    b.Lathe(profile);
                    break;
                case PrimitiveType.Capsule:
                    Hemisphere(profile, -0.5f, -Rings / 2, 0);
                    Hemisphere(profile, 0.5f, 0, Rings / 2);
                    b.Lathe(profile);
                    break;
                case PrimitiveType.Cylinder:
                    b.Lathe(new List<(float, float, float, float)> { (0f, -1f, 0f, -1f), (0.5f, -1f, 0f, -1f) });
                    b.Lathe(new List<(float, float, float, float)> { (0.5f, -1f, 1f, 0f), (0.5f, 1f, 1f, 0f) });
                    b.Lathe(new List<(float, float, float, float)> { (0.5f, 1f, 0f, 1f), (0f, 1f, 0f, 1f) });
                    break;
            }
            return b.Mesh(type.ToString());
        }
    }
}
