/*
 * Builds UI Toolkit rows that pair a graph Port with a text label and turn the port's connection
 * counts into edge-triggered events. DynamicPort<T> creates a wrapper of type T and hands it the
 * port, then reports the first connection, the last disconnection, the first active connection and
 * the last inactive one. DynamicFxInput does the same for a single-connection fx-chain input
 * backed by an FxChainInput, and re-exposes that wrapper's streams. Each row stores its owner in
 * userData. Dispose releases subscriptions before disconnecting the port.
 */
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class DynamicPortWrapperTypeAttribute : Attribute
    {
        /// <summary>
        /// The wrapper type passed to the constructor; DynamicFxInput carries FxChainInput here,
        /// the wrapper it builds for itself.
        /// </summary>
        public Type WrapperType { get; }

        public DynamicPortWrapperTypeAttribute(Type wrapperType)
            => WrapperType = wrapperType;
    }

    /// <summary>
    /// Generic row whose wrapper comes from T's parameterless constructor; every subscription it
    /// makes is held in disposables until Dispose.
    /// </summary>
    public class DynamicPort<T> : IDisposable where T : IPortWrapper, new()
    {
        public Port Port => port;
        public VisualElement Row => row;
        public T Wrapper => wrapper;
        public string PortID => port?.PortID;
        /// <summary>
        /// False when the port is null, because a lifted comparison of a null count with 0 is
        /// false.
        /// </summary>
        public bool IsConnected => port?.Connections.Count > 0;

        public event Action<DynamicPort<T>> OnConnected;
        public event Action<DynamicPort<T>> OnDisconnected;
        public event Action<DynamicPort<T>> OnActivated;
        public event Action<DynamicPort<T>> OnDeactivated;

        private Port port;
        private VisualElement row;
        private Label label;
        private T wrapper;
        private CompositeDisposable disposables = new CompositeDisposable();

        public DynamicPort(string labelText, string portID, PortDirection direction = PortDirection.Input)
        {
            // The port is built with no wrapper and object as its data type, then handed to the
            // wrapper, whose Port setter may reset direction, data type and options to suit T.
            wrapper = new T();
            port = new Port(direction, null, typeof(object), portID);
            wrapper.Port = port;

            row = new VisualElement();
            // Output rows reverse the flex order so the port, added first, sits on the right; the
            // label margins below mirror that side.
            row.style.flexDirection = direction == PortDirection.Input ? FlexDirection.Row : FlexDirection.RowReverse;
            row.style.alignItems = Align.Center;
            row.style.marginTop = 2;
            row.style.marginBottom = 2;
            row.style.overflow = Overflow.Visible;
            // userData lets code that finds this row in the visual tree get back to the owning
            // object.
            row.userData = this;

            row.Add(port);

            label = new Label(labelText);
            label.style.marginLeft = direction == PortDirection.Input ? 4 : 0;
            label.style.marginRight = direction == PortDirection.Output ? 4 : 0;
            label.style.fontSize = 12;
            label.style.color = new UnityEngine.Color(0.8f, 0.8f, 0.8f);
            row.Add(label);

            port.AttachInlineField(row);

            // Pairwise pairs each count with the one before it, so only edges fire: 0→1 raises
            // OnConnected, 1→2 raises nothing, and 2→0 raises OnDisconnected. The first count seen
            // only seeds the pair.
            port.ConnectionCount
                .Pairwise()
                .Subscribe(pair =>
                {
                    if (pair.Previous == 0 && pair.Current > 0)
                    {
                        OnConnected?.Invoke(this);
                    }
                    else if (pair.Previous > 0 && pair.Current == 0)
                    {
                        OnDisconnected?.Invoke(this);
                    }
                })
                .AddTo(disposables);

            // The same edge detection, applied to the active-connection count and independent of
            // the plain connection events above.
            port.ActiveConnectionCount
                .Pairwise()
                .Subscribe(pair =>
                {
                    if (pair.Previous == 0 && pair.Current > 0)
                    {
                        OnActivated?.Invoke(this);
                    }
                    else if (pair.Previous > 0 && pair.Current == 0)
                    {
                        OnDeactivated?.Invoke(this);
                    }
                })
                .AddTo(disposables);
        }

        public void SetLabel(string text)
        {
            if (label != null)
                label.text = text;
        }

        public void Dispose()
        {
            // Handlers are dropped and subscriptions disposed before the port is disconnected, so
            // DisconnectAll cannot raise any of the four events on a half-disposed object.
            OnConnected = null;
            OnDisconnected = null;
            OnActivated = null;
            OnDeactivated = null;
            disposables?.Dispose();
            if (wrapper is IDisposable disposableWrapper)
                disposableWrapper.Dispose();
            port?.SetInlineField(null);
            port?.DisconnectAll();
        }
    }

    /// <summary>
    /// Non-generic fx-chain row: its port carries FxChainChangedData, accepts one connection, and
    /// uses the FxChainInput created here as its wrapper.
    /// </summary>
    [DynamicPortWrapperType(typeof(FxChainInput))]
    public class DynamicFxInput : IDisposable
    {
        public Port Port => port;
        public VisualElement Row => row;
        public string PortID => port?.PortID;
        public bool IsConnected => port?.Connections.Count > 0;

        public event Action<DynamicFxInput> OnConnected;
        public event Action<DynamicFxInput> OnDisconnected;

        private Port port;
        private VisualElement row;
        private Label label;
        private FxChainInput fxInput;
        private CompositeDisposable disposables = new CompositeDisposable();

        public DynamicFxInput(string labelText, string portID)
        {
            // FxChainInput + Port生成
            fxInput = new FxChainInput();
            port = new Port(PortDirection.Input, fxInput, typeof(FxChainChangedData), portID);
            port.MaxConnections = 1;
            // Handing the port back to the wrapper runs its setter, which adds options and
            // subscribes to the port's values.
            fxInput.Port = port;

            row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.marginTop = 2;
            row.style.marginBottom = 2;
            row.userData = this;

            row.Add(port);

            label = new Label(labelText);
            label.style.marginLeft = 4;
            label.style.fontSize = 12;
            label.style.color = new UnityEngine.Color(0.8f, 0.8f, 0.8f);
            row.Add(label);

            // 接続状態の監視
            port.ConnectionCount
                .Pairwise()
                .Subscribe(pair =>
                {
                    // Edge detection as in DynamicPort<T>: only moves into and out of zero
                    // connections raise an event.
                    if (pair.Previous == 0 && pair.Current > 0)
                    {
                        OnConnected?.Invoke(this);
                    }
                    else if (pair.Previous > 0 && pair.Current == 0)
                    {
                        OnDisconnected?.Invoke(this);
                    }
                })
                .AddTo(disposables);
        }

        // FxChainInputの公開プロパティを委譲
        public IObservable<List<IFxChainStep>> OnMaterialListAdd => fxInput.OnStepsAdd;
        /// <summary>
        /// These streams pass straight through to the FxChainInput, so a subscriber here sees the
        /// same add, remove, enable and disconnect emissions as one on the wrapper.
        /// </summary>
        public IObservable<List<IFxChainStep>> OnMaterialListRemove => fxInput.OnStepsRemove;
        public IObservable<bool> OnFxEnableChanged => fxInput.OnFxEnableChanged;
        public IObservable<Unit> OnDisconnect => fxInput.OnDisconnect;

        public void SetLabel(string text)
        {
            if (label != null)
                label.text = text;
        }

        public void SetPortID(string id)
        {
            // PortIDは初期化時に設定するもので、動的変更はPort再生成が必要
            _ = port;
        }

        public void Dispose()
        {
            // The wrapper is disposed before DisconnectAll, so its disconnect handling has already
            // been released and OnDisconnect does not fire while the row is torn down.
            disposables?.Dispose();
            fxInput?.Dispose();
            port?.DisconnectAll();
        }
    }
}
