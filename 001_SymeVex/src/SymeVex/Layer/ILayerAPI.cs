/*
 * Per-layer control surface: each property has a setter plus a getter returning a ReactiveProperty
 * that callers can subscribe to for changes. GetOutputTexture exposes the rendered result the same
 * way, and TryRenderContent and TryStopRenderContent start or stop content on the layer and return
 * a bool.
 */
using SymeVex.Content;
using UniRx;
using UnityEngine;

namespace SymeVex.Layer
{
    /// <summary>
    /// ノードやアプリからレイヤーを操作する窓口。LayerAbstract が実装する。
    /// </summary>
    public interface ILayerAPI
    {
        string GetGUID();
        ReactiveProperty<string> GetLayerName();
        GameObject GetGameObject();
        bool GetIsLayerGroup();
        ReactiveProperty<RenderTexture> GetOutputTexture();
        Camera GetFxCamera();
        void SetOpacity(float value);
        ReactiveProperty<float> GetOpacity();
        void SetBlendMode(BlendMode value);
        ReactiveProperty<BlendMode> GetBlendMode();
        void SetPosition(Vector3 value);
        ReactiveProperty<Vector3> GetPosition();
        void SetRotation(Vector3 value);
        ReactiveProperty<Vector3> GetRotation();
        void SetScale(Vector2 value);
        ReactiveProperty<Vector2> GetScale();
        void SetRectMaskPadding(Vector4 value);
        ReactiveProperty<Vector4> GetRectMaskPadding();
        void SetRectMaskSoftness(Vector2Int value);
        ReactiveProperty<Vector2Int> GetRectMaskSoftness();
        bool TryRenderContent(PolymorphicContentData contentData);
        bool TryStopRenderContent();
    }
}
