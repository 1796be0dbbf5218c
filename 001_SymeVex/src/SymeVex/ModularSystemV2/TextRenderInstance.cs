namespace SymeVex.ModularSystemV2
{
    /// <summary>Shared settings of the nodes that draw text into a texture.</summary>
    public static class TextRenderInstance
    {
        /// <summary>The TMP font asset (Resources path) text falls back to; the font library resolves it.</summary>
        public const string FallbackFontAssetPath = "Fonts & Materials/LiberationSans SDF";
    }
}
