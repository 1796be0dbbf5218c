using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Maps a control endpoint to the element that shows it on a node, so the endpoint picker can
    /// overlay that element and a search jump can flash it. The latest registration of an id wins.
    /// </summary>
    public static class ControlEndpointAnchors
    {
        public sealed class Entry
        {
            public IControlEndpointProvider Provider { get; }
            public string EndpointId { get; }
            public VisualElement Element { get; internal set; }

            internal Entry(IControlEndpointProvider provider, string endpointId, VisualElement element)
            {
                Provider = provider;
                EndpointId = endpointId;
                Element = element;
            }
        }

        private static readonly Color PulseColor = new Color(1f, 0.8f, 0.2f, 0.45f);
        private const long PulseMs = 600;

        private static readonly List<Entry> entries = new List<Entry>();

        public static void Register(IControlEndpointProvider owner, string endpointId, VisualElement element)
        {
            if (owner == null || string.IsNullOrEmpty(endpointId) || element == null) return;
            Prune();
            var entry = Find(owner, endpointId);
            if (entry != null) entry.Element = element;
            else entries.Add(new Entry(owner, endpointId, element));
        }

        /// <summary>Anchors whose owner is alive and whose element is attached to a panel.</summary>
        public static IEnumerable<Entry> Live()
        {
            Prune();
            foreach (var entry in entries)
            {
                if (entry.Element.panel != null) yield return entry;
            }
        }

        /// <summary>Briefly tints the anchored element; does nothing for an id without an anchor.</summary>
        public static void Pulse(IControlEndpointProvider owner, string endpointId)
        {
            var element = Find(owner, endpointId)?.Element;
            if (element == null) return;
            var original = element.style.backgroundColor;
            element.style.backgroundColor = PulseColor;
            element.schedule.Execute(() => element.style.backgroundColor = original).StartingIn(PulseMs);
        }

        private static Entry Find(IControlEndpointProvider owner, string endpointId)
        {
            return entries.Find(e => ReferenceEquals(e.Provider, owner) && e.EndpointId == endpointId);
        }

        /// <summary>Drops anchors of destroyed modules, which Unity reports as null.</summary>
        private static void Prune()
        {
            entries.RemoveAll(e => e.Provider is Object o && o == null);
        }
    }
}
