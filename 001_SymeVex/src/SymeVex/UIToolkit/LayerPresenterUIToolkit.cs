/*
 * Connects a layer's preview selection and fit mode to the preview toggle and buttons of
 * LayerViewUIToolkit. That view's Init replaces the toggle property and click streams, so it must
 * run before this one.
 */
using System;
using SymeVex.Layer;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class LayerPresenterUIToolkit : MonoBehaviour, IUIToolkitInitializable
    {
        [SerializeField] private Layer.Layer layer;
        [SerializeField] private LayerViewUIToolkit layerView;

        public void Init()
        {
            layer.isPreviewSelect.Subscribe(b => layerView.previewToggle.Value = b).AddTo(this);
            // The button text shows a short label for the current mode and updates whenever the
            // mode changes.
            layer.fitMode.Subscribe(mode => { layerView.FitModeButtonElement.Text = FitModeLabel(mode); }).AddTo(this);

            layerView.previewToggle.Subscribe(b => layer.isPreviewSelect.Value = b).AddTo(this);
            layerView.fitModeButton.Subscribe(_ => layer.CycleFitMode()).AddTo(this);
            layerView.contentResetButton.Subscribe(_ => layer.TryStopRenderContent()).AddTo(this);
        }

        /// <summary>
        /// Any mode other than Stretch, Fit or Fill is shown as "1:1".
        /// </summary>
        private static string FitModeLabel(Layer.Layer.FitMode mode) => mode switch
        {
            Layer.Layer.FitMode.Stretch => "STR",
            Layer.Layer.FitMode.Fit => "FIT",
            Layer.Layer.FitMode.Fill => "FILL",
            _ => "1:1"
        };
    }
}
