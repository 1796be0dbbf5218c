// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): IResolvedStyle, the values an element ends up with
// (inline style, else inherited for the inherited properties, else the initial value; sizes from the layout pass).
using System;

namespace UnityEngine.UIElements
{
    public partial interface IResolvedStyle
    {
        Align alignItems { get; }
        Align alignSelf { get; }
        Color backgroundColor { get; }
        Background backgroundImage { get; }
        Color borderBottomColor { get; }
        float borderBottomLeftRadius { get; }
        float borderBottomRightRadius { get; }
        float borderBottomWidth { get; }
        Color borderLeftColor { get; }
        float borderLeftWidth { get; }
        Color borderRightColor { get; }
        float borderRightWidth { get; }
        Color borderTopColor { get; }
        float borderTopLeftRadius { get; }
        float borderTopRightRadius { get; }
        float borderTopWidth { get; }
        float bottom { get; }
        Color color { get; }
        DisplayStyle display { get; }
        StyleFloat flexBasis { get; }
        FlexDirection flexDirection { get; }
        float flexGrow { get; }
        float flexShrink { get; }
        Wrap flexWrap { get; }
        float fontSize { get; }
        float height { get; }
        Justify justifyContent { get; }
        float left { get; }
        float marginBottom { get; }
        float marginLeft { get; }
        float marginRight { get; }
        float marginTop { get; }
        StyleFloat maxHeight { get; }
        StyleFloat maxWidth { get; }
        StyleFloat minHeight { get; }
        StyleFloat minWidth { get; }
        float opacity { get; }
        float paddingBottom { get; }
        float paddingLeft { get; }
        float paddingRight { get; }
        float paddingTop { get; }
        Position position { get; }
        float right { get; }
        Rotate rotate { get; }
        Scale scale { get; }
        TextOverflow textOverflow { get; }
        float top { get; }
        Vector3 transformOrigin { get; }
        Vector3 translate { get; }
        Color unityBackgroundImageTintColor { get; }
        FontStyle unityFontStyleAndWeight { get; }
        TextAnchor unityTextAlign { get; }
        Visibility visibility { get; }
        WhiteSpace whiteSpace { get; }
        float width { get; }
    }

    internal sealed class ResolvedStyle : IResolvedStyle
    {
        internal const float DefaultFontSize = 12f;
        readonly VisualElement ve;
        internal ResolvedStyle(VisualElement ve) { this.ve = ve; }

        /// <summary>
        /// Every value here comes from the element's inline style, from the parent for inherited
        /// properties, or from the initial value; unlike Unity, whose resolved style also applies
        /// matching USS rules from style sheets, no style sheet rule is consulted.
        /// </summary>
        InlineStyle S => ve.m_Style;
        ResolvedStyle P => ve.m_Parent == null ? null : (ResolvedStyle)ve.m_Parent.resolvedStyle;
        float ParentWidth => ve.m_Parent?.LayoutWidth ?? 0;

        static bool IsSet(StyleKeyword k) => k == StyleKeyword.Undefined;
        static T E<T>(StyleEnum<T> v, T def) where T : struct, IConvertible => IsSet(v.keyword) ? v.value : def;
        static float F(StyleFloat v, float def) => IsSet(v.keyword) ? v.value : def;
        static Color C(StyleColor v, Color def) => IsSet(v.keyword) ? v.value : def;
        static float Len(StyleLength v, float basis, float def) => IsSet(v.keyword) && !v.value.IsAuto() && !v.value.IsNone() ? VisualElement.Resolve(v.value, basis) : def;
        T Inherit<T>(StyleKeyword k, T own, Func<ResolvedStyle, T> fromParent, T initial) =>
            IsSet(k) ? own : k == StyleKeyword.Initial || P == null ? initial : fromParent(P);

