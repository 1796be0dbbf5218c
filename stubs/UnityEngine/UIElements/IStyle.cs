// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): IStyle, the inline style of an element.
namespace UnityEngine.UIElements
{
    public partial interface IStyle
    {
        /// <summary>
        /// This stub declares only part of Unity's IStyle; the real interface has further
        /// properties, such as cursor and unityFont, that cannot be read or set here.
        /// </summary>
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleBackgroundSize backgroundSize { get; set; }
        StyleBackgroundRepeat backgroundRepeat { get; set; }
        StyleBackgroundPosition backgroundPositionY { get; set; }
        StyleBackgroundPosition backgroundPositionX { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleLength bottom { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength flexBasis { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength height { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleLength left { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength minWidth { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength right { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleLength top { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
        StyleTranslate translate { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleEnum<ScaleMode> unityBackgroundScaleMode { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength width { get; set; }
    }

    /// <summary>The values set in code (or by a UXML style attribute); an unset property reads as StyleKeyword.Null.
    /// A change asks the panel for a new layout.</summary>
    internal sealed partial class InlineStyle : IStyle
    {
        readonly VisualElement owner;
        internal InlineStyle(VisualElement owner) { this.owner = owner; }
        internal StyleEnum<Align> _alignItems = new StyleEnum<Align>(StyleKeyword.Null);
        public StyleEnum<Align> alignItems { get => _alignItems; set { if (_alignItems == value) return; _alignItems = value; owner.OnStyleChanged(); } }
        internal StyleEnum<Align> _alignSelf = new StyleEnum<Align>(StyleKeyword.Null);
        public StyleEnum<Align> alignSelf { get => _alignSelf; set { if (_alignSelf == value) return; _alignSelf = value; owner.OnStyleChanged(); } }
        internal StyleColor _backgroundColor = new StyleColor(StyleKeyword.Null);
        public StyleColor backgroundColor { get => _backgroundColor; set { if (_backgroundColor == value) return; _backgroundColor = value; owner.OnStyleChanged(); } }
        internal StyleBackground _backgroundImage = new StyleBackground(StyleKeyword.Null);
        internal StyleBackgroundSize _backgroundSize = new StyleBackgroundSize(StyleKeyword.Null);
        public StyleBackgroundSize backgroundSize { get => _backgroundSize; set { if (_backgroundSize == value) return; _backgroundSize = value; owner.OnStyleChanged(); } }
        internal StyleBackgroundRepeat _backgroundRepeat = new StyleBackgroundRepeat(StyleKeyword.Null);
        public StyleBackgroundRepeat backgroundRepeat { get => _backgroundRepeat; set { if (_backgroundRepeat == value) return; _backgroundRepeat = value; owner.OnStyleChanged(); } }
        internal StyleBackgroundPosition _backgroundPositionY = new StyleBackgroundPosition(StyleKeyword.Null);
        public StyleBackgroundPosition backgroundPositionY { get => _backgroundPositionY; set { if (_backgroundPositionY == value) return; _backgroundPositionY = value; owner.OnStyleChanged(); } }
        internal StyleBackgroundPosition _backgroundPositionX = new StyleBackgroundPosition(StyleKeyword.Null);
        public StyleBackgroundPosition backgroundPositionX { get => _backgroundPositionX; set { if (_backgroundPositionX == value) return; _backgroundPositionX = value; owner.OnStyleChanged(); } }
        public StyleBackground backgroundImage { get => _backgroundImage; set { if (_backgroundImage == value) return; _backgroundImage = value; owner.OnStyleChanged(); } }
        internal StyleColor _borderBottomColor = new StyleColor(StyleKeyword.Null);
        public StyleColor borderBottomColor { get => _borderBottomColor; set { if (_borderBottomColor == value) return; _borderBottomColor = value; owner.OnStyleChanged(); } }
        internal StyleLength _borderBottomLeftRadius = new StyleLength(StyleKeyword.Null);
        public StyleLength borderBottomLeftRadius { get => _borderBottomLeftRadius; set { if (_borderBottomLeftRadius == value) return; _borderBottomLeftRadius = value; owner.OnStyleChanged(); } }
        internal StyleLength _borderBottomRightRadius = new StyleLength(StyleKeyword.Null);
        public StyleLength borderBottomRightRadius { get => _borderBottomRightRadius; set { if (_borderBottomRightRadius == value) return; _borderBottomRightRadius = value; owner.OnStyleChanged(); } }
        internal StyleFloat _borderBottomWidth = new StyleFloat(StyleKeyword.Null);
        public StyleFloat borderBottomWidth { get => _borderBottomWidth; set { if (_borderBottomWidth == value) return; _borderBottomWidth = value; owner.OnStyleChanged(); } }
        internal StyleColor _borderLeftColor = new StyleColor(StyleKeyword.Null);
        public StyleColor borderLeftColor { get => _borderLeftColor; set { if (_borderLeftColor == value) return; _borderLeftColor = value; owner.OnStyleChanged(); } }
        internal StyleFloat _borderLeftWidth = new StyleFloat(StyleKeyword.Null);
        public StyleFloat borderLeftWidth { get => _borderLeftWidth; set { if (_borderLeftWidth == value) return; _borderLeftWidth = value; owner.OnStyleChanged(); } }
        internal StyleColor _borderRightColor = new StyleColor(StyleKeyword.Null);
        public StyleColor borderRightColor { get => _borderRightColor; set { if (_borderRightColor == value) return; _borderRightColor = value; owner.OnStyleChanged(); } }
        internal StyleFloat _borderRightWidth = new StyleFloat(StyleKeyword.Null);
        public StyleFloat borderRightWidth { get => _borderRightWidth; set { if (_borderRightWidth == value) return; _borderRightWidth = value; owner.OnStyleChanged(); } }
        internal StyleColor _borderTopColor = new StyleColor(StyleKeyword.Null);
        public StyleColor borderTopColor { get => _borderTopColor; set { if (_borderTopColor == value) return; _borderTopColor = value; owner.OnStyleChanged(); } }
        internal StyleLength _borderTopLeftRadius = new StyleLength(StyleKeyword.Null);
        public StyleLength borderTopLeftRadius { get => _borderTopLeftRadius; set { if (_borderTopLeftRadius == value) return; _borderTopLeftRadius = value; owner.OnStyleChanged(); } }
        internal StyleLength _borderTopRightRadius = new StyleLength(StyleKeyword.Null);
        public StyleLength borderTopRightRadius { get => _borderTopRightRadius; set { if (_borderTopRightRadius == value) return; _borderTopRightRadius = value; owner.OnStyleChanged(); } }
        internal StyleFloat _borderTopWidth = new StyleFloat(StyleKeyword.Null);
        public StyleFloat borderTopWidth { get => _borderTopWidth; set { if (_borderTopWidth == value) return; _borderTopWidth = value; owner.OnStyleChanged(); } }
        internal StyleLength _bottom = new StyleLength(StyleKeyword.Null);
        public StyleLength bottom { get => _bottom; set { if (_bottom == value) return; _bottom = value; owner.OnStyleChanged(); } }
        internal StyleColor _color = new StyleColor(StyleKeyword.Null);
        public StyleColor color { get => _color; set { if (_color == value) return; _color = value; owner.OnStyleChanged(); } }
        internal StyleEnum<DisplayStyle> _display = new StyleEnum<DisplayStyle>(StyleKeyword.Null);
        public StyleEnum<DisplayStyle> display { get => _display; set { if (_display == value) return; _display = value; owner.OnStyleChanged(); } }
        internal StyleLength _flexBasis = new StyleLength(StyleKeyword.Null);
        public StyleLength flexBasis { get => _flexBasis; set { if (_flexBasis == value) return; _flexBasis = value; owner.OnStyleChanged(); } }
        internal StyleEnum<FlexDirection> _flexDirection = new StyleEnum<FlexDirection>(StyleKeyword.Null);
        public StyleEnum<FlexDirection> flexDirection { get => _flexDirection; set { if (_flexDirection == value) return; _flexDirection = value; owner.OnStyleChanged(); } }
        internal StyleFloat _flexGrow = new StyleFloat(StyleKeyword.Null);
        public StyleFloat flexGrow { get => _flexGrow; set { if (_flexGrow == value) return; _flexGrow = value; owner.OnStyleChanged(); } }
        internal StyleFloat _flexShrink = new StyleFloat(StyleKeyword.Null);
        public StyleFloat flexShrink { get => _flexShrink; set { if (_flexShrink == value) return; _flexShrink = value; owner.OnStyleChanged(); } }
        internal StyleEnum<Wrap> _flexWrap = new StyleEnum<Wrap>(StyleKeyword.Null);
        public StyleEnum<Wrap> flexWrap { get => _flexWrap; set { if (_flexWrap == value) return; _flexWrap = value; owner.OnStyleChanged(); } }
        internal StyleLength _fontSize = new StyleLength(StyleKeyword.Null);
        public StyleLength fontSize { get => _fontSize; set { if (_fontSize == value) return; _fontSize = value; owner.OnStyleChanged(); } }
        internal StyleLength _height = new StyleLength(StyleKeyword.Null);
        public StyleLength height { get => _height; set { if (_height == value) return; _height = value; owner.OnStyleChanged(); } }
        internal StyleEnum<Justify> _justifyContent = new StyleEnum<Justify>(StyleKeyword.Null);
        public StyleEnum<Justify> justifyContent { get => _justifyContent; set { if (_justifyContent == value) return; _justifyContent = value; owner.OnStyleChanged(); } }
        internal StyleLength _left = new StyleLength(StyleKeyword.Null);
        public StyleLength left { get => _left; set { if (_left == value) return; _left = value; owner.OnStyleChanged(); } }
        internal StyleLength _marginBottom = new StyleLength(StyleKeyword.Null);
        public StyleLength marginBottom { get => _marginBottom; set { if (_marginBottom == value) return; _marginBottom = value; owner.OnStyleChanged(); } }
        internal StyleLength _marginLeft = new StyleLength(StyleKeyword.Null);
        public StyleLength marginLeft { get => _marginLeft; set { if (_marginLeft == value) return; _marginLeft = value; owner.OnStyleChanged(); } }
        internal StyleLength _marginRight = new StyleLength(StyleKeyword.Null);
        public StyleLength marginRight { get => _marginRight; set { if (_marginRight == value) return; _marginRight = value; owner.OnStyleChanged(); } }
        internal StyleLength _marginTop = new StyleLength(StyleKeyword.Null);
        public StyleLength marginTop { get => _marginTop; set { if (_marginTop == value) return; _marginTop = value; owner.OnStyleChanged(); } }
        internal StyleLength _maxHeight = new StyleLength(StyleKeyword.Null);
        public StyleLength maxHeight { get => _maxHeight; set { if (_maxHeight == value) return; _maxHeight = value; owner.OnStyleChanged(); } }
        internal StyleLength _maxWidth = new StyleLength(StyleKeyword.Null);
        public StyleLength maxWidth { get => _maxWidth; set { if (_maxWidth == value) return; _maxWidth = value; owner.OnStyleChanged(); } }
        internal StyleLength _minHeight = new StyleLength(StyleKeyword.Null);
        public StyleLength minHeight { get => _minHeight; set { if (_minHeight == value) return; _minHeight = value; owner.OnStyleChanged(); } }
        internal StyleLength _minWidth = new StyleLength(StyleKeyword.Null);
        public StyleLength minWidth { get => _minWidth; set { if (_minWidth == value) return; _minWidth = value; owner.OnStyleChanged(); } }
        internal StyleFloat _opacity = new StyleFloat(StyleKeyword.Null);
        public StyleFloat opacity { get => _opacity; set { if (_opacity == value) return; _opacity = value; owner.OnStyleChanged(); } }
        internal StyleEnum<Overflow> _overflow = new StyleEnum<Overflow>(StyleKeyword.Null);
        public StyleEnum<Overflow> overflow { get => _overflow; set { if (_overflow == value) return; _overflow = value; owner.OnStyleChanged(); } }
        internal StyleLength _paddingBottom = new StyleLength(StyleKeyword.Null);
        public StyleLength paddingBottom { get => _paddingBottom; set { if (_paddingBottom == value) return; _paddingBottom = value; owner.OnStyleChanged(); } }
        internal StyleLength _paddingLeft = new StyleLength(StyleKeyword.Null);
        public StyleLength paddingLeft { get => _paddingLeft; set { if (_paddingLeft == value) return; _paddingLeft = value; owner.OnStyleChanged(); } }
        internal StyleLength _paddingRight = new StyleLength(StyleKeyword.Null);
        public StyleLength paddingRight { get => _paddingRight; set { if (_paddingRight == value) return; _paddingRight = value; owner.OnStyleChanged(); } }
        internal StyleLength _paddingTop = new StyleLength(StyleKeyword.Null);
        public StyleLength paddingTop { get => _paddingTop; set { if (_paddingTop == value) return; _paddingTop = value; owner.OnStyleChanged(); } }
        internal StyleEnum<Position> _position = new StyleEnum<Position>(StyleKeyword.Null);
        public StyleEnum<Position> position { get => _position; set { if (_position == value) return; _position = value; owner.OnStyleChanged(); } }
        internal StyleLength _right = new StyleLength(StyleKeyword.Null);
        public StyleLength right { get => _right; set { if (_right == value) return; _right = value; owner.OnStyleChanged(); } }
        internal StyleRotate _rotate = new StyleRotate(StyleKeyword.Null);
        public StyleRotate rotate { get => _rotate; set { if (_rotate == value) return; _rotate = value; owner.OnStyleChanged(); } }
        internal StyleScale _scale = new StyleScale(StyleKeyword.Null);
        public StyleScale scale { get => _scale; set { if (_scale == value) return; _scale = value; owner.OnStyleChanged(); } }
        internal StyleEnum<TextOverflow> _textOverflow = new StyleEnum<TextOverflow>(StyleKeyword.Null);
        public StyleEnum<TextOverflow> textOverflow { get => _textOverflow; set { if (_textOverflow == value) return; _textOverflow = value; owner.OnStyleChanged(); } }
        internal StyleLength _top = new StyleLength(StyleKeyword.Null);
        public StyleLength top { get => _top; set { if (_top == value) return; _top = value; owner.OnStyleChanged(); } }
        internal StyleTransformOrigin _transformOrigin = new StyleTransformOrigin(StyleKeyword.Null);
        public StyleTransformOrigin transformOrigin { get => _transformOrigin; set { if (_transformOrigin == value) return; _transformOrigin = value; owner.OnStyleChanged(); } }
        internal StyleTranslate _translate = new StyleTranslate(StyleKeyword.Null);
        public StyleTranslate translate { get => _translate; set { if (_translate == value) return; _translate = value; owner.OnStyleChanged(); } }
        internal StyleColor _unityBackgroundImageTintColor = new StyleColor(StyleKeyword.Null);
        public StyleColor unityBackgroundImageTintColor { get => _unityBackgroundImageTintColor; set { if (_unityBackgroundImageTintColor == value) return; _unityBackgroundImageTintColor = value; owner.OnStyleChanged(); } }
        internal StyleEnum<ScaleMode> _unityBackgroundScaleMode = new StyleEnum<ScaleMode>(StyleKeyword.Null);
        public StyleEnum<ScaleMode> unityBackgroundScaleMode { get => _unityBackgroundScaleMode; set { if (_unityBackgroundScaleMode == value) return; _unityBackgroundScaleMode = value; owner.OnStyleChanged(); } }
        internal StyleEnum<FontStyle> _unityFontStyleAndWeight = new StyleEnum<FontStyle>(StyleKeyword.Null);
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => _unityFontStyleAndWeight; set { if (_unityFontStyleAndWeight == value) return; _unityFontStyleAndWeight = value; owner.OnStyleChanged(); } }
        internal StyleEnum<TextAnchor> _unityTextAlign = new StyleEnum<TextAnchor>(StyleKeyword.Null);
        public StyleEnum<TextAnchor> unityTextAlign { get => _unityTextAlign; set { if (_unityTextAlign == value) return; _unityTextAlign = value; owner.OnStyleChanged(); } }
        internal StyleEnum<Visibility> _visibility = new StyleEnum<Visibility>(StyleKeyword.Null);
        public StyleEnum<Visibility> visibility { get => _visibility; set { if (_visibility == value) return; _visibility = value; owner.OnStyleChanged(); } }
        internal StyleEnum<WhiteSpace> _whiteSpace = new StyleEnum<WhiteSpace>(StyleKeyword.Null);
        public StyleEnum<WhiteSpace> whiteSpace { get => _whiteSpace; set { if (_whiteSpace == value) return; _whiteSpace = value; owner.OnStyleChanged(); } }
        internal StyleLength _width = new StyleLength(StyleKeyword.Null);
        public StyleLength width { get => _width; set { if (_width == value) return; _width = value; owner.OnStyleChanged(); } }
    }
}
