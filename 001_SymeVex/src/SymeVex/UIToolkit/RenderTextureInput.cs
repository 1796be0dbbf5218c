/*
 * Wraps a graph port as a single-connection RenderTexture input and keeps a reactive cached
 * texture in step with it. Assigning Port sets up the port and calls Initialize, which links port
 * emissions and the cache both ways. Initialize also watches the live connection count so the
 * texture can be cleared and OnDisconnect raised when the last link goes. Conversion accepts a
 * RenderTexture directly or takes the texture out of a FlowField. Dispose releases the
 * subscriptions and the disconnect subject.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.ModularSystemV2;
using UniRx;
using SymeVex;

namespace SymeVex.UIToolkit
{
    public class RenderTextureInput : IPortWrapper, ITypeConverter
    {
        private Port port;
        private bool hasInlineField;
        private ReactiveProperty<RenderTexture> cachedValue = new ReactiveProperty<RenderTexture>();
        private CompositeDisposable disposables = new CompositeDisposable();
        private Subject<Unit> disconnectSubject = new Subject<Unit>();

        public RenderTextureInput()
        {
        }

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
                    port.DataType = typeof(RenderTexture);
                    port.Options = new string[] { "render-texture-input" };
                    port.MaxConnections = 1;
                }

                // Initialize runs on every assignment; for a null port it returns at once.
                Initialize();
            }
        }

        public bool HasInlineField { get { return false; } }

        public IObservable<RenderTexture> OnRenderTextureChanged => cachedValue;
        public IObservable<Unit> OnDisconnect => disconnectSubject;

        public RenderTexture Value
        {
            get => cachedValue.Value;
            set => cachedValue.Value = value;
        }

        public VisualElement CreateInlineField()
        {
            return null;
        }

        private void Initialize()
        {
            if (Port == null) return;

            // Any emission that is not a RenderTexture arrives in the cache as null.
            Port.OnValueChanged
                .Select(obj => obj as RenderTexture)
                .Subscribe(rt => cachedValue.SetValueAndForceNotify(rt))
                .AddTo(disposables);

            cachedValue
                .Subscribe(rt => Port.Value.Value = rt)
                .AddTo(disposables);

            // Only a fall of the count from above zero to zero fires, for example from 1 to 0. The
            // cache is then forced to null, so subscribers drop the old texture, and OnDisconnect
            // follows.
            Port.ActiveConnectionCount
                .Pairwise()
                .Where(pair => pair.Previous > 0 && pair.Current == 0)
                .Subscribe(_ =>
                {
                    cachedValue.SetValueAndForceNotify(null);
                    disconnectSubject.OnNext(Unit.Default);
                })
                .AddTo(disposables);
        }

        public bool CanConvertFrom(Type sourceType)
        {
            return sourceType == typeof(RenderTexture) || sourceType == typeof(FlowField);
        }

        /// <summary>
        /// A FlowField source yields its Texture. Any other value passes through if it is a
        /// RenderTexture and otherwise gives null.
        /// </summary>
        public object Convert(object value)
        {
            var flowField = value as FlowField;
            if (flowField != null) return flowField.Texture;
            return value as RenderTexture;
        }

        public void Dispose()
        {
            disposables?.Dispose();
            disconnectSubject?.Dispose();
        }
    }
}
