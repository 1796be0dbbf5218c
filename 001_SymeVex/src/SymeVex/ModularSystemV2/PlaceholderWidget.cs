/*
 * Builds an inert tile for a widget that cannot be bound: a muted bordered body with the widget
 * name centered and a small status badge along the bottom. It takes no MIDI and registers no input
 * handlers.
 */
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    // Fallback for a widget type with no concrete panel control: a muted tile
    // badged "Unbound" (or "Missing") so it stays visible instead of vanishing.
    public class PlaceholderWidget : PanelWidget
    {
        public PlaceholderWidget(PanelWidgetData data, Module module, bool isMissing = false)
            : base(data, module)
        {
            Body.style.backgroundColor = data.offColor;
            Body.style.borderTopWidth = Body.style.borderBottomWidth = 1f;
            Body.style.borderLeftWidth = Body.style.borderRightWidth = 1f;
            Body.style.borderTopColor = Body.style.borderBottomColor = PanelTheme.TextMuted;
            Body.style.borderLeftColor = Body.style.borderRightColor = PanelTheme.TextMuted;

            // Stretched over the whole body and wrapping long names, with its color chosen against
            // offColor.
            var nameLabel = new Label(DisplayLabel);
            nameLabel.style.position = Position.Absolute;
            nameLabel.style.top = nameLabel.style.left = nameLabel.style.right = nameLabel.style.bottom = 0f;
            nameLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            nameLabel.style.whiteSpace = WhiteSpace.Normal;
            nameLabel.style.fontSize = LabelFontSize;
            nameLabel.style.color = ReadableTextColor(data.offColor);
            // Both labels ignore picking so pointer events go to Body rather than the text.
            nameLabel.pickingMode = PickingMode.Ignore;
            Body.Add(nameLabel);

            var badge = new Label(isMissing ? "Missing" : "Unbound");
            badge.style.position = Position.Absolute;
            badge.style.bottom = 2f;
            badge.style.left = badge.style.right = 0f;
            badge.style.unityTextAlign = TextAnchor.MiddleCenter;
            badge.style.fontSize = 9f;
            // Missing is drawn in red, Unbound in the muted theme color.
            badge.style.color = isMissing ? new Color(0.9f, 0.3f, 0.3f) : PanelTheme.TextMuted;
            badge.pickingMode = PickingMode.Ignore;
            Body.Add(badge);
        }

        /// <summary>
        /// With no endpoint to take a name from, the default label is the widget type string.
        /// </summary>
        protected override string DefaultLabel => Data.widgetType;

        public override bool AcceptsMidi => false;
    }
}
