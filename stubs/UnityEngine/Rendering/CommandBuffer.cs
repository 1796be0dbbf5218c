// Stand-in for the Unity engine (CommandBuffer, RenderTargetIdentifier): a command buffer records its commands and
// Graphics.ExecuteCommandBuffer runs them on the stand-in renderer: blits, copies, render targets, clears and global
// shader values act on pixels and values; plug-in events call the plug-in's render-event function (a native
// `void fn(int eventId, void* data)`) in their turn; draws do nothing (nothing is rasterized).
// Driver hook: CommandBuffer.StandInDrawn reports each executed mesh draw (target, vertices, matrices, material,
// properties), so that what a renderer would have drawn can be read.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public struct RenderTargetIdentifier
    {
        internal readonly Texture m_Texture;
        internal RenderTargetIdentifier(Texture texture) { m_Texture = texture; }

        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(RenderTexture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(RenderBuffer buf) => new RenderTargetIdentifier(buf.m_Owner);
    }

    public class CommandBuffer : IDisposable
    {
        // The render target that the commands of one execution draw into.
        internal sealed class Context { public RenderTexture Target; public Matrix4x4 View = Matrix4x4.identity, Projection = Matrix4x4.identity; }

        /// <summary>Stand-in hook: one mesh draw of an executed command buffer.</summary>
        public sealed class StandInDraw
        {
            public RenderTexture Target;
            public Vector3[] Vertices;
            public Matrix4x4 Matrix, View, Projection;
            public Material Material;
            public MaterialPropertyBlock Properties;
        }

        /// <summary>Stand-in hook: raised for each mesh draw when its command buffer executes, in order.</summary>
        public static event Action<StandInDraw> StandInDrawn;

        private readonly List<Action<Context>> m_Commands = new List<Action<Context>>();

        public string name { get; set; }

        public void Clear() => m_Commands.Clear();
        public void Release() => m_Commands.Clear();
        public void Dispose() => Release();

        internal void Execute()
        {
            var context = new Context { Target = RenderTexture.active };
            foreach (var command in m_Commands) command(context);
        }

        public void SetRenderTarget(RenderTargetIdentifier rt) => m_Commands.Add(c => c.Target = rt.m_Texture as RenderTexture);
        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel, CubemapFace cubemapFace, int depthSlice) => SetRenderTarget(rt);
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) => SetRenderTarget(color);

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1.0f)
        {
            if (clearColor) m_Commands.Add(c => Graphics.Fill(c.Target, backgroundColor));
        }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Blit(source, dest, null, -1);

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass)
        {
            m_Commands.Add(c =>
            {
                Graphics.Blit(source.m_Texture, dest.m_Texture as RenderTexture, mat, pass);
                c.Target = dest.m_Texture as RenderTexture;
            });
        }

        public void CopyTexture(RenderTargetIdentifier src, RenderTargetIdentifier dst) =>
            m_Commands.Add(c => Graphics.CopyTexture(src.m_Texture, dst.m_Texture));

        public void SetGlobalInt(int nameID, int value) => m_Commands.Add(c => Shader.s_Globals.Floats[nameID] = value);
        public void SetGlobalVector(int nameID, Vector4 value) => m_Commands.Add(c => Shader.s_Globals.Vectors[nameID] = value);
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) => m_Commands.Add(c => Shader.s_Globals.Matrices[nameID] = value);
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => m_Commands.Add(c => Shader.SetGlobalTexture(nameID, value.m_Texture));

        public void SetGlobalVectorArray(int nameID, Vector4[] values)
        {
            var copy = (Vector4[])values.Clone();
            m_Commands.Add(c => Shader.s_Globals.VectorArrays[nameID] = copy);
        }

        // Nothing is rasterized by the stand-in renderer.
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => m_Commands.Add(c => { c.View = view; c.Projection = proj; });
        public void SetInvertCulling(bool invertCulling) { }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null)
        {
            if (StandInDrawn == null) return;
            var vertices = mesh.vertices;
            var snapshot = new MaterialPropertyBlock();
            if (properties != null) snapshot.m_Sheet.CopyFrom(properties.m_Sheet);
            m_Commands.Add(c => StandInDrawn?.Invoke(new StandInDraw
            {
                Target = c.Target, Vertices = vertices, Matrix = matrix, View = c.View, Projection = c.Projection,
                Material = material, Properties = snapshot
            }));
        }
        // Reported as one draw per instance, with the block's values as they were when the draw was recorded.
        public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties)
        {
            for (int i = 0; i < count; i++) DrawMesh(mesh, matrices[i], material, submeshIndex, shaderPass, properties);
        }

        public unsafe void IssuePluginEventAndData(IntPtr callback, int eventID, IntPtr data)
        {
            if (callback != IntPtr.Zero) m_Commands.Add(c => ((delegate* unmanaged[Cdecl]<int, IntPtr, void>)callback)(eventID, data));
        }
    }
}
