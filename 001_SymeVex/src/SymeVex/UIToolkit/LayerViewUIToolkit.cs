/*
 * Looks up the preview toggle, fit-mode button, crossfade toggle and content-reset button inside
 * the common view's window. It then replaces the placeholder reactive fields with properties and
 * click streams bound to those elements. The common view's Init must run first, because
 * Content.window is only set there.
 */
using System;
using SymeVex.Layer;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class LayerViewUIToolkit : MonoBehaviour, IUIToolkitInitializable
    {
        [SerializeField] public LayerViewCommonUIToolkit layerViewCommon;

        public Toggle PreviewToggleElement { get; private set; }
        public LayerButton FitModeButtonElement { get; private set; }
        public ImageToggle FadeLoopToggleElement { get; private set; }
        public LayerButton ContentResetButtonElement { get; private set; }

        public ReactiveProperty<bool> previewToggle = new ReactiveProperty<bool>();
        public ReactiveProperty<bool> fadeLoopToggle = new ReactiveProperty<bool>();
        public IObservable<Unit> contentResetButton = new Subject<Unit>();
        public IObservable<Unit> fitModeButton = new Subject<Unit>();

        public void Init()
        {
            var content = layerViewCommon.Content;
            PreviewToggleElement = content.window.Q<Toggle>("PreviewToggle");
            FitModeButtonElement = content.window.Q<LayerButton>("FitModeButton");

            // 子 Label を探して幅を広げる（中央表示）。
            var fitLabel = FitModeButtonElement.Q<Label>();
            // The label is made twice the button's width and shifted left by half, spanning from
            // -50% to 150%, which keeps longer text centred over the button.
            fitLabel.style.width = Length.Percent(200);
            fitLabel.style.marginLeft = Length.Percent(-50);

            FadeLoopToggleElement = content.window.Q<ImageToggle>("CrossfadeToggle");
            ContentResetButtonElement = content.window.Q<LayerButton>("ContentResetButton");

            // The default instances created at field initialisation are replaced here, so
            // presenters must subscribe after this point.
            previewToggle = PreviewToggleElement.ToReactiveProperty().AddTo(this);
            fadeLoopToggle = FadeLoopToggleElement.ToReactiveProperty().AddTo(this);

            contentResetButton = ContentResetButtonElement.OnClick;
            fitModeButton = FitModeButtonElement.OnClick;
        }
    }
}
