// Stand-in for UnityRuntimeShader (UnityRuntimeShader.ShaderRenderer): compiles HLSL fragment code at run time
// through Direct3D 11 and draws it into TargetTexture. There is no shader compiler or GPU here: "compiling" only
// rejects what any compiler would (empty code, an #error directive) and nothing is drawn; the constant buffers the
// program sets are kept, readable through ConstantBuffers (a stand-in hook).
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace UnityRuntimeShader
{
    public partial class ShaderRenderer : MonoBehaviour
    {
        public string ShaderCode { get; set; }
        public RenderTexture TargetTexture { get; set; }
        public Dictionary<int, object> ConstantBuffers { get; } = new Dictionary<int, object>();

        /// <summary>errorMessage is null on success.</summary>
        public bool CompileShader(out string errorMessage)
        {
            errorMessage = null;
            if (string.IsNullOrWhiteSpace(ShaderCode)) errorMessage = "error: empty shader code";
            else
            {
                var directive = Regex.Match(ShaderCode, @"^[ \t]*#error[ \t]*(.*)$", RegexOptions.Multiline);
                if (directive.Success) errorMessage = "error: " + directive.Groups[1].Value.TrimEnd('\r');
            }
            return errorMessage == null;
        }

        public void SetConstantBuffer<T>(int slot, T data) where T : struct => ConstantBuffers[slot] = data;
    }
}
