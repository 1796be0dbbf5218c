/*
 * Binds a Layer to its LayerView in both directions. Preview selection and fit mode drive the
 * toggles, toggle changes write back, and the reset button stops the layer's rendered content.
 */
using System;
using UniRx;
using UnityEngine;
using SymeVex.Layer;

public class LayerPresenter : MonoBehaviour
{
    [SerializeField] private Layer layer;
    [SerializeField] private LayerView layerView;

    void Start()
    {
        //  body  View
        layer.isPreviewSelect
            .Subscribe(b =>
            {
                layerView.PreviewToggle.isOn = b;

            }).AddTo(this);

        layer.fitMode
            .Subscribe(mode =>
                {
                    layerView.strechToggle.isOn =
                        mode == Layer.FitMode.Stretch;
                })
            .AddTo(this);

        //  View  body
        layerView.OnPreviewToggleChanged
            .Subscribe(b =>
            {
                  layer.isPreviewSelect.Value = b;

            }).AddTo(this);

        layerView.OnStrechToggleChanged.Subscribe(b =>
        {
            // Skips the write when the toggle already agrees with fitMode (for example, off while
            // the mode is Fit). Otherwise on selects Stretch and off selects Fit.
            if (b == (layer.fitMode.Value == Layer.FitMode.Stretch))
                return;

            layer.fitMode.Value = b
            ? Layer.FitMode.Stretch
            : Layer.FitMode.Fit;

        }).AddTo(this);

        layerView.contentResetButton.onButtonAction.AsObservable().Subscribe(_ =>
        {
            layer.TryStopRenderContent();

        }).AddTo(this);

    }

}
