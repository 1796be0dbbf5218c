using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// A flow field held in a render texture owned by the producing module.
    /// </summary>
    public sealed class FlowField
    {
        public RenderTexture Texture { get; }
        /// <summary>
        /// A missing texture reports a size of 0.
        /// </summary>
        public int Width => Texture != null ? Texture.width : 0;
        public int Height => Texture != null ? Texture.height : 0;

        public FlowField(RenderTexture texture)
        {
            Texture = texture;
        }
    }
}
