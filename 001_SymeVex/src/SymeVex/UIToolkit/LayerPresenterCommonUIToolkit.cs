/*
 * Keeps a layer's model and its common window view in sync in both directions. Model values such
 * as name, opacity, blend mode, render texture and resolution-derived aspect ratio are pushed into
 * the view, and the view's name, opacity and blend mode are written back to the model. If the
 * window content holds a LayerPropertiesPanel, its fields are bound two-way to the canvas
 * transform and rect-mask values. Init reads reactive properties and content that
 * LayerViewCommonUIToolkit.Init assigns, so that view must be initialised first.
 */
using System;
using SymeVex.Layer;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class LayerPresenterCommonUIToolkit : MonoBehaviour, IUIToolkitInitializable
    {
        [SerializeField] private LayerAbstract layer;
        [SerializeField] private LayerViewCommonUIToolkit layerViewCommon;

        public void Init()
        {
            // Subscribing to a ReactiveProperty emits its current value at once, so the view
            // starts out showing the model's name, opacity and blend mode.
            layer.currentLayerName.AsObservable().Subscribe(str => layerViewCommon.layerName.Value = str).AddTo(this);

            layer.OnRenderTextureChanged
                .Subscribe(rt => layerViewCommon.aspectRatioRenderTexture.Texture = rt)
                .AddTo(this);

            layer.currentOpacity.AsObservable()
                .Subscribe(value => layerViewCommon.opacity.Value = value)
                .AddTo(this);

            layer.currentBlendMode.AsObservable()
                .Subscribe(value => layerViewCommon.blendMode.Value = value)
                .AddTo(this);

            // The emitted value is ignored and the ratio is rebuilt from both current resolutions,
            // e.g. 1920 / 1080 gives about 1.778. A height of zero or less leaves the previous
            // ratio in place instead of dividing by it.
            layer.OnResolutionXChanged.AsObservable().Subscribe(value =>
            {
                if (layer.CurrentResolutionY <= 0) return;

                layerViewCommon.aspectRatio.Value = (float)layer.CurrentResolutionX / layer.CurrentResolutionY;
            }).AddTo(this);

            // Same calculation as the width handler, so a change to either dimension refreshes the
            // ratio.
            layer.OnResolutionYChanged.AsObservable().Subscribe(value =>
            {
                if (layer.CurrentResolutionY <= 0) return;

                layerViewCommon.aspectRatio.Value = (float)layer.CurrentResolutionX / layer.CurrentResolutionY;
            }).AddTo(this);

            // These view-to-model links are made after the model-to-view ones. By then the view
            // already holds the model's values, so the immediate emission writes back an equal
            // value and ReactiveProperty does not re-emit it. Swapping the order would let the
            // view's initial values overwrite the model.
            layerViewCommon.layerName.Subscribe(value => { layer.currentLayerName.Value = value; }).AddTo(this);
            layerViewCommon.opacity.Subscribe(value => { layer.currentOpacity.Value = value; }).AddTo(this);
            layerViewCommon.blendMode.Subscribe(value => { layer.currentBlendMode.Value = value; }).AddTo(this);

            // Properties パネルの ReactiveProperty を subscribe（Window Content 下を探索）
            var content = layerViewCommon.Content.visualElement;
            // Looked up under the window's content element; if no panel exists, none of the
            // transform or mask fields are bound.
            var propertiesPanel = content.Q<LayerPropertiesPanel>();

            if (propertiesPanel != null)
            {
                // SetValueWithoutNotify updates the field without raising its change callback, so
                // model updates do not loop back through the callbacks registered below. Each
                // missing field is skipped by the null-conditional.
                layer.currentCanvasPos.Subscribe(v =>
                {
                    propertiesPanel.PosX?.SetValueWithoutNotify(v.x);
                    propertiesPanel.PosY?.SetValueWithoutNotify(v.y);
                    propertiesPanel.PosZ?.SetValueWithoutNotify(v.z);
                }).AddTo(this);

                layer.currentCanvasRot.Subscribe(v =>
                {
                    propertiesPanel.RotX?.SetValueWithoutNotify(v.x);
                    propertiesPanel.RotY?.SetValueWithoutNotify(v.y);
                    propertiesPanel.RotZ?.SetValueWithoutNotify(v.z);
                }).AddTo(this);

                layer.currentCanvasScale.Subscribe(v =>
                {
                    propertiesPanel.ScaleX?.SetValueWithoutNotify(v.x);
                    propertiesPanel.ScaleY?.SetValueWithoutNotify(v.y);
                }).AddTo(this);

                // The padding vector is stored as x = left, y = bottom, z = right, w = top. The
                // callbacks below must keep the same mapping.
                layer.currentRectMaskPadding.Subscribe(v =>
                {
                    propertiesPanel.Left?.SetValueWithoutNotify(v.x);
                    propertiesPanel.Right?.SetValueWithoutNotify(v.z);
                    propertiesPanel.Top?.SetValueWithoutNotify(v.w);
                    propertiesPanel.Bottom?.SetValueWithoutNotify(v.y);
                }).AddTo(this);

                layer.currentRectMaskSoftness.Subscribe(v =>
                {
                    propertiesPanel.SoftX?.SetValueWithoutNotify(v.x);
                    propertiesPanel.SoftY?.SetValueWithoutNotify(v.y);
                }).AddTo(this);

                // Each field callback replaces one component and keeps the rest from the model's
                // current value, e.g. editing PosY to 5 with position (1, 2, 3) stores (1, 5, 3).
                propertiesPanel.PosX?.RegisterValueChangedCallback(evt =>
                {
                    var cur = layer.currentCanvasPos.Value;
                    layer.currentCanvasPos.Value = new Vector3(evt.newValue, cur.y, cur.z);
                });
                propertiesPanel.PosY?.RegisterValueChangedCallback(evt =>
                {
                    var cur = layer.currentCanvasPos.Value;
                    layer.currentCanvasPos.Value = new Vector3(cur.x, evt.newValue, cur.z);
                });
                propertiesPanel.PosZ?.RegisterValueChangedCallback(evt =>
                {
                    var cur = layer.currentCanvasPos.Value;
                    layer.currentCanvasPos.Value = new Vector3(cur.x, cur.y, evt.newValue);
                });
                propertiesPanel.RotX?.RegisterValueChangedCallback(evt =>
                {
                    var cur = layer.currentCanvasRot.Value;
                    layer.currentCanvasRot.Value = new Vector3(evt.newValue, cur.y, cur.z);
                });
                propertiesPanel.RotY?.RegisterValueChangedCallback(evt =>
                {
                    var cur = layer.currentCanvasRot.Value;
                    layer.currentCanvasRot.Value = new Vector3(cur.x, evt.newValue, cur.z);
                });
                propertiesPanel.RotZ?.RegisterValueChangedCallback(evt =>
                {
                    var cur = layer.currentCanvasRot.Value;
                    layer.currentCanvasRot.Value = new Vector3(cur.x, cur.y, evt.newValue);
                });
                propertiesPanel.ScaleX?.RegisterValueChangedCallback(evt =>
                {
                    var cur = layer.currentCanvasScale.Value;
                    layer.currentCanvasScale.Value = new Vector2(evt.newValue, cur.y);
                });
                propertiesPanel.ScaleY?.RegisterValueChangedCallback(evt =>
                {
                    var cur = layer.currentCanvasScale.Value;
                    layer.currentCanvasScale.Value = new Vector2(cur.x, evt.newValue);
                });
                propertiesPanel.Left?.RegisterValueChangedCallback(evt =>
                {
                    var cur = layer.currentRectMaskPadding.Value;
                    layer.currentRectMaskPadding.Value = new Vector4(evt.newValue, cur.y, cur.z, cur.w);
                });
                propertiesPanel.Right?.RegisterValueChangedCallback(evt =>
                {
                    var cur = layer.currentRectMaskPadding.Value;
                    layer.currentRectMaskPadding.Value = new Vector4(cur.x, cur.y, evt.newValue, cur.w);
                });
                propertiesPanel.Top?.RegisterValueChangedCallback(evt =>
                {
                    var cur = layer.currentRectMaskPadding.Value;
                    layer.currentRectMaskPadding.Value = new Vector4(cur.x, cur.y, cur.z, evt.newValue);
                });
                propertiesPanel.Bottom?.RegisterValueChangedCallback(evt =>
                {
                    var cur = layer.currentRectMaskPadding.Value;
                    layer.currentRectMaskPadding.Value = new Vector4(cur.x, evt.newValue, cur.z, cur.w);
                });
                propertiesPanel.SoftX?.RegisterValueChangedCallback(evt =>
                {
                    var cur = layer.currentRectMaskSoftness.Value;
                    // Softness is stored as integers, so the float field value is rounded, e.g.
                    // 2.6 becomes 3.
                    layer.currentRectMaskSoftness.Value = new Vector2Int(Mathf.RoundToInt(evt.newValue), cur.y);
                });
                propertiesPanel.SoftY?.RegisterValueChangedCallback(evt =>
                {
                    var cur = layer.currentRectMaskSoftness.Value;
                    layer.currentRectMaskSoftness.Value = new Vector2Int(cur.x, Mathf.RoundToInt(evt.newValue));
                });
            }
        }
    }
}
