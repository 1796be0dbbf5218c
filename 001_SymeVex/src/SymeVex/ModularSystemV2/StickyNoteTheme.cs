/*
 * Holds the sticky note's size, opacity, font-size and colour constants, along with those of its
 * toolbar. Helpers sanitise values before they are used. Paper lookups wrap any integer onto the
 * five-entry palette. Each clamp helper first replaces NaN or infinite input with a default and
 * then bounds the value.
 */
using UnityEngine;

namespace SymeVex.ModularSystemV2 {

    // Fixed visual constants for the v2 sticky note.
    internal static class StickyNoteTheme {

        public const float DefaultWidth = 220f;
        public const float DefaultHeight = 140f;
        public const float MinWidth = 120f;
        public const float MinHeight = 70f;
        public const int BodyFontSize = 13;

        public const float DefaultOpacity = 1f;
        public const float MinOpacity = 0.1f;
        /// <summary>
        /// These steps lie inside MinOpacity..1, so ClampOpacity returns them unchanged.
        /// </summary>
        public static readonly float[] OpacitySteps = { 1f, 0.6f, 0.25f };

        public static readonly float[] FontSizeSteps = {
            13f, 20f, 32f
        };
        public const float MinFontSize = 8f;
        public const float MaxFontSize = 96f;

        // Toolbar shown above the note.
        public const float ToolbarHeight = 24f;
        public const float ToolbarGap = 4f;

        public static readonly Color ToolbarBack = new Color(0.11f, 0.11f, 0.13f, 0.94f);
        public static readonly Color ToolbarInk = new Color(0.92f, 0.92f, 0.94f);
        public static readonly Color ToolbarSeparator = new Color(1f, 1f, 1f, 0.18f);
        public static readonly Color StepSelected = new Color(1f, 1f, 1f, 0.95f);
        public static readonly Color StepIdle = new Color(1f, 1f, 1f, 0f);

        // index: 0 yellow, 1 pink, 2 green, 3 blue, 4 purple. Callers should
        // always normalize the index.
        public static readonly Color[] Papers = {
            new Color(0.96f, 0.85f, 0.42f),
            new Color(0.96f, 0.66f, 0.72f),
            new Color(0.67f, 0.86f, 0.55f),
            new Color(0.57f, 0.79f, 0.94f),
            new Color(0.79f, 0.69f, 0.93f)
        };

        public static readonly Color Ink = new Color(0.13f, 0.12f, 0.09f);
        public static readonly Color InkMuted = new Color(0.13f, 0.12f, 0.09f, 0.42f);

        public static int NormalizeIndex(int index) {
            int count = Papers.Length;
            // C# % keeps the sign of the dividend, so the extra + count handles negatives: -1
            // gives (-1 + 5) % 5 = 4, purple, and 7 gives 2, green.
            return (index % count + count) % count;
        }

        public static Color Paper(int index) {
            return Papers[NormalizeIndex(index)];
        }

        /// <summary>
        /// Color is a struct, so setting alpha changes only the returned copy and leaves the Papers
        /// entry intact.
        /// </summary>
        public static Color Paper(int index, float opacity) {
            var color = Paper(index);
            color.a = ClampOpacity(opacity);
            return color;
        }

        /// <summary>
        /// Non-finite input falls back to fully opaque; otherwise 0 becomes 0.1, so a note never
        /// turns fully transparent.
        /// </summary>
        public static float ClampOpacity(float opacity) {
            if (float.IsNaN(opacity) || float.IsInfinity(opacity)) {
                return DefaultOpacity;
            }
            return Mathf.Clamp(opacity, MinOpacity, 1f);
        }

        public static float ClampFontSize(float fontSize) {
            if (float.IsNaN(fontSize) || float.IsInfinity(fontSize)) {
                // The integer BodyFontSize is widened to float here, and finite sizes are bounded
                // to 8..96.
                return BodyFontSize;
            }
            return Mathf.Clamp(fontSize, MinFontSize, MaxFontSize);
        }

        /// <summary>
        /// Each axis is checked separately and only a minimum applies: (50, 300) becomes (120,
        /// 300), and a NaN width becomes 220.
        /// </summary>
        public static Vector2 ClampSize(Vector2 size) {
            var width = !float.IsNaN(size.x) && !float.IsInfinity(size.x)
                ? Mathf.Max(MinWidth, size.x)
                : DefaultWidth;
            var height = !float.IsNaN(size.y) && !float.IsInfinity(size.y)
                ? Mathf.Max(MinHeight, size.y)
                : DefaultHeight;
            return new Vector2(width, height);
        }
    }
}
