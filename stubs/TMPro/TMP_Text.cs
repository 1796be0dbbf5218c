// Stand-in for TextMesh Pro (TMPro.TMP_Text, TextMeshPro): text settings, and a plain monospace layout of the text into
// TMP_TextInfo and meshes (one quad per visible character; advance 0.6 em, line 1.2 em). Nothing is drawn.
// Rich text: tags are left out of the characters, and <font="name"> ... </font> switches the font asset, asking
// OnFontAssetRequest for it as TextMesh Pro does for a font that it does not hold.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Only the nine edge and corner alignments exist here, where TextMesh Pro has more, such as
    /// justified and baseline; layout centres on any axis whose bits are not left/right or
    /// top/bottom.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    /// <summary>
    /// TextMesh Pro also has Ellipsis, Masking, Truncate, Page and other modes; here layout ignores
    /// overflowMode and keeps text that runs past the rect.
    /// </summary>
    public enum TextOverflowModes { Overflow = 0 }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        private const float AdvanceEm = 0.6f, AscentEm = 0.8f, DescentEm = 0.2f, LineEm = 1.2f;
        /// <summary>
        /// Any name-shaped or hex colour tag is dropped here, known or not; TextMesh Pro drops only
        /// the tags it recognises and shows the rest as text.
        /// </summary>
        private static readonly Regex s_Tag = new Regex(@"^/?[A-Za-z][A-Za-z-]*(=.*)?$|^#[0-9A-Fa-f]{3,8}$");

        public static event Func<int, string, TMP_FontAsset> OnFontAssetRequest;

        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected bool m_enableWordWrapping = true;
        [SerializeField] protected TextOverflowModes m_overflowMode;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected bool m_isOrthographic;
        [SerializeField] protected float m_characterSpacing, m_wordSpacing, m_lineSpacing, m_paragraphSpacing;
        protected Material m_fontMaterial;
        [NonSerialized] protected Mesh m_mesh;
        [NonSerialized] protected TMP_TextInfo m_textInfo;
        protected Bounds m_textBounds;
        protected bool m_havePropertiesChanged = true;

        public virtual string text { get => m_text; set => Change(ref m_text, value ?? string.Empty); }
        public TMP_FontAsset font { get => m_fontAsset; set => Change(ref m_fontAsset, value); }
        public float fontSize { get => m_fontSize; set => Change(ref m_fontSize, value); }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => Change(ref m_textAlignment, value); }
        public bool enableWordWrapping { get => m_enableWordWrapping; set => Change(ref m_enableWordWrapping, value); }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => Change(ref m_overflowMode, value); }
        public bool richText { get => m_isRichText; set => Change(ref m_isRichText, value); }
        public bool isOrthographic { get => m_isOrthographic; set => Change(ref m_isOrthographic, value); }
        public float characterSpacing { get => m_characterSpacing; set => Change(ref m_characterSpacing, value); }
        public float wordSpacing { get => m_wordSpacing; set => Change(ref m_wordSpacing, value); }
        public float lineSpacing { get => m_lineSpacing; set => Change(ref m_lineSpacing, value); }
        public float paragraphSpacing { get => m_paragraphSpacing; set => Change(ref m_paragraphSpacing, value); }
        public override Color color { get => base.color; set { base.color = value; m_havePropertiesChanged = true; } }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }

        // An instance of the font's material, made on first use (as TextMesh Pro does).
        public virtual Material fontMaterial
        {
            get
            {
                if (m_fontMaterial == null)
                    m_fontMaterial = m_fontAsset != null && m_fontAsset.material != null
                        ? new Material(m_fontAsset.material)
                        : new Material(Shader.Find("TextMeshPro/Distance Field"));
                return m_fontMaterial;
            }
        }

        public virtual Mesh mesh => m_mesh != null ? m_mesh : (m_mesh = new Mesh { name = "TextMeshPro Mesh" });
        public TMP_TextInfo textInfo => m_textInfo ??= new TMP_TextInfo(mesh);
        public Bounds textBounds => m_textBounds;

        private void Change<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            m_havePropertiesChanged = true;
        }

        // The text is laid out again at the end of a frame in which a property changed, or at once by ForceMeshUpdate.
        private void LateUpdate()
        {
            if (m_havePropertiesChanged) GenerateTextMesh();
        }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // forceTextReparsing is ignored, since the text is parsed again on every layout here.
            if (ignoreActiveState || isActiveAndEnabled) GenerateTextMesh();
        }

        /// <summary>
        /// The id passed is string.GetHashCode of the name, not TextMesh Pro's own tag hash, so a
        /// handler should match on the name.
        /// </summary>
        private TMP_FontAsset RequestFont(string name)
            => OnFontAssetRequest?.Invoke(name.GetHashCode(), name);

        // Characters of the text with their font asset, tags left out.
        private List<(char ch, TMP_FontAsset font)> ParseCharacters()
        {
            var chars = new List<(char, TMP_FontAsset)>();
            var fonts = new Stack<TMP_FontAsset>();
            var current = m_fontAsset;
            for (int i = 0; i < m_text.Length; i++)
            {
                int close = m_isRichText && m_text[i] == '<' ? m_text.IndexOf('>', i + 1) : -1;
                if (close > i + 1 && s_Tag.IsMatch(m_text.Substring(i + 1, close - i - 1)))
                {
                    var tag = m_text.Substring(i + 1, close - i - 1);
                    if (tag.StartsWith("font=", StringComparison.OrdinalIgnoreCase))
                    {
                        fonts.Push(current);
                        // Nothing is cached, so the handler is asked again at every layout; a null
                        // answer keeps the current font.
                        current = RequestFont(tag.Substring(5).Trim('"', '\'', ' ')) ?? current;
                    }
                    else if (tag.Equals("/font", StringComparison.OrdinalIgnoreCase) && fonts.Count > 0) current = fonts.Pop();
                    i = close;
                    continue;
                }
                chars.Add((m_text[i], current));
            }
            return chars;
        }

        private void GenerateTextMesh()
        {
            m_havePropertiesChanged = false;
            var chars = ParseCharacters();
            var info = textInfo;
            float size = m_fontSize, em = size * 0.01f;
            float lineHeight = size * LineEm + m_lineSpacing * em;
            var rect = rectTransform != null ? rectTransform.rect : new Rect(0, 0, 0, 0);

            // Lines: [start, end) character ranges and the extra space above each (paragraph spacing). A line that grows
            // wider than the rect breaks at its last space (or before the character that does not fit).
            var x = new float[chars.Count];
            var lines = new List<(int start, int end, float gap)>();
            float Advance(char ch) => size * AdvanceEm + m_characterSpacing * em + (ch == ' ' ? m_wordSpacing * em : 0f);
            float Width((int start, int end, float gap) l) => l.end > l.start ? x[l.end - 1] + size * AdvanceEm : 0f;
            int lineStart = 0, lastSpace = -1;
            float pen = 0f, gap = 0f;
            for (int i = 0; i < chars.Count; i++)
            {
                char ch = chars[i].ch;
                if (ch == '\n')
                {
                    lines.Add((lineStart, i, gap));
                    gap = m_paragraphSpacing * em;
                    lineStart = i + 1; lastSpace = -1; pen = 0f;
                    continue;
                }
                if (m_enableWordWrapping && rect.width > 0f && i > lineStart && !char.IsWhiteSpace(ch) && pen + size * AdvanceEm > rect.width)
                {
                    int breakAt = lastSpace > lineStart ? lastSpace : i;
                    lines.Add((lineStart, breakAt, gap));
                    gap = 0f;
                    lineStart = breakAt == i ? i : breakAt + 1;
                    lastSpace = -1;
                    pen = 0f;
                    for (int j = lineStart; j < i; j++) { x[j] = pen; pen += Advance(chars[j].ch); }
                }
                if (ch == ' ') lastSpace = i;
                x[i] = pen;
                pen += Advance(ch);
            }
            lines.Add((lineStart, chars.Count, gap));

            // Fonts: the base font's mesh first, then one sub mesh per other font, in order of first use.
            var fonts = new List<TMP_FontAsset> { m_fontAsset };
            foreach (var c in chars) if (!char.IsWhiteSpace(c.ch) && !fonts.Contains(c.font)) fonts.Add(c.font);
            var quads = new List<int>[fonts.Count];
            for (int f = 0; f < fonts.Count; f++) quads[f] = new List<int>();

            int horizontal = (int)m_textAlignment & 0xFF, vertical = (int)m_textAlignment & 0xFF00;
            float blockHeight = 0f;
            foreach (var l in lines) blockHeight += l.gap + lineHeight;
            float top = vertical == 256 ? rect.yMax : vertical == 1024 ? rect.yMin + blockHeight : rect.center.y + blockHeight * 0.5f;

            info.characterCount = chars.Count;
            info.characterInfo = new TMP_CharacterInfo[chars.Count];
            for (int i = 0; i < chars.Count; i++) info.characterInfo[i] = new TMP_CharacterInfo { character = chars[i].ch, fontAsset = chars[i].font };
            var pos = new Vector3[chars.Count * 2];
            float lineTop = top;
            foreach (var l in lines)
            {
                lineTop -= l.gap;
                float baseline = lineTop - size * AscentEm;
                float left = horizontal == 1 ? rect.xMin : horizontal == 4 ? rect.xMax - Width(l) : rect.center.x - Width(l) * 0.5f;
                for (int i = l.start; i < l.end; i++)
                {
                    if (char.IsWhiteSpace(chars[i].ch) || char.IsControl(chars[i].ch)) continue;
                    int f = fonts.IndexOf(chars[i].font);
                    info.characterInfo[i].isVisible = true;
                    info.characterInfo[i].materialReferenceIndex = f;
                    info.characterInfo[i].vertexIndex = quads[f].Count * 4;
                    pos[i * 2] = new Vector3(left + x[i], baseline - size * DescentEm, 0f);
                    pos[i * 2 + 1] = new Vector3(left + x[i] + size * AdvanceEm, baseline + size * AscentEm, 0f);
                    quads[f].Add(i);
                }
                lineTop -= lineHeight;
            }

            var subMeshes = SubMeshes(fonts);
            info.meshInfo = new TMP_MeshInfo[fonts.Count];
            Vector3 min = Vector3.zero, max = Vector3.zero;
            bool any = false;
            for (int f = 0; f < fonts.Count; f++)
            {
                var m = new TMP_MeshInfo(f == 0 ? mesh : subMeshes[f - 1].mesh, quads[f].Count);
                // Every vertex gets the component's colour, because colour tags are dropped with
                // the rest rather than applied as TextMesh Pro does.
                Color32 c = color;
                for (int q = 0; q < quads[f].Count; q++)
                {
                    Vector3 bl = pos[quads[f][q] * 2], tr = pos[quads[f][q] * 2 + 1];
                    int v = q * 4;
                    m.vertices[v] = bl; m.vertices[v + 1] = new Vector3(bl.x, tr.y, 0f); m.vertices[v + 2] = tr; m.vertices[v + 3] = new Vector3(tr.x, bl.y, 0f);
                    // Each quad spans the whole atlas, 0 to 1, where TextMesh Pro maps it to the
                    // glyph's rectangle in the atlas.
                    m.uvs0[v] = new Vector4(0, 0); m.uvs0[v + 1] = new Vector4(0, 1); m.uvs0[v + 2] = new Vector4(1, 1); m.uvs0[v + 3] = new Vector4(1, 0);
                    for (int k = 0; k < 4; k++) m.colors32[v + k] = c;
                    int t = q * 6;
                    m.triangles[t] = v; m.triangles[t + 1] = v + 1; m.triangles[t + 2] = v + 2;
                    m.triangles[t + 3] = v + 2; m.triangles[t + 4] = v + 3; m.triangles[t + 5] = v;
                    min = any ? Vector3.Min(min, bl) : bl; max = any ? Vector3.Max(max, tr) : tr; any = true;
                }
                m.UpdateMesh();
                info.meshInfo[f] = m;
                if (f > 0) subMeshes[f - 1].fontAsset = fonts[f];
            }
            m_textBounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // One TMP_SubMesh child per font beyond the base font; unused ones are emptied.
        private List<TMP_SubMesh> SubMeshes(List<TMP_FontAsset> fonts)
        {
            var list = new List<TMP_SubMesh>(GetComponentsInChildren<TMP_SubMesh>(true));
            while (list.Count < fonts.Count - 1)
            {
                var go = new GameObject("TMP SubMesh");
                go.transform.SetParent(transform, false);
                go.layer = gameObject.layer;
                list.Add(go.AddComponent<TMP_SubMesh>());
            }
            for (int i = fonts.Count - 1; i < list.Count; i++) { list[i].mesh.Clear(); list[i].fontAsset = null; }
            return list;
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public partial class TextMeshPro : TMP_Text
    {
        public Renderer renderer => GetComponent<Renderer>();
    }
}
