/*
 * Extension returning one shared 1×1 render texture named "Default"; the receiver is ignored and
 * every call returns that instance.
 */
using UnityEngine;

namespace SymeVex.ModularSystem
{
    public static class RenderTextureExtensions
    {
        private static readonly RenderTexture DefaultRenderTex = new RenderTexture(1, 1, 0);

        public static RenderTexture Default(this RenderTexture renderTexture)
        {
            DefaultRenderTex.name = "Default";
            return DefaultRenderTex;
        }
    }
}
