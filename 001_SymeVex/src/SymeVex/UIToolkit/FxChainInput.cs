/*
 * Turns whole fx-chain snapshots arriving on a single-connection port into add and remove lists.
 * Each FxChainChangedData is compared with the cached step list. If dropping the removed steps and
 * appending the new ones reproduces the incoming order, only the differences are emitted;
 * otherwise everything cached is removed and everything incoming is added. The enable flag is
 * emitted only when it changes. A null value or the loss of the last active connection empties the
 * cache with one remove emission, and only the latter also fires OnDisconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;
using UniRx;

namespace SymeVex.UIToolkit
{
    public class FxChainInput : IPortWrapper, ITypeConverter
    {
        private Subject<List<IFxChainStep>> addSubject = new Subject<List<IFxChainStep>>();
        private Subject<List<IFxChainStep>> removeSubject = new Subject<List<IFxChainStep>>();
        private Subject<bool> fxEnableSubject = new Subject<bool>();
        private Subject<Unit> disconnectSubject = new Subject<Unit>();
        private CompositeDisposable disposables = new CompositeDisposable();
        private Port port;
        private bool hasInlineField = false;

        /// <summary>
        /// The last applied chain in arrival order, with null entries left out; every list emitted
        /// to subscribers is a separate copy.
        /// </summary>
        private List<IFxChainStep> cachedSteps = new List<IFxChainStep>();
        /// <summary>
        /// Null means no flag has been seen since the last clear, so the next snapshot emits its
        /// flag even when it is false.
        /// </summary>
        private bool? cachedFxEnable;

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
                    port.DataType = typeof(FxChainChangedData);
                    port.Options = new[] { "fx-chain-input" };
                    port.MaxConnections = 1;
                }
                Initialize();
            }
        }
        public bool HasInlineField => false;

        public IObservable<List<IFxChainStep>> OnStepsAdd => addSubject;
        public IObservable<List<IFxChainStep>> OnStepsRemove => removeSubject;
        public IObservable<bool> OnFxEnableChanged => fxEnableSubject;
        public IObservable<Unit> OnDisconnect => disconnectSubject;

        public IReadOnlyList<IFxChainStep> CachedSteps => cachedSteps;
        public bool? CachedFxEnable => cachedFxEnable;

        public VisualElement CreateInlineField()
        {
            return null;
        }

        void Initialize()
        {
            if (Port == null) return;

            Port.OnValueChanged.Subscribe(obj =>
            {
                if (obj is FxChainChangedData data)
                {
                    // 送信側 Steps をスライロックしない (shallow copy + null フィルタ)
                    var incoming = (data.Steps ?? Enumerable.Empty<IFxChainStep>())
                        .Where(s => s != null).ToList();

                    // Step インスタンス参照で remove/add を分類 (Clone 元実体か否かで判定、SS Overview §3.4.2)
                    var removed = cachedSteps.Where(s => !incoming.Contains(s)).ToList();
                    // Contains uses the steps' Equals and counts duplicates once: cached [A]
                    // against incoming [A, A] gives no added steps, so the order check fails and a
                    // bulk refresh follows.
                    var added = incoming.Where(s => !cachedSteps.Contains(s)).ToList();

                    // Example: cached [A, B, C] and incoming [A, C, D] give removed [B] and added
                    // [D]; [A, C] plus [D] equals the incoming list, so only B is removed and D
                    // added. Cached [A, B] against incoming [B, A] has no differences, fails the
                    // check and is re-sent in full.
                    if (ReproducesOrderByTailAppend(cachedSteps, incoming, removed, added))
                    {
                        // remove→add の順で発火 (downstream cleanup → build の順序で適用したモジュールが安全)
                        if (removed.Count > 0) removeSubject.OnNext(removed);
                        if (added.Count > 0) addSubject.OnNext(added);
                    }
                    else
                    {
                        // swap/reorder 等: 安全側で適用前の全 → 新規の全に bulk refresh emit
                        if (cachedSteps.Count > 0) removeSubject.OnNext(new List<IFxChainStep>(cachedSteps));
                        if (incoming.Count > 0) addSubject.OnNext(new List<IFxChainStep>(incoming));
                    }
                    cachedSteps = new List<IFxChainStep>(incoming);

                    if (data.FxEnable != cachedFxEnable)
                    {
                        cachedFxEnable = data.FxEnable;
                        fxEnableSubject.OnNext(data.FxEnable);
                    }
                }
                else if (obj == null)
                {
                    // null 到着 = 「Chain は空だが接続は維持」を意味する通常シグナル (OnConnected は空 Chain でも送信)。
                    // 切断は OnDisconnect (fxInput.OnDisconnect 経由) に任せるため、null 到着では全除去しない。
                    NotifyClearedToEmpty();
                }
            }).AddTo(disposables);

            Port.ActiveConnectionCount
                .Pairwise()
                .Where(pair => pair.Previous > 0 && pair.Current == 0)
                .Subscribe(_ =>
                {
                    // Steps are removed before OnDisconnect fires, so a subscriber to both has
                    // finished its cleanup by the time it learns of the disconnect.
                    NotifyClearedToEmpty();
                    disconnectSubject.OnNext(Unit.Default);
                })
                .AddTo(disposables);
        }

        private void NotifyClearedToEmpty()
        {
            cachedFxEnable = null;
            // The remove list is a copy taken before the cache is cleared in place; with nothing
            // cached, no remove is emitted.
            if (cachedSteps.Count > 0)
            {
                removeSubject.OnNext(new List<IFxChainStep>(cachedSteps));
                cachedSteps.Clear();
            }
        }

        /// <summary>
        /// cached に removed を除外し added を末尾追加した列が incoming と順序まで一致するか。
        /// 一致時は incremental emit (remove→add の順序)、不一致時は bulk swap fallback で適用する正当性担保 helper
        /// (SymeVex Overview §3.4.2)。
        /// </summary>
        private static bool ReproducesOrderByTailAppend(
            List<IFxChainStep> cached, List<IFxChainStep> incoming,
            List<IFxChainStep> removed, List<IFxChainStep> added)
        {
            // Example with an insertion: cached [A, C] and incoming [A, B, C] give added [B]; the
            // projection [A, C, B] differs, so the caller falls back to a bulk refresh.
            var projected = new List<IFxChainStep>(cached.Count + added.Count);
            foreach (var step in cached)
                if (!removed.Contains(step)) projected.Add(step);
            projected.AddRange(added);
            return projected.SequenceEqual(incoming);
        }

        public bool CanConvertFrom(Type sourceType)
        {
            return sourceType == typeof(FxChainChangedData);
        }

        public object Convert(object value)
        {
            // Values pass through unchanged; the port handler ignores anything that is neither
            // FxChainChangedData nor null.
            return value;
        }

        public void Dispose()
        {
            disposables?.Dispose();
            addSubject?.Dispose();
            removeSubject?.Dispose();
            fxEnableSubject?.Dispose();
            disconnectSubject?.Dispose();
        }
    }
}
