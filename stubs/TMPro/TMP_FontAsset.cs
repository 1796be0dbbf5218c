// Stand-in for TextMesh Pro's font asset (TMPro.TMP_FontAsset) and TextCore's face data: a font is found through
// SkiaSharp (an installed family, or a font file); the asset gets an empty atlas texture and an SDF material whose
// _GradientScale is the atlas padding + 1, as TextMesh Pro sets it. No glyph is rendered into the atlas.
using SkiaSharp;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace UnityEngine.TextCore
{
    public partial struct FaceInfo
    {
        public int pointSize { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA = 4165 }
}

namespace TMPro
{
    public enum AtlasPopulationMode { Static = 0, Dynamic = 1, DynamicOS = 2 }

    public abstract partial class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public partial class TMP_FontAsset : TMP_Asset
    {
        [SerializeField] private FaceInfo m_FaceInfo;
        [SerializeField] private AtlasPopulationMode m_AtlasPopulationMode;
        [SerializeField] private Texture2D[] m_AtlasTextures;
        [SerializeField] private int m_AtlasPadding;

        public FaceInfo faceInfo { get => m_FaceInfo; set => m_FaceInfo = value; }
        public AtlasPopulationMode atlasPopulationMode { get => m_AtlasPopulationMode; set => m_AtlasPopulationMode = value; }
        public Texture2D[] atlasTextures { get => m_AtlasTextures; set => m_AtlasTextures = value; }
        public Texture2D atlasTexture => m_AtlasTextures != null && m_AtlasTextures.Length > 0 ? m_AtlasTextures[0] : null;
        public int atlasPadding { get => m_AtlasPadding; set => m_AtlasPadding = value; }

        // An installed font by family and style name; null when the system has no such family.
        public static TMP_FontAsset CreateFontAsset(string familyName, string styleName, int pointSize = 90)
        {
            var style = new SKFontStyle(styleName.Contains("Bold") ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                SKFontStyleWidth.Normal, styleName.Contains("Italic") ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            using var typeface = SKFontManager.Default.MatchFamily(familyName, style);
            if (typeface == null || !string.Equals(typeface.FamilyName, familyName, System.StringComparison.OrdinalIgnoreCase)) return null;
            return Create(pointSize, pointSize / 10, 1024, 1024, AtlasPopulationMode.DynamicOS);
        }

        // A font file (faceIndex picks the face of a collection); null when the file holds no readable font.
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding,
            GlyphRenderMode renderMode, int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic)
        {
            using var typeface = SKTypeface.FromFile(fontFilePath, faceIndex);
            if (typeface == null) return null;
            return Create(samplingPointSize, atlasPadding, atlasWidth, atlasHeight, atlasPopulationMode);
        }

        private static TMP_FontAsset Create(int pointSize, int padding, int atlasWidth, int atlasHeight, AtlasPopulationMode mode)
        {
            var asset = ScriptableObject.CreateInstance<TMP_FontAsset>();
            asset.m_FaceInfo = new FaceInfo { pointSize = pointSize };
            asset.m_AtlasPopulationMode = mode;
            asset.m_AtlasPadding = padding;
            asset.m_AtlasTextures = new[] { new Texture2D(atlasWidth, atlasHeight) };
            asset.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { mainTexture = asset.atlasTexture };
            asset.material.SetFloat("_GradientScale", padding + 1);
            return asset;
        }

        // TextMesh Pro rebuilds its glyph and character lookup tables here; this stand-in holds none.
        public void ReadFontAssetDefinition() { }
    }
}
