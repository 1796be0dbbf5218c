/*
 * Wraps a graph port as a single-connection input for ScreenLightData, holding a reactive cache
 * that the port and callers both update. Assigning Port resets the subscriptions and sets up the
 * new port. It links port emissions into the cache and the cache back into the port value, and it
 * clears the cache and raises OnDisconnect once the connection count falls to zero. Consumers
 * subscribe to OnLightChanged or read Value.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.ModularSystemV2;
using UniRx;
using SymeVex;

namespace SymeVex.UIToolkit
{
    public class ScreenLightInput : IPortWrapper, ITypeConverter, IDisposable
    {
        private readonly ReactiveProperty<ScreenLightData> cachedValue = new ReactiveProperty<ScreenLightData>();
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private readonly Subject<Unit> disconnectSubject = new Subject<Unit>();
        private Port port;

        public bool HasInlineField => false;

        public VisualElement CreateInlineField() => null;

        public IObservable<ScreenLightData> OnLightChanged => cachedValue;
        public IObservable<Unit> OnDisconnect => disconnectSubject;

        public ScreenLightData Value { get => cachedValue.Value; set => cachedValue.Value = value; }

        public Port Port
        {
            get => port;
            set
            {
                // Disposes the previous port's subscriptions, so only the newest port stays linked
                // to the cache.
                disposables.Clear();
                port = value;
                if (port == null) return;

                port.Direction = PortDirection.Input;
                port.Wrapper = this;
                port.DataType = typeof(ScreenLightData);
                port.MaxConnections = 1;

                // Emissions of any other type become null through the as cast and are still
                // force-notified.
                port.OnValueChanged
                    .Select(b => b as ScreenLightData)
                    .Subscribe(c => cachedValue.SetValueAndForceNotify(c))
                    .AddTo(disposables);

                cachedValue
                    .Subscribe(d => port.Value.Value = d)
                    .AddTo(disposables);

                // Fires only when the count falls from above zero to zero, as in 1 to 0. It first
                // forces the cache to default, which is null for this class type, then signals
                // OnDisconnect.
                port.ActiveConnectionCount
                    .Pairwise()
                    .Where(pair => pair.Previous > 0 && pair.Current == 0)
                    .Subscribe(_ =>
                    {
                        cachedValue.SetValueAndForceNotify(default);
                        disconnectSubject.OnNext(Unit.Default);
                    })
                    .AddTo(disposables);
            }
        }

        public bool CanConvertFrom(Type sourceType)
        {
            return sourceType == typeof(ScreenLightData);
        }

        public object Convert(object value)
        {
            return value as ScreenLightData;
        }

        /// <summary>
        /// The subscriptions go first, so no port emission can reach the cache or the subject while
        /// they are being disposed.
        /// </summary>
        public void Dispose()
        {
            disposables.Dispose();
            disconnectSubject.Dispose();
            cachedValue.Dispose();
        }
    }
}
