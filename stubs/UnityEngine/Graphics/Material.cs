// Stand-in for the Unity engine (Material, MaterialPropertyBlock, Shader, ComputeShader): shaders are not run, so a
// shader is a named placeholder and a material is the store of the parameters the program sets, read back as set.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Values by property id; a colour and a vector share a slot, as in Unity.
    internal sealed class PropertySheet
    {
        public readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        public readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();
        public readonly Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();
        public readonly Dictionary<int, Matrix4x4> Matrices = new Dictionary<int, Matrix4x4>();
        public readonly Dictionary<int, float[]> FloatArrays = new Dictionary<int, float[]>();
        public readonly Dictionary<int, Vector4[]> VectorArrays = new Dictionary<int, Vector4[]>();

        public bool Has(int id) => Floats.ContainsKey(id) || Vectors.ContainsKey(id) || Textures.ContainsKey(id) ||
                                   Matrices.ContainsKey(id) || FloatArrays.ContainsKey(id) || VectorArrays.ContainsKey(id);

        public void Clear()
        {
            Floats.Clear(); Vectors.Clear(); Textures.Clear(); Matrices.Clear(); FloatArrays.Clear(); VectorArrays.Clear();
        }

        public void CopyFrom(PropertySheet o)
        {
            foreach (var kv in o.Floats) Floats[kv.Key] = kv.Value;
            foreach (var kv in o.Vectors) Vectors[kv.Key] = kv.Value;
            foreach (var kv in o.Textures) Textures[kv.Key] = kv.Value;
            foreach (var kv in o.Matrices) Matrices[kv.Key] = kv.Value;
            foreach (var kv in o.FloatArrays) FloatArrays[kv.Key] = (float[])kv.Value.Clone();
            foreach (var kv in o.VectorArrays) VectorArrays[kv.Key] = (Vector4[])kv.Value.Clone();
        }

        public float GetFloat(int id) => Floats.TryGetValue(id, out var v) ? v : 0f;
        public Vector4 GetVector(int id) => Vectors.TryGetValue(id, out var v) ? v : Vector4.zero;
        public Texture GetTexture(int id) => Textures.TryGetValue(id, out var v) ? v : null;

        public static Vector4 ToVector(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public static Color ToColor(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
    }

    public partial class Material
    {
        private static readonly int s_MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int s_Color = Shader.PropertyToID("_Color");

        internal readonly PropertySheet m_Sheet = new PropertySheet();
        private readonly HashSet<string> m_Keywords = new HashSet<string>();
        private int m_RenderQueue = -1;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_Sheet.CopyFrom(source.m_Sheet);
            m_Keywords.UnionWith(source.m_Keywords);
            m_RenderQueue = source.m_RenderQueue;
            enableInstancing = source.enableInstancing;
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }

        // -1 means "the shader's queue"; the placeholder shader is in the Geometry queue.
        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : (int)RenderQueue.Geometry;
            set => m_RenderQueue = value;
        }

        public Texture mainTexture { get => GetTexture(s_MainTex); set => SetTexture(s_MainTex, value); }
        public Color color { get => GetColor(s_Color); set => SetColor(s_Color, value); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_Sheet.Has(nameID);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Sheet.Floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_Sheet.GetFloat(nameID);

        // Unity keeps ints of this API as floats.
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Sheet.Vectors[nameID] = PropertySheet.ToVector(value);
        public Color GetColor(int nameID) => PropertySheet.ToColor(m_Sheet.GetVector(nameID));

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Sheet.Vectors[nameID] = value;
        public Vector4 GetVector(int nameID) => m_Sheet.GetVector(nameID);

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Sheet.Textures[nameID] = value;
        public Texture GetTexture(int nameID) => m_Sheet.GetTexture(nameID);

        public void SetMatrix(string name, Matrix4x4 value) => SetMatrix(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => m_Sheet.Matrices[nameID] = value;

        public void SetVectorArray(string name, Vector4[] values) => SetVectorArray(Shader.PropertyToID(name), values);
        public void SetVectorArray(int nameID, Vector4[] values) => m_Sheet.VectorArrays[nameID] = (Vector4[])values.Clone();

        // Offset and scale of a texture live in its "<name>_ST" vector (scale xy, offset zw).
        public void SetTextureOffset(string name, Vector2 value)
        {
            var st = TextureST(name);
            SetVector(name + "_ST", new Vector4(st.x, st.y, value.x, value.y));
        }

        public void SetTextureScale(string name, Vector2 value)
        {
            var st = TextureST(name);
            SetVector(name + "_ST", new Vector4(value.x, value.y, st.z, st.w));
        }

        private Vector4 TextureST(string name) =>
            m_Sheet.Vectors.TryGetValue(Shader.PropertyToID(name + "_ST"), out var st) ? st : new Vector4(1, 1, 0, 0);

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);

        // The placeholder shader has one pass; nothing is drawn with it.
        public bool SetPass(int pass) => true;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySheet m_Sheet = new PropertySheet();

        public void Clear() => m_Sheet.Clear();
        public void SetFloat(int nameID, float value) => m_Sheet.Floats[nameID] = value;
        public void SetColor(int nameID, Color value) => m_Sheet.Vectors[nameID] = PropertySheet.ToVector(value);
        public void SetVector(int nameID, Vector4 value) => m_Sheet.Vectors[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Sheet.Textures[nameID] = value;
        public void SetFloatArray(int nameID, float[] values) => m_Sheet.FloatArrays[nameID] = (float[])values.Clone();
        public void SetVectorArray(int nameID, Vector4[] values) => m_Sheet.VectorArrays[nameID] = (Vector4[])values.Clone();
        public float GetFloat(int nameID) => m_Sheet.GetFloat(nameID);
        public Vector4 GetVector(int nameID) => m_Sheet.GetVector(nameID);
        public Texture GetTexture(int nameID) => m_Sheet.GetTexture(nameID);
    }

    public sealed partial class Shader
    {
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
        internal static readonly PropertySheet s_Globals = new PropertySheet();

        private Shader(string name) { this.name = name; }

        public static int PropertyToID(string name)
        {
            name ??= "";
            lock (s_Ids)
            {
                // Ids count up from 1 in order of first request: the first name asked for gets 1,
                // the next new name 2, and a repeated name gets its old id. Unity's ids are opaque
                // numbers, so nothing should depend on this order.
                if (!s_Ids.TryGetValue(name, out var id)) s_Ids[name] = id = s_Ids.Count + 1;
                return id;
            }
        }

        // Every name finds a placeholder, the same one each time.
        public static Shader Find(string name)
        {
            name ??= "";
            // Unlike Unity, whose Find returns null for a shader it does not have, a name not seen
            // before gets a new placeholder here, so Find never returns null.
            if (!s_Found.TryGetValue(name, out var shader) || shader == null) s_Found[name] = shader = new Shader(name);
            return shader;
        }

        /// <summary>
        /// This is a fixed true; in Unity it reports whether the shader can run on the current
        /// graphics hardware.
        /// </summary>
        public bool isSupported => true;

        // For Resources: a .shader file is a placeholder shader (its source is not compiled).
        internal static Object LoadResourceFile(string file) =>
            file.EndsWith(".shader", System.StringComparison.OrdinalIgnoreCase) ? new Shader(System.IO.Path.GetFileNameWithoutExtension(file)) : null;

        // A placeholder has no source, so it declares no properties.
        public int GetPropertyCount() => 0;
        public string GetPropertyName(int propertyIndex) => throw NoProperty(propertyIndex);
        public ShaderPropertyType GetPropertyType(int propertyIndex) => throw NoProperty(propertyIndex);
        public Vector2 GetPropertyRangeLimits(int propertyIndex) => throw NoProperty(propertyIndex);

        private static System.Exception NoProperty(int index) =>
            new System.ArgumentOutOfRangeException(nameof(index), $"Property index {index} is out of bounds (0 properties)");

        public static void SetGlobalTexture(string name, Texture value) => SetGlobalTexture(PropertyToID(name), value);
        public static void SetGlobalTexture(int nameID, Texture value) => s_Globals.Textures[nameID] = value;
        public static Texture GetGlobalTexture(string name) => GetGlobalTexture(PropertyToID(name));
        public static Texture GetGlobalTexture(int nameID) => s_Globals.GetTexture(nameID);
    }

    public sealed class ComputeShader : Object
    {
        private readonly Dictionary<string, int> m_Kernels = new Dictionary<string, int>();
        internal readonly PropertySheet m_Sheet = new PropertySheet();
        internal readonly Dictionary<(int kernel, int id), Texture> m_Textures = new Dictionary<(int, int), Texture>();

        private ComputeShader(string name) { this.name = name; }

        // For Resources: a .compute file is a placeholder compute shader (its kernels are not compiled).
        internal static Object LoadResourceFile(string file) =>
            file.EndsWith(".compute", System.StringComparison.OrdinalIgnoreCase) ? new ComputeShader(System.IO.Path.GetFileNameWithoutExtension(file)) : null;

        // A placeholder has no source to list its kernels, so every kernel asked for is there, with its own index.
        public bool HasKernel(string name) => true;

        public int FindKernel(string name)
        {
            // A name not seen before gets the next index, counting from 0 in order of first
            // request, whereas Unity's FindKernel throws for a kernel the compute shader does not
            // declare.
            if (!m_Kernels.TryGetValue(name, out var index)) m_Kernels[name] = index = m_Kernels.Count;
            return index;
        }

        /// <summary>
        /// This is always 1×1×1 here, while Unity gives the thread group size declared for the
        /// kernel, so a group count computed as a size divided by these equals the size itself.
        /// </summary>
        public void GetKernelThreadGroupSizes(int kernelIndex, out uint x, out uint y, out uint z) { x = 1; y = 1; z = 1; }

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Sheet.Floats[nameID] = value;
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public void SetBool(string name, bool value) => SetFloat(name, value ? 1 : 0);
        public void SetBool(int nameID, bool value) => SetFloat(nameID, value ? 1 : 0);
        public void SetTexture(int kernelIndex, string name, Texture texture) => SetTexture(kernelIndex, Shader.PropertyToID(name), texture);
        public void SetTexture(int kernelIndex, int nameID, Texture texture) => m_Textures[(kernelIndex, nameID)] = texture;

        // Kernels are not run.
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
    }
}
