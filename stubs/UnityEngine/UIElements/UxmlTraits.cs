// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): UXML factories, traits and attribute descriptions, with
// which custom elements read their UXML attributes.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.UIElements
{
    public interface IUxmlAttributes
    {
        bool TryGetAttributeValue(string attributeName, out string value);
    }

    /// <summary>
    /// This context carries only the target and the asset, unlike Unity's, which also holds slot
    /// insertion points and attribute overrides and compares those in its equality.
    /// </summary>
    public struct CreationContext : IEquatable<CreationContext>
    {
        public VisualElement target { get; internal set; }
        public VisualTreeAsset visualTreeAsset { get; internal set; }
        public bool Equals(CreationContext o) => target == o.target && visualTreeAsset == o.visualTreeAsset;
        public override bool Equals(object obj) => obj is CreationContext c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(target, visualTreeAsset);
    }

    public interface IUxmlFactory
    {
        Type uxmlType { get; }
        VisualElement Create(IUxmlAttributes bag, CreationContext cc);
    }

    public abstract class UxmlTraits
    {
        public virtual void Init(VisualElement ve, IUxmlAttributes bag, CreationContext cc) { }
    }

    public class UxmlFactory<TCreatedType, TTraits> : IUxmlFactory where TCreatedType : VisualElement, new() where TTraits : UxmlTraits, new()
    {
        internal readonly TTraits m_Traits = new TTraits();
        public virtual Type uxmlType => typeof(TCreatedType);

        public virtual VisualElement Create(IUxmlAttributes bag, CreationContext cc)
        {
            var ve = new TCreatedType();
            m_Traits.Init(ve, bag, cc);
            return ve;
        }
    }

    public class UxmlFactory<TCreatedType> : UxmlFactory<TCreatedType, VisualElement.UxmlTraits> where TCreatedType : VisualElement, new() { }

    public partial class VisualElement
    {
        public class UxmlFactory : UxmlFactory<VisualElement, UxmlTraits> { }

        /// <summary>The attributes every element takes: name, picking-mode, tooltip, focusable, tabindex.</summary>
        public class UxmlTraits : UnityEngine.UIElements.UxmlTraits
        {
            /// <summary>
            /// These traits read only name, picking-mode, tooltip, tabindex and focusable, unlike
            /// Unity's, which also read view-data-key and usage-hints.
            /// </summary>
            readonly UxmlStringAttributeDescription m_Name = new UxmlStringAttributeDescription { name = "name" };
            readonly UxmlEnumAttributeDescription<PickingMode> m_PickingMode = new UxmlEnumAttributeDescription<PickingMode> { name = "picking-mode" };
            readonly UxmlStringAttributeDescription m_Tooltip = new UxmlStringAttributeDescription { name = "tooltip" };
            readonly UxmlIntAttributeDescription m_TabIndex = new UxmlIntAttributeDescription { name = "tabindex", defaultValue = 0 };
            readonly UxmlBoolAttributeDescription m_Focusable = new UxmlBoolAttributeDescription { name = "focusable" };

            public override void Init(VisualElement ve, IUxmlAttributes bag, CreationContext cc)
            {
                base.Init(ve, bag, cc);
                if (ve == null) throw new ArgumentNullException(nameof(ve));
                if (m_Name.TryGetValueFromBag(bag, cc, out var n)) ve.name = n;
                if (m_PickingMode.TryGetValueFromBag(bag, cc, out var pm)) ve.pickingMode = pm;
                if (m_Tooltip.TryGetValueFromBag(bag, cc, out var t)) ve.tooltip = t;
                if (m_TabIndex.TryGetValueFromBag(bag, cc, out var ti)) ve.tabIndex = ti;
                if (m_Focusable.TryGetValueFromBag(bag, cc, out var f)) ve.focusable = f;
            }
        }
    }

    public abstract class UxmlAttributeDescription
    {
        public string name { get; set; }

        protected bool TryGetValueFromBag<T>(IUxmlAttributes bag, CreationContext cc, Func<string, T, T> converterFunc, T defaultValue, ref T value)
        {
            if (bag == null || converterFunc == null) return false;
            // The lookup tries only the attribute's own name, unlike Unity, where a description
            // also has obsolete names that are tried when the current one is absent.
            if (bag.TryGetAttributeValue(name, out var s))
            {
                value = converterFunc(s, defaultValue);
                return true;
            }
            return false;
        }

        protected T GetValueFromBag<T>(IUxmlAttributes bag, CreationContext cc, Func<string, T, T> converterFunc, T defaultValue)
        {
            T v = defaultValue;
            TryGetValueFromBag(bag, cc, converterFunc, defaultValue, ref v);
            return v;
        }
    }

    public abstract class TypedUxmlAttributeDescription<T> : UxmlAttributeDescription
    {
        public T defaultValue { get; set; }
        internal abstract T Convert(string s, T def);
        public T GetValueFromBag(IUxmlAttributes bag, CreationContext cc) => GetValueFromBag(bag, cc, Convert, defaultValue);

        public bool TryGetValueFromBag(IUxmlAttributes bag, CreationContext cc, out T value)
        {
            value = defaultValue;
            return TryGetValueFromBag(bag, cc, Convert, defaultValue, ref value);
        }
    }

    public class UxmlStringAttributeDescription : TypedUxmlAttributeDescription<string>
    {
        public UxmlStringAttributeDescription() { defaultValue = string.Empty; }
        internal override string Convert(string s, string def) => s;
    }

    public class UxmlBoolAttributeDescription : TypedUxmlAttributeDescription<bool>
    {
        internal override bool Convert(string s, bool def) => bool.TryParse(s, out var v) ? v : def;
    }

    public class UxmlIntAttributeDescription : TypedUxmlAttributeDescription<int>
    {
        internal override int Convert(string s, int def) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : def;
    }

    public class UxmlFloatAttributeDescription : TypedUxmlAttributeDescription<float>
    {
        internal override float Convert(string s, float def) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : def;
    }

    public class UxmlColorAttributeDescription : TypedUxmlAttributeDescription<Color>
    {
        public UxmlColorAttributeDescription() { defaultValue = new Color(0, 0, 0, 1); }
        internal override Color Convert(string s, Color def) => StyleParser.TryParseColor(s, out var c) ? c : def;
    }

    public class UxmlEnumAttributeDescription<T> : TypedUxmlAttributeDescription<T> where T : struct, IConvertible
    {
        internal override T Convert(string s, T def) => Enum.TryParse<T>(s?.Replace("-", ""), true, out var v) ? v : def;
    }

    /// <summary>An asset attribute: a path (relative to the UXML file, "/Assets/...", or "project://database/Assets/..."),
    /// loaded by the asset type's own file loader.</summary>
    public class UxmlAssetAttributeDescription<T> : TypedUxmlAttributeDescription<T> where T : Object
    {
        CreationContext m_Context;

        public new T GetValueFromBag(IUxmlAttributes bag, CreationContext cc) { m_Context = cc; return base.GetValueFromBag(bag, cc); }
        public new bool TryGetValueFromBag(IUxmlAttributes bag, CreationContext cc, out T value) { m_Context = cc; return base.TryGetValueFromBag(bag, cc, out value); }

        internal override T Convert(string s, T def) => VisualTreeAsset.LoadAsset(s, typeof(T), m_Context.visualTreeAsset) as T ?? def;
    }
}
