using SymeVex.ModularSystemV2;
using UnityEngine;

namespace SymeVex.Startup
{
    public static partial class MainScene
    {
        /// <summary>What the texture, FX, field, buffer and analysis nodes need from the scene: the FxShader
        /// registry with its database (the filter shaders the code names), which on Start registers the database,
        /// the generator shaders, presets, custom nodes and the ShaderFx bundle library, and hot-reloads bundles.</summary>
        static partial void BuildNodeTextures()
        {
            var database = ScriptableObject.CreateInstance<FxShaderDatabase>();
            foreach (var shaderName in new[] { "Fx/ColorMultiply", "Fx/MatryoshkaFeedback" })
            {
                var entry = new FxShaderDatabase.FxShaderEntry { shader = Shader.Find(shaderName) };
                entry.AutoFill();
                database.entries.Add(entry);
            }

            var fx = Inactive("FxShaderRegistry");
            Wire(fx.AddComponent<FxShaderRegistry>(), ("database", database));
            fx.SetActive(true);
        }
    }
}
