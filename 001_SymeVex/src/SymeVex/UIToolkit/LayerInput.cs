/*
 * Adapts a layer-reference input port into a reactive LayerRef value and a reactive connected
 * flag. Assigning Port limits the port to one connection and subscribes to it. Each incoming value
 * is converted with ToLayerRef and force-pushed, and the connected flag follows whether the active
 * connection count is above zero. Dispose ends both subscriptions.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.ModularSystemV2;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Layer参照の入力Wrapper。LayerRef を受け取り、ReactiveProperty 化して公開する。
    /// 入力型は LayerRef / string / int / float / double。
    /// </summary>
    public class LayerInput : IPortWrapper, ITypeConverter
    {
        Port port;
        /// <summary>
        /// Starts as LayerRef.None, so Value is defined before anything connects.
        /// </summary>
        readonly ReactiveProperty<LayerRef> cachedValue = new ReactiveProperty<LayerRef>(LayerRef.None);
        readonly ReactiveProperty<bool> connected = new ReactiveProperty<bool>(false);
        readonly CompositeDisposable disposables = new CompositeDisposable();

        public Port Port
        {
            get => port;
            set
            {
                port = value;
                if (port != null)
                {
                    port.Direction = PortDirection.Input;
                    port.Wrapper = this;
                    port.DataType = typeof(LayerRef);
                    port.Options = new[] { "layer-input" };
                    // Only one source may connect, so the value always comes from a single
                    // upstream.
                    port.MaxConnections = 1;
                }
                Initialize();
            }
        }

        public bool HasInlineField => false;

        public IObservable<LayerRef> OnLayerChanged => cachedValue;
        public IReadOnlyReactiveProperty<bool> Connected => connected;
        public LayerRef Value => cachedValue.Value;

        public VisualElement CreateInlineField() => null;

        void Initialize()
        {
            if (Port == null) return;

            Port.OnValueChanged
                .Subscribe(obj => cachedValue.SetValueAndForceNotify(ToLayerRef(obj)))
                .AddTo(disposables);

            // Goes true when the count rises from 0 to 1 and false when it drops back to 0.
            Port.ActiveConnectionCount
                .Subscribe(count => connected.Value = count > 0)
                .AddTo(disposables);
        }

        public bool CanConvertFrom(Type sourceType)
        {
            return sourceType == typeof(LayerRef) ||
                   sourceType == typeof(string) ||
                   sourceType == typeof(int) ||
                   sourceType == typeof(float) ||
                   sourceType == typeof(double);
        }

        public object Convert(object value) => ToLayerRef(value);

        /// <summary>
        /// Strings are read as GUIDs and numbers as indices. Floating values are rounded to the
        /// nearest index, so 2.6 gives 3. Null and any other type give LayerRef.None.
        /// </summary>
        static LayerRef ToLayerRef(object obj)
        {
            if (obj is LayerRef r) return r;
            if (obj is string s) return LayerRef.FromGuid(s);
            if (obj is int i) return LayerRef.FromIndex(i);
            if (obj is float f) return LayerRef.FromIndex(Mathf.RoundToInt(f));
            if (obj is double d) return LayerRef.FromIndex((int)Math.Round(d));
            return LayerRef.None;
        }

        public void Dispose() => disposables?.Dispose();
    }
}
