using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystem
{
    // Port contracts of the V1 modules. An input port looks the interfaces up on the output end
    // of a connection (point0) with TryGetComponent and subscribes to the stream it finds.

    public interface IOutputFloat { IObservable<float> OnFloatChanged { get; } }
    public interface IOutputInt { IObservable<int> OnIntChanged { get; } }
    public interface IOutputBool { IObservable<bool> OnBoolChanged { get; } }
    public interface IOutputColor { IObservable<Color> OnColorChanged { get; } }
    public interface IOutputVector4 { IObservable<Vector4> OnVector4Changed { get; } }
    public interface IOutputTrigger { IObservable<Unit> OnTriggerChanged { get; } }
    public interface IOutputRenderTexture { IObservable<RenderTexture> OnRenderTextureChanged { get; } }

    public interface IInputFloat { IObservable<float> OnFloatChanged { get; } }
    public interface IInputInt { IObservable<int> OnIntChanged { get; } }
    public interface IInputBool { IObservable<bool> OnBoolChanged { get; } }
    public interface IInputColor { IObservable<Color> OnColorChanged { get; } }
    public interface IInputVector4 { IObservable<Vector4> OnVector4Changed { get; } }
    public interface IInputTrigger { IObservable<Unit> OnTriggerChanged { get; } }
    public interface IInputRenderTexture { IObservable<RenderTexture> OnRenderTextureChanged { get; } }

    /// <summary>
    /// An FX chain's materials: additions, removals and the enable flag; the output also holds
    /// the current list.
    /// </summary>
    public interface IInputMaterialListChanged
    {
        IObservable<List<Material>> OnMaterialListAdd { get; }
        IObservable<List<Material>> OnMaterialListRemove { get; }
        IObservable<bool> OnFxEnableChanged { get; }
    }

    public interface IOutputMaterialListChanged
    {
        IObservable<List<Material>> OnMaterialListAdd { get; }
        IObservable<List<Material>> OnMaterialListRemove { get; }
        IObservable<bool> OnFxEnableChanged { get; }
        List<Material> Materials { get; }
    }

    /// <summary>
    /// An input that tells its module when its connection goes away.
    /// </summary>
    public interface INoticeInputDisconnect { IObservable<Unit> OnDisconnect { get; } }
}
