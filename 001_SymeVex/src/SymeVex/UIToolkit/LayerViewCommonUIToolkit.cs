/*
 * Opens the layer's window through UIManager and exposes its content together with reactive
 * properties for its title, blend dropdown, opacity slider and aspect-ratio texture. Presenters
 * subscribe to these only after Init has replaced the fields. When the window is destroyed, the
 * layer's game object is destroyed too.
 */
using System;
using SymeVex.Layer;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Pairs the opened window with the root visual element returned alongside it.
    /// </summary>
    public class ViewContent
    {
        public Window window;
        public VisualElement visualElement;
    }

    // 各エレメントのアクセスと初期化
    // レイヤー見た目全体に登録するミドルウェア的な役割のスクリプト
    public class LayerViewCommonUIToolkit : MonoBehaviour, IUIToolkitInitializable
    {
        [SerializeField] private LayerAbstract layerAbstract;

        [SerializeField] private VisualTreeAsset layer;

        public ViewContent Content = new ViewContent();

        public OpacitySlider OpacitySlider { get; private set; }

        public LayerDropdown BlendDropdown { get; private set; }

        [Header("ReactiveProperty")] public ReactiveProperty<string> layerName;
        public ReactiveProperty<BlendMode> blendMode;
        public ReactiveProperty<float> opacity;
        public ReactiveProperty<float> aspectRatio;
        public AspectRatioRenderTexture aspectRatioRenderTexture;

        public void Init()
        {
            // The window is titled with the layer's current name and is given the layer's guid.
            var window = UIManager.instance.ShowWindow(layer, layerAbstract.currentLayerName.Value,
                new Vector2(100, 100), new Vector2(400, 300), layerAbstract.CurrentGuid, true, true, false, this);

            Content.window = window.Item1;
            Content.visualElement = window.Item2;
            OpacitySlider = Content.window.Q<OpacitySlider>("OpacitySlider");
            BlendDropdown = Content.window.Q<LayerDropdown>("BlendDropdown");

            // These assignments replace any previously held property instances, so subscriptions
            // made before Init would be attached to discarded objects.
            layerName = Content.window.Title;
            blendMode = BlendDropdown.Dropdown.ToEnumReactiveProperty<BlendMode>().AddTo(this);
            opacity = OpacitySlider.ToReactiveProperty().AddTo(this);
            aspectRatioRenderTexture = Content.window.Q<AspectRatioRenderTexture>("AspectRatioRenderTexture");
            aspectRatio = aspectRatioRenderTexture.ToReactiveProperty().AddTo(this);

            // プレビュー枠に「自分がどのレイヤーか」の guid スタンプと右クリック（送信元）を付ける。
            var preview = Content.window.Q<VisualElement>("Preview");
            if (preview != null)
            {
                // Stamps the preview element with the layer's guid. Pressing mouse button 1, the
                // right button in UI Toolkit, on the preview requests that the layer's folder be
                // revealed.
                LayerDropTarget.Mark(preview, layerAbstract.CurrentGuid);
                preview.RegisterCallback<PointerDownEvent>(evt =>
                {
                    if (evt.button == 1) LayerRevealBus.RequestRevealFolder(layerAbstract.CurrentGuid);
                });
            }


            window.Item1.OnDestroyAsObservable()
                .Subscribe(_ =>
                {
                    // The null check also holds when the layer object has already been destroyed,
                    // since Unity objects compare equal to null after destruction.
                    if (layerAbstract != null)
                        Destroy(layerAbstract.gameObject);
                })
                .AddTo(this);
        }
    }
}
