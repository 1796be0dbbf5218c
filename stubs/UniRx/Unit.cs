// Stand-in for UniRx (Unit, Pair<T>): the value types that UniRx streams carry.
using System;
using System.Collections.Generic;

namespace UniRx
{
    [Serializable]
    public readonly struct Unit : IEquatable<Unit>
    {
        public static Unit Default => default;
        public bool Equals(Unit other) => true;
        public override bool Equals(object obj) => obj is Unit;
        public override int GetHashCode() => 0;
        public override string ToString() => "()";
        public static bool operator ==(Unit a, Unit b) => true;
        public static bool operator !=(Unit a, Unit b) => false;
    }

    [Serializable]
    public readonly struct Pair<T> : IEquatable<Pair<T>>
    {
        public T Previous { get; }
        public T Current { get; }
        public Pair(T previous, T current) { Previous = previous; Current = current; }
        public bool Equals(Pair<T> other) =>
            EqualityComparer<T>.Default.Equals(Previous, other.Previous) && EqualityComparer<T>.Default.Equals(Current, other.Current);
        public override bool Equals(object obj) => obj is Pair<T> p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(Previous, Current);
        public override string ToString() => $"({Previous}, {Current})";
    }
}
