/*
 * Wraps a single-connection input port that carries FrameBuffer values, keeping them in a
 * ReactiveProperty synced both ways with the port. Reassigning Port clears the old subscriptions
 * first. Losing the last active connection sets the cache to null before OnDisconnect fires, so a
 * subscriber to both sees the cleared frame first.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.ModularSystemV2;

namespace SymeVex.UIToolkit
{
    public class FrameBufferInput : IPortWrapper, ITypeConverter, IDisposable
    {
        private readonly ReactiveProperty<FrameBuffer> cachedValue = new ReactiveProperty<FrameBuffer>();
        public IObservable<FrameBuffer> OnFrameBufferChanged => cachedValue;

        // 切断時に発火するSubject（上流モジュールが購読してスレッドを停止する）
        private readonly Subject<Unit> disconnectSubject = new Subject<Unit>();
        public IObservable<Unit> OnDisconnect => disconnectSubject;

        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public FrameBuffer Value
        {
            get => cachedValue.Value;
            set => cachedValue.Value = value;
        }

        public bool HasInlineField => false;
        public VisualElement CreateInlineField() => null;

        private Port port;
        public Port Port
        {
            get => port;
            set
            {
                disposables.Clear();
                port = value;
                if (port == null)
                {
                    return;
                }
                port.Direction = PortDirection.Input;
                port.Wrapper = this;
                port.DataType = typeof(FrameBuffer);
                port.MaxConnections = 1;

                // Anything that is not a FrameBuffer reaches the cache as null, forced so that a
                // repeated value still notifies.
                port.OnValueChanged
                    .Select(b => b as FrameBuffer)
                    .Subscribe(c => cachedValue.SetValueAndForceNotify(c))
                    .AddTo(disposables);

                // ReactiveProperty replays its current value on subscribe, so the cached frame is
                // written to a newly assigned port at once.
                cachedValue.Subscribe(d => { port.Value.Value = d; }).AddTo(disposables);

                // 切断検出: 接続数が減った時に cachedValue を null にして通知
                // → 上流モジュールが OnFrameBufferChanged の null を購読して mainTexture = null にクリアする
                // → さらに disconnectSubject を発火して上流モジュールのスレッドを停止する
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

        public bool CanConvertFrom(Type sourceType) => sourceType == typeof(FrameBuffer);
        /// <summary>
        /// A plain cast, so any value that is not a FrameBuffer converts to null.
        /// </summary>
        public object Convert(object value) => value as FrameBuffer;

        public void Dispose()
        {
            // Subscriptions are disposed before the subject and cache they feed.
            disposables.Dispose();
            disconnectSubject.Dispose();
            cachedValue.Dispose();
        }
    }
}