        public Align alignItems => E(S._alignItems, Align.Stretch);
        public Align alignSelf => E(S._alignSelf, Align.Auto);
        public Color backgroundColor => C(S._backgroundColor, Color.clear);
        public Background backgroundImage => IsSet(S._backgroundImage.keyword) ? S._backgroundImage.value : default;
        public Color borderBottomColor => C(S._borderBottomColor, Color.clear);
        public float borderBottomLeftRadius => Len(S._borderBottomLeftRadius, ve.LayoutWidth, 0);
        public float borderBottomRightRadius => Len(S._borderBottomRightRadius, ve.LayoutWidth, 0);
        public float borderBottomWidth => F(S._borderBottomWidth, 0);
        public Color borderLeftColor => C(S._borderLeftColor, Color.clear);
        public float borderLeftWidth => F(S._borderLeftWidth, 0);
        public Color borderRightColor => C(S._borderRightColor, Color.clear);
        public float borderRightWidth => F(S._borderRightWidth, 0);
        public Color borderTopColor => C(S._borderTopColor, Color.clear);
        public float borderTopLeftRadius => Len(S._borderTopLeftRadius, ve.LayoutWidth, 0);
        public float borderTopRightRadius => Len(S._borderTopRightRadius, ve.LayoutWidth, 0);
        public float borderTopWidth => F(S._borderTopWidth, 0);
        public float bottom => Len(S._bottom, ve.m_Parent?.LayoutHeight ?? 0, float.NaN);
        public Color color => Inherit(S._color.keyword, S._color.value, p => p.color, Color.black);
        public DisplayStyle display => E(S._display, DisplayStyle.Flex);
        public StyleFloat flexBasis => IsSet(S._flexBasis.keyword) && !S._flexBasis.value.IsAuto() ? new StyleFloat(Len(S._flexBasis, ParentWidth, 0)) : new StyleFloat(StyleKeyword.Auto);
        public FlexDirection flexDirection => E(S._flexDirection, FlexDirection.Column);
        public float flexGrow => F(S._flexGrow, 0);
        public float flexShrink => F(S._flexShrink, 1);
        public Wrap flexWrap => E(S._flexWrap, Wrap.NoWrap);
        public float fontSize => IsSet(S._fontSize.keyword) ? Len(S._fontSize, P?.fontSize ?? DefaultFontSize, DefaultFontSize)
            : S._fontSize.keyword == StyleKeyword.Initial || P == null ? DefaultFontSize : P.fontSize;
        public float height => ve.m_Layout.height;
        public Justify justifyContent => E(S._justifyContent, Justify.FlexStart);
        public float left => ve.m_Layout.x;
        public float marginBottom => Len(S._marginBottom, ParentWidth, 0);
        public float marginLeft => Len(S._marginLeft, ParentWidth, 0);
        public float marginRight => Len(S._marginRight, ParentWidth, 0);
        public float marginTop => Len(S._marginTop, ParentWidth, 0);
        public StyleFloat maxHeight => MinMax(S._maxHeight, ve.m_Parent?.LayoutHeight ?? 0, StyleKeyword.None);
        public StyleFloat maxWidth => MinMax(S._maxWidth, ParentWidth, StyleKeyword.None);
        public StyleFloat minHeight => MinMax(S._minHeight, ve.m_Parent?.LayoutHeight ?? 0, StyleKeyword.Auto);
        public StyleFloat minWidth => MinMax(S._minWidth, ParentWidth, StyleKeyword.Auto);
        static StyleFloat MinMax(StyleLength v, float basis, StyleKeyword none) =>
            IsSet(v.keyword) && !v.value.IsAuto() && !v.value.IsNone() ? new StyleFloat(VisualElement.Resolve(v.value, basis)) : new StyleFloat(none);
        public float opacity => F(S._opacity, 1);
        public float paddingBottom => Len(S._paddingBottom, ParentWidth, 0);
        public float paddingLeft => Len(S._paddingLeft, ParentWidth, 0);
        public float paddingRight => Len(S._paddingRight, ParentWidth, 0);
        public float paddingTop => Len(S._paddingTop, ParentWidth, 0);
        public Position position => E(S._position, Position.Relative);
        public float right => Len(S._right, ParentWidth, float.NaN);
        public Rotate rotate => IsSet(S._rotate.keyword) ? S._rotate.value : Rotate.None();
        public Scale scale => IsSet(S._scale.keyword) ? S._scale.value : Scale.None();
        public TextOverflow textOverflow => E(S._textOverflow, TextOverflow.Clip);
        public float top => ve.m_Layout.y;

        public Vector3 transformOrigin
        {
            get
            {
                var o = IsSet(S._transformOrigin.keyword) ? S._transformOrigin.value : TransformOrigin.Initial();
                return new Vector3(VisualElement.Resolve(o.x, ve.LayoutWidth), VisualElement.Resolve(o.y, ve.LayoutHeight), o.z);
            }
        }

        public Vector3 translate
        {
            get
            {
                if (!IsSet(S._translate.keyword)) return new Vector3(0, 0, 0);
                var t = S._translate.value;
                return new Vector3(VisualElement.Resolve(t.x, ve.LayoutWidth), VisualElement.Resolve(t.y, ve.LayoutHeight), t.z);
            }
        }

        public Color unityBackgroundImageTintColor => C(S._unityBackgroundImageTintColor, Color.white);
        public FontStyle unityFontStyleAndWeight => Inherit(S._unityFontStyleAndWeight.keyword, S._unityFontStyleAndWeight.value, p => p.unityFontStyleAndWeight, FontStyle.Normal);
        public TextAnchor unityTextAlign => Inherit(S._unityTextAlign.keyword, S._unityTextAlign.value, p => p.unityTextAlign, TextAnchor.UpperLeft);
        public Visibility visibility => Inherit(S._visibility.keyword, S._visibility.value, p => p.visibility, Visibility.Visible);
        public WhiteSpace whiteSpace => Inherit(S._whiteSpace.keyword, S._whiteSpace.value, p => p.whiteSpace, WhiteSpace.Normal);
        public float width => ve.m_Layout.width;
        internal bool overflowHidden => E(S._overflow, Overflow.Visible) == Overflow.Hidden;
    }
}
