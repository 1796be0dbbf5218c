// Stand-in for Unity UI Toolkit's USS value parser, for the inline style attribute of UXML elements
// ("width: 100px; flex-direction: row; background-color: #202020;"): the box, flex, position and text properties.
using System;
using System.Globalization;

namespace UnityEngine.UIElements
{
    internal static class StyleParser
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static void ApplyInline(IStyle s, string css)
        {
            foreach (var decl in css.Split(';'))
            {
                int colon = decl.IndexOf(':');
                if (colon < 0) continue;
                var prop = decl.Substring(0, colon).Trim().ToLowerInvariant();
                var val = decl.Substring(colon + 1).Trim();
                if (prop.Length == 0 || val.Length == 0) continue;
                // A declaration whose property is not in Apply's switch, or whose value fails to
                // parse, is skipped with a warning while the remaining declarations still apply.
                // Properties that Unity's USS parser accepts, such as background-image,
                // -unity-font or transition-duration, also take this path in the stub and are
                // never set.
                if (!Apply(s, prop, val)) Debug.LogWarning($"UXML style: '{prop}: {val}' is not applied by the stand-in");
            }
        }

        static bool Apply(IStyle s, string p, string v)
        {
            var parts = v.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (p)
            {
                case "width": return L(v, x => s.width = x);
                case "height": return L(v, x => s.height = x);
                case "min-width": return L(v, x => s.minWidth = x);
                case "min-height": return L(v, x => s.minHeight = x);
                case "max-width": return L(v, x => s.maxWidth = x);
                case "max-height": return L(v, x => s.maxHeight = x);
                case "left": return L(v, x => s.left = x);
                case "top": return L(v, x => s.top = x);
                case "right": return L(v, x => s.right = x);
                case "bottom": return L(v, x => s.bottom = x);
                case "margin-left": return L(v, x => s.marginLeft = x);
                case "margin-top": return L(v, x => s.marginTop = x);
                case "margin-right": return L(v, x => s.marginRight = x);
                case "margin-bottom": return L(v, x => s.marginBottom = x);
                case "padding-left": return L(v, x => s.paddingLeft = x);
                case "padding-top": return L(v, x => s.paddingTop = x);
                case "padding-right": return L(v, x => s.paddingRight = x);
                case "padding-bottom": return L(v, x => s.paddingBottom = x);
                case "margin": return Box(parts, (t, r, b, l) => { s.marginTop = t; s.marginRight = r; s.marginBottom = b; s.marginLeft = l; });
                case "padding": return Box(parts, (t, r, b, l) => { s.paddingTop = t; s.paddingRight = r; s.paddingBottom = b; s.paddingLeft = l; });
                case "border-width": return Box(parts, (t, r, b, l) => { s.borderTopWidth = Px(t); s.borderRightWidth = Px(r); s.borderBottomWidth = Px(b); s.borderLeftWidth = Px(l); });
                case "border-left-width": return F(v, x => s.borderLeftWidth = x);
                case "border-top-width": return F(v, x => s.borderTopWidth = x);
                case "border-right-width": return F(v, x => s.borderRightWidth = x);
                case "border-bottom-width": return F(v, x => s.borderBottomWidth = x);
                case "border-radius": return Box(parts, (t, r, b, l) => { s.borderTopLeftRadius = t; s.borderTopRightRadius = r; s.borderBottomRightRadius = b; s.borderBottomLeftRadius = l; });
                case "border-top-left-radius": return L(v, x => s.borderTopLeftRadius = x);
                case "border-top-right-radius": return L(v, x => s.borderTopRightRadius = x);
                case "border-bottom-left-radius": return L(v, x => s.borderBottomLeftRadius = x);
                case "border-bottom-right-radius": return L(v, x => s.borderBottomRightRadius = x);
                case "border-color": return C(v, c => { s.borderTopColor = c; s.borderRightColor = c; s.borderBottomColor = c; s.borderLeftColor = c; });
                case "border-left-color": return C(v, c => s.borderLeftColor = c);
                case "border-top-color": return C(v, c => s.borderTopColor = c);
                case "border-right-color": return C(v, c => s.borderRightColor = c);
                case "border-bottom-color": return C(v, c => s.borderBottomColor = c);
                case "background-color": return C(v, c => s.backgroundColor = c);
                case "color": return C(v, c => s.color = c);
                case "-unity-background-image-tint-color": return C(v, c => s.unityBackgroundImageTintColor = c);
                case "font-size": return L(v, x => s.fontSize = x);
                case "opacity": return F(v, x => s.opacity = x);
                case "flex-grow": return F(v, x => s.flexGrow = x);
                case "flex-shrink": return F(v, x => s.flexShrink = x);
                case "flex-basis": return L(v, x => s.flexBasis = x);
                case "flex":
                    if (!TryFloat(parts[0], out var grow)) return false;
                    s.flexGrow = grow;
                    if (parts.Length > 1 && TryFloat(parts[1], out var shrink)) s.flexShrink = shrink;
                    if (parts.Length > 2) L(parts[2], x => s.flexBasis = x);
                    return true;
                case "position": return E<Position>(v, x => s.position = x);
                case "display": return E<DisplayStyle>(v, x => s.display = x);
                case "visibility": return E<Visibility>(v, x => s.visibility = x);
                case "overflow": return E<Overflow>(v, x => s.overflow = x);
                case "flex-direction": return E<FlexDirection>(v, x => s.flexDirection = x);
                case "flex-wrap": return E<Wrap>(v, x => s.flexWrap = x);
                case "align-items": return E<Align>(v, x => s.alignItems = x);
                case "align-self": return E<Align>(v, x => s.alignSelf = x);
                case "justify-content": return E<Justify>(v, x => s.justifyContent = x);
                case "white-space": return E<WhiteSpace>(v, x => s.whiteSpace = x);
                case "text-overflow": return E<TextOverflow>(v, x => s.textOverflow = x);
                case "-unity-text-align": return E<TextAnchor>(v, x => s.unityTextAlign = x);
                case "-unity-font-style": return E<FontStyle>(v, x => s.unityFontStyleAndWeight = x);
                case "translate":
                    if (!TryLength(parts[0], out var tx)) return false;
                    var ty = parts.Length > 1 && TryLength(parts[1], out var y) ? y : new Length(0);
                    s.translate = new Translate(tx, ty, 0);
                    return true;
                case "scale":
                    if (!TryFloat(parts[0], out var sx)) return false;
                    s.scale = new Scale(new Vector2(sx, parts.Length > 1 && TryFloat(parts[1], out var sy) ? sy : sx));
                    return true;
                case "rotate":
                    if (!TryAngle(v, out var a)) return false;
                    s.rotate = new Rotate(a);
                    return true;
                case "transform-origin":
                    if (!TryLength(parts[0], out var ox)) return false;
                    s.transformOrigin = new TransformOrigin(ox, parts.Length > 1 && TryLength(parts[1], out var oy) ? oy : Length.Percent(50), 0);
                    return true;
            }
            return false;
        }

