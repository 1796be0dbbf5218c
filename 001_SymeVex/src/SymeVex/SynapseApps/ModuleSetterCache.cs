/*
 * Uses reflection to look up a module field or property by name on the module's runtime type.
 * Members marked NotAppSettable are refused, and each successful lookup is cached as a
 * CachedSetter per (type, name). Writes then go through the member's wrapper "Value" property when
 * one exists and otherwise assign the member itself, with AppApiShared.ConvertToken converting the
 * JSON tokens. TryWriteValue and TryReadValue apply the same Value convention to a wrapper object
 * the caller already holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using SymeVex.ModularSystemV2;
using Module = SymeVex.ModularSystemV2.Module;
using UnityEngine;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// Resolves and caches reflective setters for Module fields/properties, keyed
    /// by runtime type + serialized path.
    /// </summary>
    public static class ModuleSetterCache
    {
        private const BindingFlags MemberFlags =
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        // (declaring type, serialized path) -> resolved member
        private static readonly Dictionary<(Type type, string path), CachedSetter> Cache =
            new Dictionary<(Type, string), CachedSetter>();

        /// <summary>
        /// Resolve (and cache) a setter for a Module member. Throws an
        /// <see cref="SynapseAppApiException"/> for unknown paths or members
        /// declared non-App-settable.
        /// </summary>
        public static CachedSetter Resolve(Module module, string path)
        {
            if (module == null) throw SynapseAppApiException.InvalidParams("module is required");
            if (string.IsNullOrEmpty(path)) throw SynapseAppApiException.InvalidParams("property path is required");

            Type type = module.GetType();
            var key = (type, path);
            // The key uses the runtime type, so each subclass gets its own entry. Only successful
            // builds are stored, so a bad path re-runs reflection and throws again on every call.
            if (Cache.TryGetValue(key, out var cached)) return cached;

            cached = Build(type, path);
            Cache[key] = cached;
            return cached;
        }

        /// <summary>
        /// Write a JToken onto a Synapse parameter wrapper through its inner
        /// "Value" property. Returns false if the wrapper is untyped (no
        /// usable Value property).
        /// </summary>
        public static bool TryWriteValue(object wrapper, JToken value)
        {
            // A wrapper counts only if it exposes a writable public property named Value; a null
            // wrapper returns false.
            var (valueProperty, _) = wrapper?.GetType().GetProperty("Value") is PropertyInfo p && p.CanWrite
                ? (p, p.PropertyType)
                : (null, null);
            if (valueProperty == null) return false;
            valueProperty.SetValue(wrapper, AppApiShared.ConvertToken(value, valueProperty.PropertyType));
            return true;
        }

        /// <summary>
        /// Read a parameter wrapper's inner "Value" as a JSON-friendly primitive.
        /// Returns false when the wrapper is untyped.
        /// </summary>
        public static bool TryReadValue(object wrapper, out JToken value)
        {
            value = null;
            if (!(wrapper?.GetType().GetProperty("Value") is PropertyInfo valueProperty) ||
                !valueProperty.CanRead)
            {
                return false;
            }

            var t = valueProperty.PropertyType;
            // Only float, int, bool and string Values are reported; any other Value type returns
            // false instead of being serialised.
            if (t != typeof(float) && t != typeof(int) && t != typeof(bool) && t != typeof(string))
                return false;

            var raw = valueProperty.GetValue(wrapper);
            // A null string Value is returned as "".
            value = raw == null ? JValue.CreateString("") : JToken.FromObject(raw);
            return true;
        }

        private static CachedSetter Build(Type type, string path)
        {
            // With public and non-public instance flags, GetMember can also match methods. The
            // first match wins, and anything that is not a field or a qualifying property ends in
            // the "not assignable" error.
            MemberInfo member = type
                .GetMember(path, MemberFlags)
                .FirstOrDefault();

            if (member == null)
                throw SynapseAppApiException.NotFound($"Module property not found: {type.Name}.{path}");
            // Members tagged with the attribute are rejected as invalid_params before any accessor
            // is built.
            if (member.IsDefined(typeof(NotAppSettableAttribute), inherit: true))
                throw SynapseAppApiException.InvalidParams(
                    $"Module member is derived state and cannot be set: {type.Name}.{path}");

            Func<object, object> getCurrent;
            Type memberType;
            Action<object, object> assignMember;
            if (member is FieldInfo field)
            {
                getCurrent = field.GetValue;
                memberType = field.FieldType;
                assignMember = field.SetValue;
            }
            else if (member is PropertyInfo prop &&
                     (prop.CanWrite || (prop.CanRead && ResolveValueProperty(prop.PropertyType) != null)))
            {
                getCurrent = prop.GetValue;
                memberType = prop.PropertyType;
                assignMember = prop.SetValue;
            }
            else
            {
                throw new SynapseAppApiException("invalid_params", $"Module member is not assignable: {path}");
            }

            // Null when the declared type has no writable Value; each call then falls back to
            // probing the runtime type of the current value.
            PropertyInfo valueProperty = ResolveValueProperty(memberType);
            return new CachedSetter(path, getCurrent, memberType, assignMember, valueProperty);
        }

        private static PropertyInfo ResolveValueProperty(Type memberType)
        {
            if (memberType == null) return null;
            var p = memberType.GetProperty("Value");
            if (p != null && p.CanWrite) return p;
            return null;
        }

        public sealed class CachedSetter
        {
            private readonly Func<object, object> getCurrent;
            private readonly Type memberType;
            private readonly Action<object, object> assignMember;
            private readonly PropertyInfo valueProperty;

            internal CachedSetter(string path, Func<object, object> getCurrent, Type memberType, Action<object, object> assignMember, PropertyInfo valueProperty)
            {
                Path = path;
                this.getCurrent = getCurrent;
                this.memberType = memberType;
                this.assignMember = assignMember;
                this.valueProperty = valueProperty;
            }

            public string Path { get; }

            /// <summary>True when the member (or its Synapse wrapper's Value) is a plain float.</summary>
            public bool IsFloatWritable
            {
                get
                {
                    // Only the declared type's wrapper is checked here; a wrapper found at runtime
                    // through ResolveValuePropertyFor is not considered.
                    if (valueProperty != null) return valueProperty.PropertyType == typeof(float);
                    return memberType == typeof(float);
                }
            }

            /// <summary>Write a float: through the wrapper's Value property when present, else assign the member directly.</summary>
            public void SetFloat(Module module, float value)
            {
                if (module == null) return;
                // The wrapper path is tried first. Writing Value mutates the wrapper object the
                // module already holds and leaves the member reference unchanged.
                if (TryWriteThroughValue(module, value))
                {
                    return;
                }
                // Direct assignment passes a boxed float, so it succeeds only when the member's
                // type accepts a float.
                assignMember(module, value);
            }

            /// <summary>Write a JToken via the wrapper's Value property or, failing that, the member itself.</summary>
            public void SetToken(Module module, JToken value)
            {
                if (module == null) return;
                var current = getCurrent(module);
                var vp = ResolveValuePropertyFor(current);
                if (vp != null)
                {
                    vp.SetValue(current, AppApiShared.ConvertToken(value, vp.PropertyType));
                    return;
                }
                // With no wrapper, the token is converted to the member's declared type and
                // assigned directly.
                assignMember(module, AppApiShared.ConvertToken(value, memberType));
            }

            private bool TryWriteThroughValue(Module module, float value)
            {
                var current = getCurrent(module);
                var vp = ResolveValuePropertyFor(current);
                if (vp == null) return false;
                vp.SetValue(current, AppApiShared.ConvertToken(new JValue(value), vp.PropertyType));
                return true;
            }

            private PropertyInfo ResolveValuePropertyFor(object current)
            {
                // The cached declared-type property is preferred. Otherwise the current value's
                // runtime type is probed, so a member declared as a base type can still be written
                // through its wrapper; a null current value yields null.
                if (valueProperty != null) return valueProperty;
                var p = current?.GetType().GetProperty("Value");
                if (p != null && p.CanWrite) return p;
                return null;
            }
        }
    }
}
