// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): UQuery (Q, Query, UQueryBuilder). A query walks the
// element and its descendants depth-first (the element itself included) and keeps those of the type whose name
// and classes match.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, params string[] classes) => e.Q<VisualElement>(name, classes);
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Q<VisualElement>(name, className);

        public static T Q<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement =>
            new UQueryBuilder<T>(e).Name(name).Classes(classes).First();

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(e).Name(name).Class(className).First();

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, params string[] classes) => e.Query<VisualElement>(name, classes);
        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement =>
            new UQueryBuilder<T>(e).Name(name).Classes(classes);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(e).Name(name).Class(className);
    }

    public struct UQueryBuilder<T> : IEquatable<UQueryBuilder<T>> where T : VisualElement
    {
        readonly VisualElement m_Root;
        List<Func<VisualElement, bool>> m_Filters;

        public UQueryBuilder(VisualElement visualElement) { m_Root = visualElement; m_Filters = null; }

        UQueryBuilder<T> With(Func<VisualElement, bool> f)
        {
            var copy = this;
            copy.m_Filters = m_Filters == null ? new List<Func<VisualElement, bool>>() : new List<Func<VisualElement, bool>>(m_Filters);
            copy.m_Filters.Add(f);
            return copy;
        }

        public UQueryBuilder<T> Name(string name) => string.IsNullOrEmpty(name) ? this : With(e => e.name == name);
        public UQueryBuilder<T> Class(string classname) => string.IsNullOrEmpty(classname) ? this : With(e => e.ClassListContains(classname));

        internal UQueryBuilder<T> Classes(string[] classes)
        {
            var q = this;
            if (classes != null) foreach (var c in classes) q = q.Class(c);
            return q;
        }

        public UQueryBuilder<T> Where(Func<T, bool> selectorPredicate) => With(e => e is T t && selectorPredicate(t));

        IEnumerable<T> Matches()
        {
            if (m_Root == null) yield break;
            var stack = new Stack<VisualElement>();
            stack.Push(m_Root);
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                if (e is T t && Accept(e)) yield return t;
                for (int i = e.m_Children.Count - 1; i >= 0; i--) stack.Push(e.m_Children[i]);
            }
        }

        bool Accept(VisualElement e)
        {
            if (m_Filters != null) foreach (var f in m_Filters) if (!f(e)) return false;
            return true;
        }

        public T First() { foreach (var t in Matches()) return t; return null; }
        public List<T> ToList() => new List<T>(Matches());
        public void ForEach(Action<T> funcCall) { foreach (var t in ToList()) funcCall(t); }
        public void ForEach<T2>(List<T2> result, Func<T, T2> funcCall) { foreach (var t in ToList()) result.Add(funcCall(t)); }
        public List<T2> ForEach<T2>(Func<T, T2> funcCall) { var r = new List<T2>(); ForEach(r, funcCall); return r; }

        public bool Equals(UQueryBuilder<T> other) => m_Root == other.m_Root && m_Filters == other.m_Filters;
        public override bool Equals(object obj) => obj is UQueryBuilder<T> b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(m_Root, m_Filters);
    }
}
