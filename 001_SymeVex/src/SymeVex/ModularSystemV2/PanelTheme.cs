/*
 * Holds the shared dark palette and spacing values for these panels, plus two helpers that recolor
 * parts of built-in UI Toolkit fields. PanelColorEditor uses Accent, SurfaceLight and Border from
 * it.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    internal static class PanelTheme
    {
        public static readonly Color Background     = new Color(0.082f, 0.082f, 0.082f);
        public static readonly Color Surface        = new Color(0.11f, 0.11f, 0.11f);
        public static readonly Color SurfaceLight   = new Color(0.15f, 0.15f, 0.15f);
        public static readonly Color SurfaceHover   = new Color(0.20f, 0.20f, 0.20f);
        public static readonly Color Accent         = new Color(0.8f, 0.2f, 0.5f);
        public static readonly Color AccentHover    = new Color(0.9f, 0.3f, 0.6f);
        public static readonly Color TextPrimary    = new Color(0.9f, 0.9f, 0.9f);
        public static readonly Color TextSecondary  = new Color(0.6f, 0.6f, 0.6f);
        public static readonly Color TextMuted      = new Color(0.4f, 0.4f, 0.4f);
        public static readonly Color Border         = new Color(0.2f, 0.2f, 0.2f);
        /// <summary>
        /// Black at 0.7 alpha, so content behind it stays faintly visible.
        /// </summary>
        public static readonly Color Overlay        = new Color(0f, 0f, 0f, 0.7f);

        /// <summary>
        /// Lengths are given as floats, which UI Toolkit styles read as pixels.
        /// </summary>
        public const float BorderRadius = 6f;
        public const float BorderRadiusSmall = 4f;
        public const float Spacing = 8f;
        public const float SpacingLarge = 16f;

        public static void StyleFieldLabel<T>(BaseField<T> field)
        {
            field.labelElement.style.color = TextPrimary;
        }

        public static void StyleTextInput(TextField field)
        {
            // Looks up the inner input element by its UI Toolkit name; if no child has that name,
            // the field is left unstyled.
            var input = field.Q("unity-text-input");
            if (input != null)
            {
                input.style.backgroundColor = Background;
                input.style.color = TextPrimary;
            }
        }
    }
}
