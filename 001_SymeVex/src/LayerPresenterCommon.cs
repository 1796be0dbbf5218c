/*
 * Binds a LayerAbstract's shared properties to a LayerViewCommon. Name, preview texture, opacity,
 * blend mode and aspect flow from layer to view, and opacity slider and blend dropdown changes
 * flow back. All subscriptions are made in Start and disposed with this component.
 */
using System;
using UniRx;
using UnityEngine;
using SymeVex.Layer;

public class LayerPresenterCommon : MonoBehaviour
{
    [SerializeField] private LayerAbstract layer;
    [SerializeField] private LayerViewCommon layerViewCommon;

    /// <summary>
    /// Virtual, so a subclass can add bindings. An override has to call base.Start to keep these
    /// ones.
    /// </summary>
    protected virtual void Start()
    {
        //  body  View
        layer.currentLayerName.AsObservable()
            .Subscribe(str =>
            {
                layerViewCommon.LayerNameText = str;

            }).AddTo(this);

        layer.OnRenderTextureChanged
            .Subscribe(rt =>
            {
                layerViewCommon.SetPreviewTexture(rt);
            })
            .AddTo(this);


        layer.currentOpacity.AsObservable()
            .Subscribe(value =>
            {
                layerViewCommon.OpacitySlider.value = value;

            }).AddTo(this);

        layer.currentBlendMode.AsObservable()
            .Subscribe(value =>
            {
                // Dropdown options are indexed by the blend mode's integer value, so their order
                // has to follow the enum's order.
                layerViewCommon.Dropdown.value = (int)value;

            }).AddTo(this);

        //  Resolution  body  View
        layer.OnResolutionXChanged.AsObservable()
            .Subscribe(value =>
            {
                // Both resolution streams ignore the emitted value and read the current X and Y
                // together, so a change on either axis uses the latest pair.
                layerViewCommon.SetAspect(layer.CurrentResolutionX, layer.CurrentResolutionY);

            }).AddTo(this);

        layer.OnResolutionYChanged.AsObservable()
            .Subscribe(value =>
            {
                layerViewCommon.SetAspect(layer.CurrentResolutionX, layer.CurrentResolutionY);

            }).AddTo(this);

        //  View  body
        layerViewCommon.OnOpacitySliderChanged
            .Subscribe(value =>
            {
                layer.currentOpacity.Value = value;

            }).AddTo(this);

        layerViewCommon.OnBlendModeChanged.
            Subscribe(value =>
            {
                layer.currentBlendMode.Value = value;

            }).AddTo(this);

    }
}
