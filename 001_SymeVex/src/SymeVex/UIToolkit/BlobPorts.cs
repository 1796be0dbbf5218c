/*
 * Lets BlobData enter and leave a node through graph ports. BlobInput binds to an input port and
 * mirrors the port's value into a cached reactive property, which is also written back to the
 * port. BlobOutput pushes values out through an output port. Assigning Port on the input is what
 * wires it, and reassigning it drops the old wiring. When the input loses its last connection, the
 * cache becomes null and OnDisconnect fires.
 */
using System;
using SymeVex.ModularSystemV2;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class BlobInput : IPortWrapper, ITypeConverter, IDisposable
    {
        private readonly ReactiveProperty<BlobData> cachedValue = new ReactiveProperty<BlobData>();
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private readonly Subject<Unit> disconnectSubject = new Subject<Unit>();
        
        private Port port;
        
        public bool HasInlineField => false;
        public VisualElement CreateInlineField() => null;

        public IObservable<BlobData> OnBlobChanged => cachedValue;
        public IObservable<Unit> OnDisconnect => disconnectSubject;
        
        public BlobData Value
        {
            get => cachedValue.Value;
            set => cachedValue.Value = value;
        }

        public Port Port
        {
            get => port;
            set
            {
                disposables.Clear();
                port = value;
                // A null port skips wiring; subscriptions to any earlier port are cleared first.
                if (port == null) return;
                
                port.Direction = PortDirection.Input;
                port.Wrapper = this;
                port.DataType = typeof(BlobData);
                port.MaxConnections = 1;

                // The cast turns values of any other type into null. The forced notify passes on a
                // repeated blob that a plain assignment would skip as unchanged.
                port.OnValueChanged
                    .Select(b => b as BlobData)
                    .Subscribe(c => { cachedValue.SetValueAndForceNotify(c); })
                    .AddTo(disposables);

                // Subscribing emits the current cached value at once, so a newly assigned port
                // receives whatever Value already holds.
                cachedValue.Subscribe(d => { port.Value.Value = d; })
                    .AddTo(disposables);

                // Pairwise emits only from the second count on. The filter then fires on a fall to
                // zero: 1 then 0 fires, while 2 then 1 or 0 then 0 does not.
                port.ActiveConnectionCount
                    .Pairwise()
                    .Where(pair => pair.Previous > 0 && pair.Current == 0)
                    .Subscribe(_ =>
                    {
                        // The null is set before the signal fires, so OnDisconnect handlers
                        // already read a null Value.
                        cachedValue.SetValueAndForceNotify(null);
                        disconnectSubject.OnNext(Unit.Default);
                    })
                    .AddTo(disposables);
            }
        }

        public bool CanConvertFrom(Type sourceType)
        {
            return sourceType == typeof(BlobData);
        }
        
        public object Convert(object value)
        {
            return value as BlobData;
        }
        
        public void Dispose()
        {
            disposables.Dispose();
            disconnectSubject.Dispose();
            cachedValue.Dispose();
        }
    }

    public class BlobOutput : IPortWrapper
    {
        private Port port;
        private BlobData blobData;

        public bool HasInlineField => false;
        public VisualElement CreateInlineField() => null;

        public Port Port
        {
            get => port;
            set
            {
                port = value;
                if (port == null) return;
                port.Direction = PortDirection.Output;
                port.DataType = typeof(BlobData);
            }
        }

        public BlobData Value => blobData;

        public void OnNext(BlobData value)
        {
            // The value is kept even with no port bound, and assigning Port later does not resend
            // it.
            blobData = value;
            port?.Value.SetValueAndForceNotify(value);
        }
    }
}
