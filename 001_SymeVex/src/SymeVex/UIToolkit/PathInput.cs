/*
 * Wraps a graph port as a single-connection input for PathData objects and keeps a reactive cached
 * copy in step with the port in both directions. Assigning Port first drops the old subscriptions
 * and then sets up the port. It then wires three streams: port changes go into the cache, cache
 * changes are written back to the port's value, and a drop of the live connection count to zero
 * clears the cache and raises OnDisconnect. Consumers read Value or subscribe to OnPathChanged.
 * Dispose releases the subscriptions and both subjects.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.ModularSystemV2;
using UniRx;
using SymeVex;

namespace SymeVex.UIToolkit
{
    public class PathInput : IPortWrapper, ITypeConverter, IDisposable
    {
        private readonly ReactiveProperty<PathData> cachedValue = new ReactiveProperty<PathData>();
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private readonly Subject<Unit> disconnectSubject = new Subject<Unit>();
        private Port port;

        public bool HasInlineField => false;

        public VisualElement CreateInlineField() => null;

        public IObservable<PathData> OnPathChanged => cachedValue;
        public IObservable<Unit> OnDisconnect => disconnectSubject;

        public PathData Value { get => cachedValue.Value; set => cachedValue.Value = value; }

        public Port Port
        {
            get => port;
            set
            {
                // Clearing first means that reassigning Port, or setting it to null, detaches the
                // previous port's subscriptions, so the old port no longer feeds the cache or
                // receives from it.
                disposables.Clear();
                port = value;
                if (port == null) return;

                port.Direction = PortDirection.Input;
                port.Wrapper = this;
                port.DataType = typeof(PathData);
                port.MaxConnections = 1;

                // Emissions that are not PathData become null through the as cast. Force-notify
                // makes subscribers hear every port emission, even when the same instance arrives
                // again.
                port.OnValueChanged
                    .Select(b => b as PathData)
                    .Subscribe(c => cachedValue.SetValueAndForceNotify(c))
                    .AddTo(disposables);

                cachedValue
                    .Subscribe(d => port.Value.Value = d)
                    .AddTo(disposables);

                // Pairwise pairs each count with the one before it, so only a fall from a positive
                // count to zero fires. A change from 1 to 0 fires, 2 to 1 does not, and the first
                // reported count has no predecessor and so never fires alone.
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
            return sourceType == typeof(PathData);
        }

        public object Convert(object value)
        {
            return value as PathData;
        }

        public void Dispose()
        {
            disposables.Dispose();
            disconnectSubject.Dispose();
            cachedValue.Dispose();
        }
    }
}
