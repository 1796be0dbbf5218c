/*
 * Turns a string into closed polygon contours. AppendLines splits the text into lines, and each
 * line is measured and laid out by the font at an origin chosen by alignment. Each baseline sits
 * one line advance below the previous one, and all outlines go into a single SKPath. Build then
 * simplifies that path to merge overlaps and flattens it with the reused SkPathFlattener. Finally
 * it rescales the flattened points into a unit box with Y pointing up, returning the glyph count,
 * aspect and width in outline units.
 */
using SkiaSharp;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// 文字列を輪郭線 (<see cref="PathData"/>) に組み立てる。<br/>
    /// 出力は文字列が占める長方形に正規化した [0,1]・Y 上向き。返す aspect は幅÷高さ。<br/>
    /// 大きさと配置は呼び元の仕事。
    /// アラインメントは各行を原点に対して左揃え・中央・右揃えのどれで置くかを決める。
    /// </summary>
    public sealed class TextOutlineBuilder
    {
        /// <summary>
        /// Passed by in to Build and AppendLines. It holds spacing, alignment and curve detail for
        /// one build.
        /// </summary>
        public struct Layout
        {
            // 行送りの倍率 (フォントの行の高さに掛ける)。
            public float lineSpacing;
            // 字間の追加 (UnitsPerSize に掛ける。0 で詰めなし)。
            public float letterSpacing;
            // 0 = 左揃え, 2 = 右揃え, それ以外は中央。
            public int alignment;
            /// <summary>
            /// SkPathFlattener.SegmentsFor turns this into the segment count used when flattening
            /// curves.
            /// </summary>
            public float detail;
        }

        /// <summary>
        /// Outline units per font size. For example, a letterSpacing of 0.1 adds 10 units between
        /// glyphs.
        /// </summary>
        public const float UnitsPerSize = 100f;

        /// <summary>
        /// Bounds narrower or shorter than this count as empty, so Build returns 0.
        /// </summary>
        private const float DegenerateExtent = 0.001f;

        /// <summary>
        /// Reused across calls. EmitContours reads the bounds and points that the latest Flatten
        /// left behind.
        /// </summary>
        private readonly SkPathFlattener flattener = new SkPathFlattener();

        // 戻り値は組んだ字の数 (組めなければ 0 で、引数の PathData は空のまま)。<paramref name="aspect"/> は幅÷高さ (組めなければ 1)。
        // <paramref name="widthUnits"/> は長方形の幅を輪郭線の単位で出す。
        public int Build(string text, TextOutlineFont font, in Layout layout, PathData output, out float aspect, out float widthUnits)
        {
            aspect = 1f;
            widthUnits = 0f;
            // Cleared first, so every early return leaves output empty.
            output?.Clear();
            if (output == null || font == null || string.IsNullOrEmpty(text))
                return 0;

            var segments = SkPathFlattener.SegmentsFor(layout.detail);

            // 行ごとの図形を1つの経路に足してから、Simplify で重なりを整理する。
            int lines;
            using var combined = new SKPath();
            // The value kept in lines is the sum of glyph counts from AppendLine, not a count of
            // text lines.
            lines = AppendLines(text, font, layout, combined);
            if (lines <= 0)
                return 0;
            // When Simplify returns null, the unsimplified combined path is flattened instead.
            using (var simplified = combined.Simplify())
                flattener.Flatten(simplified ?? combined, segments, keepOpenContours: false);

            var width = flattener.MaxX - flattener.MinX;
            var height = flattener.MaxY - flattener.MinY;
            // For example, a string of only spaces has glyphs but no contours, so Build returns 0
            // with aspect still 1.
            if (flattener.ContourCount == 0 || width < DegenerateExtent || height < DegenerateExtent)
                return 0;

            // For example, bounds 300 wide and 100 high give an aspect of 3 and widthUnits of 300.
            aspect = width / height;
            widthUnits = width;
            EmitContours(output, width, height);
            return lines;
        }

        // 行分けは改行文字 ('\r' も付いていれば落とす) で行う。
        private int AppendLines(string text, TextOutlineFont font, in Layout layout, SKPath combined)
        {
            // Distance between baselines. For example, a LineHeight of 117 with lineSpacing 1.2
            // gives 140.4.
            float lineAdvance = font.LineHeight * layout.lineSpacing;
            float extra = layout.letterSpacing * UnitsPerSize;

            int lines = 0;
            int index = 0;
            int start = 0;
            // The <= test means text ending in "\n" yields one more empty line. Empty lines add no
            // glyphs but still advance index, so a blank line in the middle leaves a gap.
            while (start <= text.Length)
            {
                int end = text.IndexOf('\n', start);
                if (end < 0)
                    end = text.Length;

                int length = end - start;
                // Drops the '\r' of a "\r\n" ending; a '\r' elsewhere in the line is kept.
                if (length > 0 && text[start + length - 1] == '\r')
                    length--;

                var line = length > 0 ? text.Substring(start, length) : string.Empty;

                // Skia の座標は Y 下向きなので、行は下へ積む。
                lines += AppendLine(line, font, layout.alignment, extra, index * lineAdvance, combined);
                index++;
                // Moves past the newline. When end equals text.Length, start becomes Length + 1
                // and the loop ends.
                start = end + 1;
            }

            return lines;
        }

        private int AppendLine(string line, TextOutlineFont font, int alignment, float letterSpacing, float baselineY, SKPath combined)
        {
            if (line.Length == 0)
                return 0;

            int glyphs = font.Measure(line, out float advance);
            if (glyphs <= 0)
                return 0;

            // Spacing falls only between glyphs. For example, an advance of 200 with 3 glyphs and
            // spacing 10 gives 220.
            float lineWidth = advance + (glyphs - 1) * letterSpacing;
            float originX;
            // Alignment 0 starts the line at x=0, 2 ends it at x=0, and any other value centres it
            // on x=0.
            if (alignment == 0)
                originX = 0f;
            else if (alignment == 2)
                originX = -lineWidth;
            else
                originX = -lineWidth * 0.5f;

            font.AppendLine(line, originX, baselineY, letterSpacing, combined);
            return glyphs;
        }

        // [0,1] に正規化して吐く (長方形の左下が原点)。
        // Skia の Y は下向きなので、[0,1] へは (max − p) で入れて上向きに直す。
        private void EmitContours(PathData output, float width, float height)
        {
            // Width and height were already checked against DegenerateExtent, so neither is zero
            // here.
            float invWidth = 1f / width;
            float invHeight = 1f / height;
            float minX = flattener.MinX;
            float maxY = flattener.MaxY;
            var points = flattener.Points;

            for (int i = 0; i < flattener.ContourCount; i++)
            {
                int start = flattener.ContourStart(i);
                int length = flattener.ContourLength(i);
                var contour = new Vector2[length];
                for (int j = 0; j < length; j++)
                {
                    var p = points[start + j];
                    // For example, with minX 0, maxY 80, width 200 and height 100, the point (50,
                    // 80) maps to (0.25, 0) and (50, -20) maps to (0.25, 1).
                    contour[j] = new Vector2((p.x - minX) * invWidth, (maxY - p.y) * invHeight);
                }

                // Every contour is added as closed, matching keepOpenContours: false in Flatten.
                output.Add(contour, true);
            }
        }
    }
}
