/*
 * Shows a texture endpoint as an image on a black body, with a small name badge in the top-left
 * corner. A scheduled callback polls the endpoint every 33 ms, about 30 times a second, rather
 * than subscribing to it.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    // Live thumbnail of a module's current texture output. Repaints the
    // image ~30fps and swaps textures as the source changes. A null
    // texture shows the widget's black backdrop.
    public class PreviewWidget : PanelWidget
    {
        private const long RepaintIntervalMs = 33L;
        private readonly string defaultLabel;

        public PreviewWidget(SymeVex.UIToolkit.PanelWidgetData data, Module module, SymeVex.UIToolkit.TextureEndpoint endpoint)
            : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;
            Body.style.backgroundColor = Color.black;
            // ScaleToFit keeps the aspect ratio, so the black body shows as bars around a
            // mismatched texture.
            var image = new Image { scaleMode = ScaleMode.ScaleToFit };
            image.style.position = Position.Absolute;
            image.style.top = image.style.right = image.style.bottom = image.style.left = 0f;
            image.pickingMode = PickingMode.Ignore;
            Body.Add(image);
            var badge = new Label(DisplayLabel);
            badge.style.position = Position.Absolute;
            badge.style.top = 2f;
            badge.style.left = 6f;
            badge.style.fontSize = 9f;
            badge.style.color = PanelTheme.TextMuted;
            badge.pickingMode = PickingMode.Ignore;
            Body.Add(badge);
            Body.schedule.Execute(() =>
            {
                var texture = endpoint.Value;
                // The image is reassigned only when the texture reference changes, but
                // MarkDirtyRepaint runs on every tick so new content drawn into the same texture
                // still appears.
                if (image.image != texture) image.image = texture;
                image.MarkDirtyRepaint();
            }).Every(RepaintIntervalMs);
        }

        protected override string DefaultLabel => defaultLabel;

        /// <summary>
        /// Display only, so it takes no MIDI.
        /// </summary>
        public override bool AcceptsMidi => false;
    }
}
