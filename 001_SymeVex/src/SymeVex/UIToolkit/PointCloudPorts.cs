/*
 * Carries PointCloud references through graph ports. PointCloudInput binds to an input port
 * limited to one connection and caches whatever arrives. PointCloudOutput remembers the last cloud
 * it sent and forces it out through an output port. Losing the last connection resets the input's
 * cache to null, so OnPointCloudChanged subscribers see the disconnect.
 */
using System;
using SymeVex.Render3D;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class PointCloudInput : IPortWrapper, IDisposable
    {
        private Port port;
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private readonly ReactiveProperty<PointCloud> cachedValue = new ReactiveProperty<PointCloud>();

        public bool HasInlineField => false;
        public VisualElement CreateInlineField() => null;

        public Port Port
        {
            get => port;
            set
            {
                port = value;
                if (port != null)
                {
                    port.Direction = PortDirection.Input;
                    port.DataType = typeof(PointCloud);
                    port.Wrapper = this;
                    port.MaxConnections = 1;
                }

                Initialize();
            }
        }

        public IObservable<PointCloud> OnPointCloudChanged => cachedValue;
        public PointCloud Value => cachedValue.Value;

        private void Initialize()
        {
            if (Port == null) return;

            Port.OnValueChanged
                .Subscribe(obj =>
                {
                    // Anything that is not a PointCloud becomes null, and the forced notify
                    // resends even the same cloud instance.
                    cachedValue.SetValueAndForceNotify(obj as PointCloud);
                })
                .AddTo(disposables);

            // Fires only on a drop from some connections to none, such as 1 then 0, and never on
            // the first count or on 2 then 1.
            Port.ActiveConnectionCount
                .Pairwise()
                .Where(pair => pair.Previous > 0 && pair.Current == 0)
                .Subscribe(_ =>
                {
                    cachedValue.SetValueAndForceNotify(null);
                })
                .AddTo(disposables);
        }

        public void Dispose()
        {
            disposables?.Dispose();
        }
    }

    public class PointCloudOutput : IPortWrapper
    {
        private Port port;
        private PointCloud pointCloud;

        public bool HasInlineField => false;
        public VisualElement CreateInlineField() => null;

        public Port Port
        {
            get => port;
            set
            {
                port = value;
                if (port != null)
                {
                    port.Direction = PortDirection.Output;
                    port.DataType = typeof(PointCloud);
                }
            }
        }

        public PointCloud Value => pointCloud;

        public void OnNext(PointCloud value)
        {
            // Stored even with no port, and Value returns it; a later port assignment does not
            // resend it.
            pointCloud = value;
            Port?.Value.SetValueAndForceNotify(value);
        }
    }
}
