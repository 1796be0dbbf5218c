/*
 * Builds a color-editing panel from a wrapping row of preset swatches above an HSV picker, and
 * reports each user edit through OnColorEdited. Swatch clicks and picker drags both end in that
 * one event. Code that sets the color through SetValueWithoutNotify raises a flag for the length
 * of the assignment, so the picker subscription stays silent then.
 */
using System;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    public class PanelColorEditor : VisualElement
    {
        /// <summary>
        /// The first eight are fixed colors and the last two come from the shared theme, so the row
        /// shows ten swatches.
        /// </summary>
        private static readonly Color[] PresetColors = new Color[]
        {
            Color.white,
            new Color(0.9f, 0.15f, 0.1f),
            new Color(0.15f, 0.8f, 0.15f),
            new Color(0.1f, 0.25f, 0.95f),
            new Color(0.85f, 0.85f, 0.1f),
            new Color(0.9f, 0.15f, 0.9f),
            new Color(0.15f, 0.85f, 0.85f),
            new Color(0.95f, 0.6f, 0.1f),
            PanelTheme.Accent,
            PanelTheme.SurfaceLight,
        };

        readonly SynapseColorPicker picker;
        bool applyingProgrammatic;

        public event Action<Color> OnColorEdited;

        public PanelColorEditor(bool showAlpha = false)
        {
            Add(BuildPresetRow());

            picker = new SynapseColorPicker
            {
                ShowModeDropdown = false,
                SliderMode = ColorSliderMode.HSV,
                ShowAlpha = showAlpha,
            };

            picker.OnColorChanged.Subscribe(color =>
            {
                // Drops any change the picker raises while SetValueWithoutNotify is assigning its
                // value, so callers that sync the editor from a model don't get their own value
                // echoed back.
                if (applyingProgrammatic) return;
                OnColorEdited?.Invoke(color);
            });

            Add(picker);
        }

        public Color Value => picker.Value;

        public void SetValueWithoutNotify(Color color)
        {
            // The flag is cleared right after the assignment, so only a callback raised during
            // that assignment is muted.
            applyingProgrammatic = true;
            picker.Value = color;
            applyingProgrammatic = false;
        }

        VisualElement BuildPresetRow()
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            // Wrapping lets the 24-pixel swatches flow onto further lines when the panel is
            // narrower than one row.
            row.style.flexWrap = Wrap.Wrap;
            row.style.marginBottom = 4f;

            foreach (var preset in PresetColors)
            {
                var color = preset;
                var swatch = new VisualElement();
                swatch.style.width = 24f;
                swatch.style.height = 24f;
                swatch.style.marginRight = 4f;
                swatch.style.marginBottom = 4f;
                swatch.style.backgroundColor = preset;
                swatch.style.borderLeftWidth = swatch.style.borderRightWidth = swatch.style.borderTopWidth = swatch.style.borderBottomWidth = 1f;
                swatch.style.borderLeftColor = swatch.style.borderRightColor = swatch.style.borderTopColor = swatch.style.borderBottomColor = PanelTheme.Border;

                swatch.RegisterCallback<PointerDownEvent>(_ =>
                {
                    // Setting the picker silently and then raising the event here gives listeners
                    // exactly one notification per click, not one from the picker plus one from
                    // the swatch.
                    SetValueWithoutNotify(color);
                    OnColorEdited?.Invoke(color);
                });

                row.Add(swatch);
            }

            return row;
        }
    }
}
