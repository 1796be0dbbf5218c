/*
 * Embeds a module's own control UI in a panel widget below a small title and stretches it to fill
 * the remaining height. When the module supplies no control UI, a centered placeholder text takes
 * its place. The widget ignores MIDI.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    public class NodeViewWidget : PanelWidget
    {
        public NodeViewWidget(PanelWidgetData data, Module module) : base(data, module)
        {
            Body.style.flexDirection = FlexDirection.Column;
            Body.style.paddingLeft = Body.style.paddingRight = 4;
            Body.style.paddingTop = Body.style.paddingBottom = 4;

            var titleLabel = new Label(DisplayLabel);
            titleLabel.style.fontSize = 9;
            titleLabel.style.color = PanelTheme.TextMuted;
            titleLabel.style.marginBottom = 2;
            titleLabel.style.flexShrink = 0;
            titleLabel.pickingMode = PickingMode.Ignore;
            Body.Add(titleLabel);

            var controlUI = module.CreateControlUI();
            // Returning early leaves the placeholder as the only content under the title.
            if (controlUI == null)
            {
                var fallbackLabel = new Label("No control UI");
                fallbackLabel.style.flexGrow = 1;
                fallbackLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
                fallbackLabel.style.fontSize = 11;
                fallbackLabel.style.color = PanelTheme.TextMuted;
                Body.Add(fallbackLabel);
                return;
            }
            controlUI.style.flexGrow = 1;
            Body.Add(controlUI);
        }

        /// <summary>
        /// The label falls back to the literal "Node" when no module is bound.
        /// </summary>
        protected override string DefaultLabel => BoundModule != null ? BoundModule.DisplayTitle : "Node";

        public override bool AcceptsMidi => false;
    }
}
