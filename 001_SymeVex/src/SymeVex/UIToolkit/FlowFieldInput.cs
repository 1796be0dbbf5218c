/*
 * Wraps a single-connection input port that carries FlowField values. The Port setter clears
 * earlier subscriptions, then mirrors port values into a cached ReactiveProperty and writes cache
 * changes back to the port. When active connections drop from some to none, the cache is set to
 * null and then OnDisconnect fires.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

using SymeVex.ModularSystemV2;

namespace SymeVex.UIToolkit
{
    public class FlowFieldInput : IPortWrapper, ITypeConverter, IDisposable
    {
        private readonly ReactiveProperty<FlowField> cachedValue = new ReactiveProperty<FlowField>();
        public IObservable<FlowField> OnFlowFieldChanged => cachedValue;
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public bool HasInlineField => false;
        public VisualElement CreateInlineField() => null;

        private Port port;
        private readonly Subject<Unit> disconnectSubject = new Subject<Unit>();
        public IObservable<Unit> OnDisconnect => disconnectSubject;

        public FlowField Value
        {
            get => cachedValue.Value;
            set => cachedValue.Value = value;
        }

        public Port Port
        {
            get => port;
            set
            {
                // Clear disposes the previous port's subscriptions but keeps the composite usable,
                // so reassigning Port, or setting it to null, leaves only the new port's links.
                disposables.Clear();
                port = value;
                if (port == null)
                {
                    return;
                }
                port.Direction = PortDirection.Input;
                port.Wrapper = this;
                port.DataType = typeof(FlowField);
                port.MaxConnections = 1;

                // Values that are not a FlowField become null through the as cast and are still
                // forced into the cache.
                port.OnValueChanged
                    .Select(v => v as FlowField)
                    .Subscribe(v => cachedValue.SetValueAndForceNotify(v))
                    .AddTo(disposables);

                cachedValue.Subscribe(v => { port.Value.Value = v; }).AddTo(disposables);

                // Only the drop from one or more to zero passes the filter; 2→1 or 0→1 do nothing.
                port.ActiveConnectionCount
                    .Pairwise()
                    .Where(pair => pair.Previous > 0 && pair.Current == 0)
                    .Subscribe(_ =>
                    {
                        cachedValue.SetValueAndForceNotify(null);
                        disconnectSubject.OnNext(Unit.Default);
                    })
                    .AddTo(disposables);
            }
        }

        public bool CanConvertFrom(Type sourceType)
            => sourceType == typeof(FlowField) || sourceType == typeof(RenderTexture);

        public object Convert(object value)
        {
            if (value is FlowField ff)
            {
                return ff;
            }
            if (value is RenderTexture rt)
            {
                // A RenderTexture is wrapped in a new FlowField on every call; any other value,
                // null included, converts to null.
                return new FlowField(rt);
            }
            return null;
        }

        public void Dispose()
        {
            disposables.Dispose();
            disconnectSubject.Dispose();
            cachedValue.Dispose();
        }
    }
}
