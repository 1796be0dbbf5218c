// Stand-in for UniRx (ReactiveCollection<T>): a list that raises add/remove events as streams.
using System;
using System.Collections.ObjectModel;

namespace UniRx
{
    public readonly struct CollectionAddEvent<T>
    {
        public int Index { get; }
        public T Value { get; }
        public CollectionAddEvent(int index, T value) { Index = index; Value = value; }
    }

    public readonly struct CollectionRemoveEvent<T>
    {
        public int Index { get; }
        public T Value { get; }
        public CollectionRemoveEvent(int index, T value) { Index = index; Value = value; }
    }

    [Serializable]
    public class ReactiveCollection<T> : Collection<T>
    {
        [NonSerialized] Subject<CollectionAddEvent<T>> added;
        [NonSerialized] Subject<CollectionRemoveEvent<T>> removed;

        /// <summary>
        /// Only Add, Insert and Remove notify here: Clear and replacing by the indexer go through
        /// Collection&lt;T&gt;'s ClearItems and SetItem and raise nothing, unlike UniRx, which
        /// raises reset and replace events.
        /// </summary>
        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            added?.OnNext(new CollectionAddEvent<T>(index, item));
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            base.RemoveItem(index);
            removed?.OnNext(new CollectionRemoveEvent<T>(index, item));
        }

        public IObservable<CollectionAddEvent<T>> ObserveAdd() => added ??= new Subject<CollectionAddEvent<T>>();
        public IObservable<CollectionRemoveEvent<T>> ObserveRemove() => removed ??= new Subject<CollectionRemoveEvent<T>>();
    }
}
