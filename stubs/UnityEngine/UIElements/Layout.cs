// Stand-in for Unity UI Toolkit's layout engine (Yoga flexbox): a simple pass over the inline styles.
// Absolute and relative positions in px and %, width/height/min/max, flex rows and columns (grow, shrink, basis,
// wrap, justify, align, reverse directions), margins, paddings, border widths, display none. Text is measured
// with a fixed average glyph width; images by their texture size.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    internal static class LayoutEngine
    {
        struct Box { public float l, t, r, b; public float H => l + r; public float V => t + b; }

        /// <summary>Lays out the tree at root in a panel of the given size. Returns the elements whose layout rect changed.</summary>
        internal static List<(VisualElement, Rect)> Run(VisualElement root, Vector2 size)
        {
            var changed = new List<(VisualElement, Rect)>();
            Arrange(root, 0, 0, size.x, size.y, changed);
            return changed;
        }

        static bool IsSet(StyleKeyword k) => k == StyleKeyword.Undefined;

        /// <summary>Resolved length, or null when auto/unset.</summary>
        static float? Len(StyleLength l, float basis)
        {
            if (!IsSet(l.keyword) || l.value.IsAuto() || l.value.IsNone()) return null;
            if (l.value.unit == LengthUnit.Percent) return float.IsNaN(basis) ? (float?)null : l.value.value * basis / 100f;
            return l.value.value;
        }

        static float F(StyleFloat f, float def) => IsSet(f.keyword) ? f.value : def;
        static bool Displayed(VisualElement e) => !IsSet(e.m_Style._display.keyword) || e.m_Style._display.value != DisplayStyle.None;
        static bool Absolute(VisualElement e) => IsSet(e.m_Style._position.keyword) && e.m_Style._position.value == Position.Absolute;
        static bool IsRow(VisualElement e) { var d = Dir(e); return d == FlexDirection.Row || d == FlexDirection.RowReverse; }
        static FlexDirection Dir(VisualElement e) => IsSet(e.m_Style._flexDirection.keyword) ? e.m_Style._flexDirection.value : FlexDirection.Column;

        static Box Margin(VisualElement e, float pw) => new Box
        {
            l = Len(e.m_Style._marginLeft, pw) ?? 0, r = Len(e.m_Style._marginRight, pw) ?? 0,
            t = Len(e.m_Style._marginTop, pw) ?? 0, b = Len(e.m_Style._marginBottom, pw) ?? 0,
        };

        static Box Inner(VisualElement e, float pw)
        {
            var s = e.m_Style;
            return new Box
            {
                l = (Len(s._paddingLeft, pw) ?? 0) + F(s._borderLeftWidth, 0), r = (Len(s._paddingRight, pw) ?? 0) + F(s._borderRightWidth, 0),
                t = (Len(s._paddingTop, pw) ?? 0) + F(s._borderTopWidth, 0), b = (Len(s._paddingBottom, pw) ?? 0) + F(s._borderBottomWidth, 0),
            };
        }

        static float Clamp(float v, StyleLength min, StyleLength max, float basis)
        {
            var mx = Len(max, basis); if (mx.HasValue && v > mx.Value) v = mx.Value;
            var mn = Len(min, basis); if (mn.HasValue && v < mn.Value) v = mn.Value;
            return Math.Max(0, v);
        }

        static float ClampW(VisualElement e, float v, float pw) => Clamp(v, e.m_Style._minWidth, e.m_Style._maxWidth, pw);
        static float ClampH(VisualElement e, float v, float ph) => Clamp(v, e.m_Style._minHeight, e.m_Style._maxHeight, ph);

        /// <summary>Border-box size the element wants when its width/height are auto. pw/ph: the parent's content size (NaN if unknown).</summary>
        static Vector2 Measure(VisualElement e, float pw, float ph)
        {
            var s = e.m_Style;
            var inner = Inner(e, pw);
            float? w = Len(s._width, pw), h = Len(s._height, ph);
            if (w.HasValue && h.HasValue) return new Vector2(ClampW(e, w.Value, pw), ClampH(e, h.Value, ph));

            float cw = w.HasValue ? w.Value - inner.H : float.NaN, ch = h.HasValue ? h.Value - inner.V : float.NaN;
            // a wrapping box of auto width wraps at the width its parent leaves it
            float wrapLimit = w.HasValue || float.IsNaN(pw) ? cw : pw - Margin(e, pw).H - inner.H;
            Vector2 content = ContentSize(e, cw, ch, wrapLimit);
            float mw = w ?? content.x + inner.H;
            float mh = h ?? content.y + inner.V;
            return new Vector2(ClampW(e, mw, pw), ClampH(e, mh, ph));
        }

        /// <summary>Size of what the element holds: its own content (text, image) or its flow children.</summary>
        static Vector2 ContentSize(VisualElement e, float cw, float ch, float wrapLimit)
        {
            var own = e.MeasureContent(cw, ch);
            bool row = IsRow(e), wrap = IsSet(e.m_Style._flexWrap.keyword) && e.m_Style._flexWrap.value != Wrap.NoWrap;
            float main = 0, cross = 0, lineMain = 0, lineCross = 0;
            float limit = row ? wrapLimit : ch;
            foreach (var c in e.m_Children)
            {
                if (!Displayed(c) || Absolute(c)) continue;
                var m = Margin(c, cw);
                var sz = Measure(c, cw, ch);
                float cm = row ? sz.x + m.H : sz.y + m.V, cc = row ? sz.y + m.V : sz.x + m.H;
                if (wrap && !float.IsNaN(limit) && lineMain > 0 && lineMain + cm > limit)
                {
                    main = Math.Max(main, lineMain); cross += lineCross; lineMain = 0; lineCross = 0;
                }
                lineMain += cm; lineCross = Math.Max(lineCross, cc);
            }
            main = Math.Max(main, lineMain); cross += lineCross;
            var kids = row ? new Vector2(main, cross) : new Vector2(cross, main);
            return new Vector2(Math.Max(own.x, kids.x), Math.Max(own.y, kids.y));
        }

        static void SetLayout(VisualElement e, Rect r, List<(VisualElement, Rect)> changed)
        {
            var old = e.m_Layout;
            if (e.m_HasLayout && old == r) return;
            e.m_Layout = r;
            e.m_HasLayout = true;
            changed.Add((e, old));
        }

        static void Arrange(VisualElement e, float x, float y, float w, float h, List<(VisualElement, Rect)> changed)
        {
            SetLayout(e, new Rect(x, y, w, h), changed);
            var inner = Inner(e, w);
            float cx = inner.l, cy = inner.t, cw = Math.Max(0, w - inner.H), ch = Math.Max(0, h - inner.V);

            var flow = new List<VisualElement>();
            foreach (var c in e.m_Children)
            {
                if (!Displayed(c)) { HideSubtree(c, changed); continue; }
                if (Absolute(c)) ArrangeAbsolute(c, w, h, inner, changed);
                else flow.Add(c);
            }
            if (flow.Count > 0) ArrangeFlow(e, flow, cx, cy, cw, ch, changed);
        }

        static void HideSubtree(VisualElement e, List<(VisualElement, Rect)> changed)
        {
            // display:none elements keep no size
            SetLayout(e, new Rect(0, 0, 0, 0), changed);
            foreach (var c in e.m_Children) HideSubtree(c, changed);
        }

        static void ArrangeAbsolute(VisualElement c, float pw, float ph, Box pInner, List<(VisualElement, Rect)> changed)
        {
            var s = c.m_Style;
            var m = Margin(c, pw);
            float? left = Len(s._left, pw), right = Len(s._right, pw), top = Len(s._top, ph), bottom = Len(s._bottom, ph);
            float? w = Len(s._width, pw), h = Len(s._height, ph);
            // absolute elements are placed in the parent's padding box (inside its borders)
            float bl = F(c.m_Parent.m_Style._borderLeftWidth, 0), br = F(c.m_Parent.m_Style._borderRightWidth, 0);
            float bt = F(c.m_Parent.m_Style._borderTopWidth, 0), bb = F(c.m_Parent.m_Style._borderBottomWidth, 0);
            float boxW = pw - bl - br, boxH = ph - bt - bb;
            if (!w.HasValue && left.HasValue && right.HasValue) w = boxW - left.Value - right.Value - m.H;
            if (!h.HasValue && top.HasValue && bottom.HasValue) h = boxH - top.Value - bottom.Value - m.V;
            Vector2 measured = (!w.HasValue || !h.HasValue) ? Measure(c, pw - pInner.H, ph - pInner.V) : default;
            float fw = ClampW(c, w ?? measured.x, pw), fh = ClampH(c, h ?? measured.y, ph);
            float x = left.HasValue ? bl + left.Value + m.l : right.HasValue ? bl + boxW - right.Value - fw - m.r : pInner.l + m.l;
            float y = top.HasValue ? bt + top.Value + m.t : bottom.HasValue ? bt + boxH - bottom.Value - fh - m.b : pInner.t + m.t;
            Arrange(c, x, y, fw, fh, changed);
        }

        sealed class Item
        {
            public VisualElement e;
            public Box m;
            public float basis, main, cross, grow, shrink;
            public bool crossFixed;
        }

        static void ArrangeFlow(VisualElement e, List<VisualElement> flow, float cx, float cy, float cw, float ch, List<(VisualElement, Rect)> changed)
        {
            var s = e.m_Style;
            var dir = Dir(e);
            bool row = dir == FlexDirection.Row || dir == FlexDirection.RowReverse;
            bool reverse = dir == FlexDirection.RowReverse || dir == FlexDirection.ColumnReverse;
            // Wrap.WrapReverse is treated like Wrap here, so wrapped lines still stack from the
            // cross start; Unity's layout stacks wrap-reverse lines from the cross end.
            bool wrap = IsSet(s._flexWrap.keyword) && s._flexWrap.value != Wrap.NoWrap;
            var justify = IsSet(s._justifyContent.keyword) ? s._justifyContent.value : Justify.FlexStart;
            var alignItems = IsSet(s._alignItems.keyword) ? s._alignItems.value : Align.Stretch;
            float mainSize = row ? cw : ch, crossSize = row ? ch : cw;

            var items = new List<Item>();
            foreach (var c in flow)
            {
                var cs = c.m_Style;
                var it = new Item { e = c, m = Margin(c, cw), grow = F(cs._flexGrow, 0), shrink = F(cs._flexShrink, 1) };
                float? basis = Len(cs._flexBasis, mainSize);
                float? mainLen = row ? Len(cs._width, cw) : Len(cs._height, ch);
                float? crossLen = row ? Len(cs._height, ch) : Len(cs._width, cw);
                Vector2 measured = (!basis.HasValue && !mainLen.HasValue) || !crossLen.HasValue ? Measure(c, cw, ch) : default;
                it.basis = basis ?? mainLen ?? (row ? measured.x : measured.y);
                it.crossFixed = crossLen.HasValue;
                it.cross = crossLen ?? (row ? measured.y : measured.x);
                items.Add(it);
            }

            // lines (one unless wrapping)
            var lines = new List<List<Item>>();
            var line = new List<Item>();
            float used = 0;
            foreach (var it in items)
            {
                float outer = it.basis + (row ? it.m.H : it.m.V);
                if (wrap && line.Count > 0 && used + outer > mainSize) { lines.Add(line); line = new List<Item>(); used = 0; }
                line.Add(it); used += outer;
            }
            lines.Add(line);

            // alignContent is never read, so wrapped lines are always packed from the cross start
            // with no stretching or spacing. Unity applies the element's align-content to the
            // lines, and its flex-start default gives this same packing.
            float crossPos = 0;
            foreach (var ln in lines)
            {
                // grow / shrink along the main axis
                float sum = 0, growSum = 0, shrinkSum = 0;
                foreach (var it in ln) { sum += it.basis + (row ? it.m.H : it.m.V); growSum += it.grow; shrinkSum += it.shrink * it.basis; }
                float free = mainSize - sum;
                foreach (var it in ln)
                {
                    float size = it.basis;
                    if (free > 0 && growSum > 0) size += free * it.grow / growSum;
                    else if (free < 0 && shrinkSum > 0) size += free * it.shrink * it.basis / shrinkSum;
                    // Each item gets its share of the free space in a single pass and is clamped
                    // only afterwards. Space that an item gives up or cannot take because of its
                    // min or max is not passed on to the other items. Unity's Yoga layout does
                    // hand that space on to the remaining flexible items.
                    it.main = row ? ClampW(it.e, size, cw) : ClampH(it.e, size, ch);
                }

                float lineCross = 0;
                foreach (var it in ln) lineCross = Math.Max(lineCross, it.cross + (row ? it.m.V : it.m.H));
                if (!wrap) lineCross = crossSize;

                float total = 0;
                foreach (var it in ln) total += it.main + (row ? it.m.H : it.m.V);
                float remaining = Math.Max(0, mainSize - total), start = 0, gap = 0;
                switch (justify)
                {
                    case Justify.Center: start = remaining / 2; break;
                    case Justify.FlexEnd: start = remaining; break;
                    case Justify.SpaceBetween: gap = ln.Count > 1 ? remaining / (ln.Count - 1) : 0; break;
                    case Justify.SpaceAround: gap = remaining / ln.Count; start = gap / 2; break;
                    case Justify.SpaceEvenly: gap = remaining / (ln.Count + 1); start = gap; break;
                }

                float pos = start;
                foreach (var it in ln)
                {
                    var cs = it.e.m_Style;
                    var align = IsSet(cs._alignSelf.keyword) && cs._alignSelf.value != Align.Auto ? cs._alignSelf.value : alignItems;
                    float mLead = row ? it.m.l : it.m.t, mTrail = row ? it.m.r : it.m.b;
                    float cLead = row ? it.m.t : it.m.l, cTrail = row ? it.m.b : it.m.r;
                    float crossLen = it.cross;
                    if (align == Align.Stretch && !it.crossFixed)
                        crossLen = Math.Max(0, lineCross - cLead - cTrail);
                    crossLen = row ? ClampH(it.e, crossLen, ch) : ClampW(it.e, crossLen, cw);
                    float crossOff = align switch
                    {
                        Align.Center => (lineCross - crossLen - cLead - cTrail) / 2 + cLead,
                        Align.FlexEnd => lineCross - crossLen - cTrail,
                        _ => cLead,
                    };

                    float mainOff = reverse ? mainSize - pos - mLead - it.main : pos + mLead;
                    pos += mLead + it.main + mTrail + gap;

                    float x = row ? cx + mainOff : cx + crossPos + crossOff;
                    float y = row ? cy + crossPos + crossOff : cy + mainOff;
                    float w = row ? it.main : crossLen, h = row ? crossLen : it.main;

                    // relative offsets
                    float? l = Len(cs._left, cw), r = Len(cs._right, cw), t = Len(cs._top, ch), b = Len(cs._bottom, ch);
                    x += l ?? (r.HasValue ? -r.Value : 0);
                    y += t ?? (b.HasValue ? -b.Value : 0);
                    Arrange(it.e, x, y, w, h, changed);
                }
                crossPos += lineCross;
            }
        }
    }

    public partial class VisualElement
    {
        /// <summary>Size of the element's own content (text, image) for the layout pass; none for a plain element.</summary>
        internal virtual Vector2 MeasureContent(float width, float height) => default;
    }
}