        static float Px(Length l) => l.value;

        static bool L(string v, Action<StyleLength> set)
        {
            switch (v.Trim().ToLowerInvariant())
            {
                case "auto": set(StyleKeyword.Auto); return true;
                case "none": set(StyleKeyword.None); return true;
                case "initial": set(StyleKeyword.Initial); return true;
            }
            if (!TryLength(v, out var l)) return false;
            set(l);
            return true;
        }

        static bool F(string v, Action<float> set)
        {
            if (!TryFloat(v.Trim().Replace("px", ""), out var f)) return false;
            set(f);
            return true;
        }

        static bool C(string v, Action<Color> set)
        {
            if (!TryParseColor(v, out var c)) return false;
            set(c);
            return true;
        }

        static bool E<T>(string v, Action<T> set) where T : struct
        {
            var s = v.Trim().Replace("-", "");
            if (typeof(T) == typeof(TextAnchor))
                s = s.Replace("upper", "Upper").Replace("middle", "Middle").Replace("lower", "Lower");
            if (typeof(T) == typeof(FontStyle) && s.Equals("bolditalic", StringComparison.OrdinalIgnoreCase)) s = "BoldAndItalic";
            if (!Enum.TryParse<T>(s, true, out var e)) return false;
            set(e);
            return true;
        }

