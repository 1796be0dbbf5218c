/*
 * Abstracts where glyph outlines come from, so TextOutlineBuilder can measure and lay out a line
 * without knowing the source. SkiaOutlineFont reads outlines from an SKTypeface through a new
 * SKFont on every call. BakedOutlineFont parses the SVG path strings of a BundledGlyphOutlines
 * asset once, at construction, and rescales them. It then looks up each code point in a dictionary
 * and falls back to the asset's missing glyph.
 */
using System.Collections.Generic;
using SkiaSharp;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// 輪郭線を取る字形の元。<br/>
    /// 行の高さ・送り幅・輪郭線は <see cref="TextOutlineBuilder.UnitsPerSize"/> を字の大きさとした単位で出す。
    /// </summary>
    public abstract class TextOutlineFont
    {
        // 行の高さ。
        public abstract float LineHeight { get; }

        // 字の数を返し、送り幅の合計を advance に出す。
        public abstract int Measure(string line, out float advance);

        // 1行の輪郭線を原点 (originX, baselineY) から combined に足す。letterSpacing は字ごとに足す字間。
        public abstract void AppendLine(string line, float originX, float baselineY, float letterSpacing, SKPath combined);
    }

    // Skia の書体から輪郭線を取る。
    internal sealed class SkiaOutlineFont : TextOutlineFont
    {
        /// <summary>
        /// Typeface behind every SKFont this class creates.
        /// </summary>
        private readonly SKTypeface typeface;
        private readonly float lineHeight;

        public SkiaOutlineFont(SKTypeface typeface)
        {
            this.typeface = typeface;
            // The line height is read once here from the font's Spacing at size UnitsPerSize.
            using (var font = CreateFont())
                lineHeight = font.Spacing;
        }

        public override float LineHeight => lineHeight;

        private SKFont CreateFont()
        {
            // Size UnitsPerSize, horizontal scale 1 and no skew, so every measurement is in
            // outline units.
            return new SKFont(typeface, TextOutlineBuilder.UnitsPerSize, 1f, 0f);
        }

        public override int Measure(string line, out float advance)
        {
            using (var font = CreateFont())
            {
                // Sum of Skia's advances without letter spacing, which the builder adds between
                // glyphs.
                advance = font.MeasureText(line);
                return font.CountGlyphs(line);
            }
        }

        public override void AppendLine(string line, float originX, float baselineY, float letterSpacing, SKPath combined)
        {
            using (var font = CreateFont())
            {
                int count = font.CountGlyphs(line);
                if (count <= 0)
                    return;

                var positions = new SKPoint[count];
                // Positions follow Skia's own advances, starting at the given origin and baseline.
                font.GetGlyphPositions(line, positions, new SKPoint(originX, baselineY));
                if (letterSpacing != 0f)
                {
                    // Glyph i moves right by i × spacing. For example, spacing 10 gives offsets 0,
                    // 10 and 20, so the first glyph stays at the origin.
                    for (int i = 0; i < count; i++)
                        positions[i].X += i * letterSpacing;
                }

                // One path for the whole positioned line is appended to the shared path.
                using (var path = font.GetTextPath(line, positions))
                    combined.AddPath(path, SKPathAddMode.Append);
            }
        }
    }

    // 焼いた輪郭 (SVG パス) から輪郭線を取る。載っていない字は missing で受ける。
    internal sealed class BakedOutlineFont : TextOutlineFont
    {
        /// <summary>
        /// Glyph used for any code point that is not in the table.
        /// </summary>
        private readonly Glyph missing;
        private readonly float lineHeight;
        private readonly Dictionary<int, Glyph> glyphs = new Dictionary<int, Glyph>();

        public BakedOutlineFont(BundledGlyphOutlines source)
        {
            // Converts asset units to UnitsPerSize. For example, an asset size of 1000 gives a
            // scale of 0.1, and a non-positive size leaves a scale of 1.
            float scale = source.unitsPerSize > 0f ? TextOutlineBuilder.UnitsPerSize / source.unitsPerSize : 1f;
            lineHeight = source.lineHeight * scale;
            // If a code point appears twice, the later entry overwrites the earlier one.
            foreach (var baked in source.glyphs)
                glyphs[baked.codepoint] = ToGlyph(baked, scale, source.name);
            missing = ToGlyph(source.missing, scale, source.name);
        }

        public override float LineHeight => lineHeight;

        public override int Measure(string line, out float advance)
        {
            advance = 0f;
            int count = 0;
            // Steps over surrogate pairs, so each code point counts once. For example, "a😀" counts
            // 2 glyphs although its string length is 3.
            for (int i = 0; i < line.Length; i += CharCount(line, i))
            {
                // Unknown code points use the missing glyph's advance, so measuring matches
                // AppendLine.
                advance += Lookup(CodepointAt(line, i)).advance;
                count++;
            }
            return count;
        }

        public override void AppendLine(string line, float originX, float baselineY, float letterSpacing, SKPath combined)
        {
            float x = originX;
            for (int i = 0; i < line.Length; i += CharCount(line, i))
            {
                var glyph = Lookup(CodepointAt(line, i));
                // A glyph without a path, such as a space or unreadable data, draws nothing but
                // still advances x.
                if (glyph.path != null)
                    combined.AddPath(glyph.path, x, baselineY, SKPathAddMode.Append);
                // Spacing is added after every glyph. Only the next glyph's position uses it, so
                // the result matches the width the builder computes.
                x += glyph.advance + letterSpacing;
            }
        }

        private static int CharCount(string line, int index)
        {
            // IsSurrogatePair checks index and index + 1; a lone surrogate counts as one code
            // unit.
            return char.IsSurrogatePair(line, index) ? 2 : 1;
        }

        private static int CodepointAt(string line, int index)
        {
            // A lone surrogate is looked up by its own code unit value.
            return char.IsSurrogatePair(line, index) ? char.ConvertToUtf32(line[index], line[index + 1]) : line[index];
        }

        private Glyph Lookup(int codepoint)
        {
            return glyphs.TryGetValue(codepoint, out var glyph) ? glyph : missing;
        }

        private static Glyph ToGlyph(BundledGlyphOutlines.Glyph baked, float scale, string assetName)
        {
            SKPath path = null;
            if (!string.IsNullOrEmpty(baked.path))
            {
                // Returns null for data it cannot parse. The glyph then keeps its advance but has
                // no outline.
                path = SKPath.ParseSvgPathData(baked.path);
                if (path == null)
                {
                    // Reports the asset name and code point in hex.
                    Debug.LogError($"[Text3D] 焼いた輪郭を読めない: {assetName} U+{baked.codepoint:X4}（BundledFontBaker で焼き直す）");
                }
                else if (!Mathf.Approximately(scale, 1f))
                {
                    // Scaled only when the factor differs from 1, so assets already at
                    // UnitsPerSize skip the transform.
                    var matrix = SKMatrix.CreateScale(scale, scale);
                    path.Transform(matrix);
                }
            }

            // The advance is scaled even when the path is missing or could not be read.
            return new Glyph { advance = baked.advance * scale, path = path };
        }

        private struct Glyph
        {
            public float advance;
            public SKPath path;
        }
    }
}
