/*
 * One effect-chain step that blits a source texture into a destination through a material. It can
 * optionally change the source's wrap mode for that one blit.
 */
using UnityEngine;

namespace SymeVex.UIToolkit
{
    public sealed class MaterialFxChainStep : IFxChainStep
    {
        public Material Material { get; }

        /// <summary>
        /// Null means the source keeps its own wrap mode.
        /// </summary>
        public TextureWrapMode? SourceWrapOverride { get; set; }

        public MaterialFxChainStep(Material material)
        {
            Material = material;
        }

        public void Blit(RenderTexture source, RenderTexture destination)
        {
            if (SourceWrapOverride.HasValue && source != null)
            {
                // The texture's wrap mode is saved and then restored after the blit, so the
                // override affects only this draw and later users of the texture see its original
                // setting.
                var originalWrap = source.wrapMode;
                source.wrapMode = SourceWrapOverride.Value;
                Graphics.Blit(source, destination, Material);
                source.wrapMode = originalWrap;
                return;
            }

            Graphics.Blit(source, destination, Material);
        }
    }
}
