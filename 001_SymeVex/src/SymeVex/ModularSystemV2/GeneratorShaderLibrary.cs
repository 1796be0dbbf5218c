/*
 * Registers a fixed table of generator shaders as FX entries in the "Generator" category.
 * RegisterAll resolves each shader by name, skips any that cannot be found, wraps the rest as
 * Generator-kind entries for NodeLibrary, and logs how many succeeded.
 */
using static SymeVex.ModularSystemV2.FxShaderDatabase;
using UnityEngine;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    public static class GeneratorShaderLibrary
    {
        private static readonly (string fxId, string displayName, string shaderAssetName)[] Entries = new (string, string, string)[]
        {
            ("gen.flownoise","FlowNoise","SymeVex/SRGenFlowNoise"),
            ("gen.sdfshape","SDFShape","SymeVex/SRGenSDFShape"),
            ("gen.gradient","Gradient","SymeVex/SRGenGradient"),
        };

        public static void RegisterAll()
        {
            int registered = 0;
            foreach (var (fxId, displayName, shaderAssetName) in Entries)
            {
                var shader = Shader.Find(shaderAssetName);
                // A missing shader is only warned about and skipped, so one absent shader does not
                // stop the rest from registering.
                if (shader == null)
                {
                    Debug.LogWarning($"[GeneratorShaderLibrary] Shader not found: {shaderAssetName}");
                    continue;
                }
                var fxEntry = new FxShaderEntry
                {
                    fxId = fxId,
                    displayName = displayName,
                    category = "Generator",
                    shader = shader,
                    kind = FxEntryKind.Generator,
                };
                NodeLibrary.RegisterFxShader(fxEntry);
                registered++;
            }
            // The count covers only the shaders that were found: if one of the three is missing,
            // this logs 2.
            Debug.Log($"[GeneratorShaderLibrary] Registered {registered} generators");
        }
    }
}
