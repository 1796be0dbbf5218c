/*
 * Carries SceneData through graph ports in the same pattern. SceneDataInput binds to a
 * single-connection input port, caches each arriving value and clears it to null once the last
 * link is removed. SceneDataOutput keeps the last scene it sent, readable through Scene, and
 * forces each one out to its port.
 */
using System;
using SymeVex.Render3D;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class SceneDataInput : IPortWrapper, IDisposable
    {
        private Port port;
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private readonly ReactiveProperty<SceneData> cachedValue = new ReactiveProperty<SceneData>();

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
                    port.DataType = typeof(SceneData);
                    port.Wrapper = this;
                    port.MaxConnections = 1;
                }

                Initialize();
            }
        }

        public IObservable<SceneData> OnSceneChanged => cachedValue;
        /// <summary>
        /// Null until a scene arrives, and null again after a disconnect.
        /// </summary>
        public SceneData Value => cachedValue.Value;

        private void Initialize()
        {
            if (Port == null) return;

            // The cast turns non-SceneData values into null. The forced notify passes on a
            // repeated scene that would otherwise be skipped as unchanged.
            Port.OnValueChanged
                .Subscribe(obj =>
                {
                    cachedValue.SetValueAndForceNotify(obj as SceneData);
                })
                .AddTo(disposables);

            // Pairwise needs two counts before it emits, so only a real fall to zero, such as 3
            // then 0, clears the cache.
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

    public class SceneDataOutput : IPortWrapper
    {
        private Port port;
        private SceneData scene;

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
                    port.DataType = typeof(SceneData);
                }
            }
        }

        public SceneData Scene => scene;

        public void OnNext(SceneData value)
        {
            scene = value;
            // With no port bound, only the field is updated.
            Port?.Value.SetValueAndForceNotify(value);
        }
    }
}
