/*
 * Shows a text endpoint's current string in a panel widget. A small muted title sits in the
 * top-left corner, and the value is centered and wrapped across the whole body. The text updates
 * on every emitted value, and the widget does not take MIDI input.
 */
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    public class LabelWidget : PanelWidget
    {
        readonly string defaultLabel;

        public LabelWidget(PanelWidgetData data, Module module, TextEndpoint endpoint) : base(data, module)
        {
            defaultLabel = endpoint.DisplayName;

            var titleLabel = new Label(DisplayLabel);
            titleLabel.style.position = Position.Absolute;
            titleLabel.style.top = 2;
            titleLabel.style.left = 6;
            titleLabel.style.fontSize = 9;
            titleLabel.style.color = PanelTheme.TextMuted;
            titleLabel.pickingMode = PickingMode.Ignore;
            Body.Add(titleLabel);

            // Anchored on all four sides, the value label fills the body behind the title, so long
            // text wraps within the full widget area.
            var valueLabel = new Label();
            valueLabel.style.position = Position.Absolute;
            valueLabel.style.top = 0;
            valueLabel.style.left = 0;
            valueLabel.style.right = 0;
            valueLabel.style.bottom = 0;
            valueLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            valueLabel.style.whiteSpace = WhiteSpace.Normal;
            valueLabel.style.fontSize = LabelFontSize;
            valueLabel.style.color = PanelTheme.TextPrimary;
            valueLabel.pickingMode = PickingMode.Ignore;
            Body.Add(valueLabel);

            // Each emitted string replaces the text directly, with no formatting applied.
            endpoint.Observe().Subscribe(text => valueLabel.text = text).AddTo(subscriptions);
        }

        protected override string DefaultLabel => defaultLabel;

        public override bool AcceptsMidi => false;
    }
}
