// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): style value types (Length, StyleLength, StyleColor, ...).
using System;

namespace UnityEngine.UIElements
{
    public partial struct Length : IEquatable<Length>
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        internal StyleKeyword kw; // Auto or None when the length is a keyword

        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; kw = StyleKeyword.Undefined; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static Length Pixels(float value) => new Length(value, LengthUnit.Pixel);
        public static Length Auto() => new Length { kw = StyleKeyword.Auto };
        public static Length None() => new Length { kw = StyleKeyword.None };
        public bool IsAuto() => kw == StyleKeyword.Auto;
        public bool IsNone() => kw == StyleKeyword.None;
        public static implicit operator Length(float value) => new Length(value);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public bool Equals(Length o) => value == o.value && unit == o.unit && kw == o.kw;
        public override bool Equals(object obj) => obj is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(value, unit, kw);
        public override string ToString() => IsAuto() ? "auto" : IsNone() ? "none" : value + (unit == LengthUnit.Percent ? "%" : "px");
    }

    public partial struct StyleLength : IEquatable<StyleLength>
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = v.IsAuto() ? StyleKeyword.Auto : v.IsNone() ? StyleKeyword.None : StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static bool operator ==(StyleLength a, StyleLength b) => a.Equals(b);
        public static bool operator !=(StyleLength a, StyleLength b) => !a.Equals(b);
        public bool Equals(StyleLength o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object obj) => obj is StyleLength s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public partial struct StyleFloat : IEquatable<StyleFloat>
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword keyword) { value = 0; this.keyword = keyword; }
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.Equals(b);
        public static bool operator !=(StyleFloat a, StyleFloat b) => !a.Equals(b);
        public bool Equals(StyleFloat o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object obj) => obj is StyleFloat s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public partial struct StyleColor : IEquatable<StyleColor>
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static bool operator ==(StyleColor a, StyleColor b) => a.Equals(b);
        public static bool operator !=(StyleColor a, StyleColor b) => !a.Equals(b);
        public static bool operator ==(StyleColor a, Color b) => a.keyword == StyleKeyword.Undefined && a.value == b;
        public static bool operator !=(StyleColor a, Color b) => !(a == b);
        public bool Equals(StyleColor o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object obj) => obj is StyleColor s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public partial struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public bool Equals(StyleEnum<T> o) => keyword == o.keyword && System.Collections.Generic.EqualityComparer<T>.Default.Equals(value, o.value);
        public override bool Equals(object obj) => obj is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public partial struct Background : IEquatable<Background>
    {
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }
        public RenderTexture renderTexture { get; set; }
        public VectorImage vectorImage { get; set; }
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromRenderTexture(RenderTexture t) => new Background { renderTexture = t };
        public static Background FromSprite(Sprite s) => new Background { sprite = s };
        public static Background FromVectorImage(VectorImage v) => new Background { vectorImage = v };
        public static implicit operator Background(Texture2D t) => FromTexture2D(t);
        public static bool operator ==(Background a, Background b) => a.Equals(b);
        public static bool operator !=(Background a, Background b) => !a.Equals(b);
        public bool Equals(Background o) => ReferenceEquals(texture, o.texture) && ReferenceEquals(sprite, o.sprite) && ReferenceEquals(renderTexture, o.renderTexture) && ReferenceEquals(vectorImage, o.vectorImage);
        public override bool Equals(object obj) => obj is Background b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(texture, sprite, renderTexture);
        internal bool IsEmpty => texture is null && sprite is null && renderTexture is null && vectorImage is null;
    }

    public partial struct StyleBackground : IEquatable<StyleBackground>
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(Sprite v) : this(Background.FromSprite(v)) { }
        public StyleBackground(VectorImage v) : this(Background.FromVectorImage(v)) { }
        public StyleBackground(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
        public static bool operator ==(StyleBackground a, StyleBackground b) => a.Equals(b);
        public static bool operator !=(StyleBackground a, StyleBackground b) => !a.Equals(b);
        public bool Equals(StyleBackground o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object obj) => obj is StyleBackground s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public partial struct Angle : IEquatable<Angle>
    {
        public float value { get; set; }
        public AngleUnit unit { get; set; }
        public Angle(float value) : this(value, AngleUnit.Degree) { }
        public Angle(float value, AngleUnit unit) { this.value = value; this.unit = unit; }
        public static Angle Degrees(float v) => new Angle(v, AngleUnit.Degree);
        public static Angle Radians(float v) => new Angle(v, AngleUnit.Radian);
        public static Angle Turns(float v) => new Angle(v, AngleUnit.Turn);
        public static Angle Gradians(float v) => new Angle(v, AngleUnit.Gradian);
        public float ToDegrees() => unit switch
        {
            AngleUnit.Radian => value * 180f / MathF.PI,
            AngleUnit.Gradian => value * 0.9f,
            AngleUnit.Turn => value * 360f,
            _ => value,
        };
        public float ToRadians() => ToDegrees() * MathF.PI / 180f;
        public static implicit operator Angle(float v) => new Angle(v);
        public static bool operator ==(Angle a, Angle b) => a.Equals(b);
        public static bool operator !=(Angle a, Angle b) => !a.Equals(b);
        public bool Equals(Angle o) => value == o.value && unit == o.unit;
        public override bool Equals(object obj) => obj is Angle a && Equals(a);
        public override int GetHashCode() => HashCode.Combine(value, unit);
    }

    public partial struct Rotate : IEquatable<Rotate>
    {
        public Angle angle { get; set; }
        public Vector3 axis { get; set; }
        public Rotate(Angle angle) { this.angle = angle; axis = new Vector3(0, 0, 1); }
        public Rotate(Angle angle, Vector3 axis) { this.angle = angle; this.axis = axis; }
        /// <summary>
        /// None here is a plain zero-degree rotation, equal to new Rotate(0f). Unity's Rotate.None
        /// carries a separate none flag and does not equal a zero rotation.
        /// </summary>
        public static Rotate None() => new Rotate(0f);
        public static bool operator ==(Rotate a, Rotate b) => a.Equals(b);
        public static bool operator !=(Rotate a, Rotate b) => !a.Equals(b);
        /// <summary>
        /// Equality here compares the angle only, so two rotations about different axes compare
        /// equal. Unity's Rotate also compares the axis and the none state.
        /// </summary>
        public bool Equals(Rotate o) => angle == o.angle;
        public override bool Equals(object obj) => obj is Rotate r && Equals(r);
        public override int GetHashCode() => angle.GetHashCode();
    }

    public partial struct StyleRotate : IEquatable<StyleRotate>
    {
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleRotate(StyleKeyword k) => new StyleRotate(k);
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static bool operator ==(StyleRotate a, StyleRotate b) => a.Equals(b);
        public static bool operator !=(StyleRotate a, StyleRotate b) => !a.Equals(b);
        public bool Equals(StyleRotate o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object obj) => obj is StyleRotate s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public partial struct Scale : IEquatable<Scale>
    {
        public Vector3 value { get; set; }
        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1); }
        public Scale(Vector3 scale) { value = scale; }
        /// <summary>
        /// None here is a unit scale, equal to new Scale(new Vector3(1, 1, 1)). Unity's Scale.None
        /// is flagged as none and does not equal an explicit scale of 1.
        /// </summary>
        public static Scale None() => new Scale(new Vector3(1, 1, 1));
        public static bool operator ==(Scale a, Scale b) => a.Equals(b);
        public static bool operator !=(Scale a, Scale b) => !a.Equals(b);
        public bool Equals(Scale o) => value == o.value;
        public override bool Equals(object obj) => obj is Scale s && Equals(s);
        public override int GetHashCode() => value.GetHashCode();
    }

    public partial struct StyleScale : IEquatable<StyleScale>
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(Vector2 v) : this(new Scale(v)) { }
        public StyleScale(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(Vector2 v) => new StyleScale(v);
        public static bool operator ==(StyleScale a, StyleScale b) => a.Equals(b);
        public static bool operator !=(StyleScale a, StyleScale b) => !a.Equals(b);
        public bool Equals(StyleScale o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object obj) => obj is StyleScale s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public partial struct Translate : IEquatable<Translate>
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public Translate(Length x, Length y) : this(x, y, 0) { }
        /// <summary>
        /// None here is a zero offset, equal to new Translate(0, 0, 0). Unity's Translate.None is
        /// flagged as none and does not equal a zero translation.
        /// </summary>
        public static Translate None() => new Translate(0, 0, 0);
        public static bool operator ==(Translate a, Translate b) => a.Equals(b);
        public static bool operator !=(Translate a, Translate b) => !a.Equals(b);
        public bool Equals(Translate o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object obj) => obj is Translate t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }

    public partial struct StyleTranslate : IEquatable<StyleTranslate>
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(Vector2 v) => new StyleTranslate(new Translate(v.x, v.y));
        public static bool operator ==(StyleTranslate a, StyleTranslate b) => a.Equals(b);
        public static bool operator !=(StyleTranslate a, StyleTranslate b) => !a.Equals(b);
        public bool Equals(StyleTranslate o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object obj) => obj is StyleTranslate s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public partial struct TransformOrigin : IEquatable<TransformOrigin>
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public TransformOrigin(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public TransformOrigin(Length x, Length y) : this(x, y, 0) { }
        public static TransformOrigin Initial() => new TransformOrigin(Length.Percent(50), Length.Percent(50), 0);
        public static bool operator ==(TransformOrigin a, TransformOrigin b) => a.Equals(b);
        public static bool operator !=(TransformOrigin a, TransformOrigin b) => !a.Equals(b);
        public bool Equals(TransformOrigin o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object obj) => obj is TransformOrigin t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }

    public partial struct StyleTransformOrigin : IEquatable<StyleTransformOrigin>
    {
        public TransformOrigin value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTransformOrigin(TransformOrigin v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTransformOrigin(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleTransformOrigin(StyleKeyword k) => new StyleTransformOrigin(k);
        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin(v);
        public static bool operator ==(StyleTransformOrigin a, StyleTransformOrigin b) => a.Equals(b);
        public static bool operator !=(StyleTransformOrigin a, StyleTransformOrigin b) => !a.Equals(b);
        public bool Equals(StyleTransformOrigin o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object obj) => obj is StyleTransformOrigin s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public partial struct BackgroundSize : IEquatable<BackgroundSize>
    {
        public BackgroundSizeType sizeType { get; set; }
        public Length x { get; set; }
        public Length y { get; set; }
        public BackgroundSize(BackgroundSizeType sizeType) { this.sizeType = sizeType; x = Length.Auto(); y = Length.Auto(); }
        public BackgroundSize(Length sizeX, Length sizeY) { sizeType = BackgroundSizeType.Length; x = sizeX; y = sizeY; }
        public static bool operator ==(BackgroundSize a, BackgroundSize b) => a.Equals(b);
        public static bool operator !=(BackgroundSize a, BackgroundSize b) => !a.Equals(b);
        public bool Equals(BackgroundSize o) => sizeType == o.sizeType && x == o.x && y == o.y;
        public override bool Equals(object obj) => obj is BackgroundSize b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(sizeType, x, y);
    }

    public partial struct StyleBackgroundSize : IEquatable<StyleBackgroundSize>
    {
        public BackgroundSize value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackgroundSize(BackgroundSize v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundSize(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleBackgroundSize(StyleKeyword k) => new StyleBackgroundSize(k);
        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
        public static bool operator ==(StyleBackgroundSize a, StyleBackgroundSize b) => a.Equals(b);
        public static bool operator !=(StyleBackgroundSize a, StyleBackgroundSize b) => !a.Equals(b);
        public bool Equals(StyleBackgroundSize o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object obj) => obj is StyleBackgroundSize s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public partial struct BackgroundPosition : IEquatable<BackgroundPosition>
    {
        public BackgroundPositionKeyword keyword { get; set; }
        public Length offset { get; set; }
        public BackgroundPosition(BackgroundPositionKeyword keyword) { this.keyword = keyword; offset = 0; }
        public BackgroundPosition(BackgroundPositionKeyword keyword, Length offset) { this.keyword = keyword; this.offset = offset; }
        public static bool operator ==(BackgroundPosition a, BackgroundPosition b) => a.Equals(b);
        public static bool operator !=(BackgroundPosition a, BackgroundPosition b) => !a.Equals(b);
        public bool Equals(BackgroundPosition o) => keyword == o.keyword && offset == o.offset;
        public override bool Equals(object obj) => obj is BackgroundPosition b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(keyword, offset);
    }

    public partial struct StyleBackgroundPosition : IEquatable<StyleBackgroundPosition>
    {
        public BackgroundPosition value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackgroundPosition(BackgroundPosition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundPosition(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleBackgroundPosition(StyleKeyword k) => new StyleBackgroundPosition(k);
        public static implicit operator StyleBackgroundPosition(BackgroundPosition v) => new StyleBackgroundPosition(v);
        public static bool operator ==(StyleBackgroundPosition a, StyleBackgroundPosition b) => a.Equals(b);
        public static bool operator !=(StyleBackgroundPosition a, StyleBackgroundPosition b) => !a.Equals(b);
        public bool Equals(StyleBackgroundPosition o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object obj) => obj is StyleBackgroundPosition s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public partial struct BackgroundRepeat : IEquatable<BackgroundRepeat>
    {
        public Repeat x { get; set; }
        public Repeat y { get; set; }
        public BackgroundRepeat(Repeat repeatX, Repeat repeatY) { x = repeatX; y = repeatY; }
        public static bool operator ==(BackgroundRepeat a, BackgroundRepeat b) => a.Equals(b);
        public static bool operator !=(BackgroundRepeat a, BackgroundRepeat b) => !a.Equals(b);
        public bool Equals(BackgroundRepeat o) => x == o.x && y == o.y;
        public override bool Equals(object obj) => obj is BackgroundRepeat b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(x, y);
    }

    public partial struct StyleBackgroundRepeat : IEquatable<StyleBackgroundRepeat>
    {
        public BackgroundRepeat value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackgroundRepeat(BackgroundRepeat v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundRepeat(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleBackgroundRepeat(StyleKeyword k) => new StyleBackgroundRepeat(k);
        public static implicit operator StyleBackgroundRepeat(BackgroundRepeat v) => new StyleBackgroundRepeat(v);
        public static bool operator ==(StyleBackgroundRepeat a, StyleBackgroundRepeat b) => a.Equals(b);
        public static bool operator !=(StyleBackgroundRepeat a, StyleBackgroundRepeat b) => !a.Equals(b);
        public bool Equals(StyleBackgroundRepeat o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object obj) => obj is StyleBackgroundRepeat s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public partial class VectorImage : ScriptableObject { }
}