        static bool Box(string[] parts, Action<Length, Length, Length, Length> set)
        {
            var l = new Length[parts.Length];
            for (int i = 0; i < parts.Length; i++) if (!TryLength(parts[i], out l[i])) return false;
            switch (l.Length)
            {
                case 1: set(l[0], l[0], l[0], l[0]); return true;
                case 2: set(l[0], l[1], l[0], l[1]); return true;
                case 3: set(l[0], l[1], l[2], l[1]); return true;
                case 4: set(l[0], l[1], l[2], l[3]); return true;
            }
            return false;
        }

        static bool TryFloat(string s, out float f) => float.TryParse(s, NumberStyles.Float, Inv, out f);

        static bool TryLength(string s, out Length l)
        {
            s = s.Trim().ToLowerInvariant();
            l = default;
            if (s == "auto") { l = Length.Auto(); return true; }
            if (s.EndsWith("%") && TryFloat(s.TrimEnd('%'), out var p)) { l = Length.Percent(p); return true; }
            if (s.EndsWith("px")) s = s.Substring(0, s.Length - 2);
            if (!TryFloat(s, out var v)) return false;
            l = new Length(v);
            return true;
        }

        static bool TryAngle(string s, out Angle a)
        {
            s = s.Trim().ToLowerInvariant();
            a = default;
            (string unit, AngleUnit u)[] units = { ("deg", AngleUnit.Degree), ("grad", AngleUnit.Gradian), ("rad", AngleUnit.Radian), ("turn", AngleUnit.Turn) };
            foreach (var (suffix, u) in units)
                if (s.EndsWith(suffix) && TryFloat(s.Substring(0, s.Length - suffix.Length), out var v)) { a = new Angle(v, u); return true; }
            if (TryFloat(s, out var d)) { a = new Angle(d); return true; }
            return false;
        }

        internal static bool TryParseColor(string s, out Color c)
        {
            c = default;
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim().ToLowerInvariant();
            if (s.StartsWith("#"))
            {
                var h = s.Substring(1);
                if (h.Length == 3 || h.Length == 4) h = string.Concat(Array.ConvertAll(h.ToCharArray(), ch => new string(ch, 2)));
                if (h.Length != 6 && h.Length != 8) return false;
                if (!uint.TryParse(h, NumberStyles.HexNumber, Inv, out var n)) return false;
                if (h.Length == 6) n = (n << 8) | 0xFF;
                c = new Color(((n >> 24) & 0xFF) / 255f, ((n >> 16) & 0xFF) / 255f, ((n >> 8) & 0xFF) / 255f, (n & 0xFF) / 255f);
                return true;
            }
            if (s.StartsWith("rgb"))
            {
                int open = s.IndexOf('('), close = s.IndexOf(')');
                if (open < 0 || close < open) return false;
                var v = s.Substring(open + 1, close - open - 1).Split(',');
                if (v.Length < 3) return false;
                float[] f = new float[4] { 0, 0, 0, 1 };
                for (int i = 0; i < v.Length && i < 4; i++) if (!TryFloat(v[i].Trim(), out f[i])) return false;
                c = new Color(f[0] / 255f, f[1] / 255f, f[2] / 255f, f[3]);
                return true;
            }
            // Only these few color keywords are known here, while USS accepts the full list of CSS
            // named colors. A value such as orange or navy therefore fails, and the property is
            // left unset with a warning.
            switch (s)
            {
                case "transparent": case "clear": c = new Color(0, 0, 0, 0); return true;
                case "white": c = new Color(1, 1, 1, 1); return true;
                case "black": c = new Color(0, 0, 0, 1); return true;
                case "red": c = new Color(1, 0, 0, 1); return true;
                case "green": c = new Color(0, 128 / 255f, 0, 1); return true;
                case "lime": c = new Color(0, 1, 0, 1); return true;
                case "blue": c = new Color(0, 0, 1, 1); return true;
                case "yellow": c = new Color(1, 1, 0, 1); return true;
                case "gray": case "grey": c = new Color(128 / 255f, 128 / 255f, 128 / 255f, 1); return true;
            }
            return false;
        }
    }
}
