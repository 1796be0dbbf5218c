/*
 * IsCompatible checks each candidate wrapper type that WrapperTypes gathers for a NodeInfo and
 * stops at the first whose port can join the dragged one. The candidate list has three sources:
 * the info's own dynamic wrapper types, the field-declared wrappers, and either the wrappers found
 * in field types or, for shader entries, one per usable shader property. Field scans are done once
 * per node type and kept in two static dictionaries that are shared by all calls and never
 * cleared. Shader ports are rebuilt on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SymeVex.ModularSystemV2;
using UnityEngine.Rendering;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Decides whether a node type offers a port that a dragged cable can join, so the creator
    /// opened by dropping a cable lists only those nodes. A node's ports are its [InputPort] and
    /// [OutputPort] fields, the wrappers of its dynamic ports (DynamicPort&lt;T&gt; fields, types
    /// marked [DynamicPortWrapperType], NodeInfo.DynamicPortWrapperTypes) and, for shader entries,
    /// the ports the entry's shader properties become.
    /// </summary>
    public static class NodePortFilter
    {
        /// <summary>
        /// DeclaredOnly is used together with the BaseType walk in Fields so that each class level,
        /// including private fields of base classes, is read exactly once.
        /// </summary>
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Keyed by node type and filled lazily by Cached. A type that has no ports stores an empty
        /// list, so it is not scanned again.
        /// </summary>
        private static readonly Dictionary<Type, List<Type>> staticCache = new Dictionary<Type, List<Type>>();
        private static readonly Dictionary<Type, List<Type>> dynamicCache = new Dictionary<Type, List<Type>>();

        public static bool IsCompatible(NodeInfo info, Port dragged)
        {
            if (info == null || dragged == null) return false;
            foreach (var wrapperType in WrapperTypes(info))
            {
                var port = PortTypeSystem.Describe(wrapperType);
                // Two ports can only join if one is an input and the other an output, so a
                // candidate facing the same way as the dragged port is skipped.
                if (port == null || port.Direction == dragged.Direction) continue;
                // When dragging from an output, the candidate input's converter may accept the
                // type. When dragging from an input, the candidate output's type is checked
                // against the dragged port itself.
                bool fits = dragged.Direction == PortDirection.Output
                    ? PortTypeSystem.CanCast(dragged.DataType, port.DataType, port.Converter)
                    : PortTypeSystem.CanCast(port.DataType, dragged);
                if (fits) return true;
            }
            return false;
        }

        private static IEnumerable<Type> WrapperTypes(NodeInfo info)
        {
            // A null DynamicPortWrapperTypes counts as empty. These types are returned even when
            // NodeType is null.
            var result = new List<Type>(info.DynamicPortWrapperTypes ?? Array.Empty<Type>());
            if (info.NodeType == null) return result;
            result.AddRange(Cached(staticCache, info.NodeType, StaticWrappers));
            var shader = info.IsFxShader ? info.FxShaderEntry?.shader : null;
            if (shader == null)
            {
                result.AddRange(Cached(dynamicCache, info.NodeType, DynamicWrappers));
                return result;
            }
            // A shader entry's parameter ports depend on its shader, not on the module type.
            bool generator = info.FxShaderEntry.kind == FxShaderDatabase.FxEntryKind.Generator;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                string name = shader.GetPropertyName(i);
                // _MainTex, and for generators any property starting with _SR_, never becomes a
                // parameter port.
                if (name == "_MainTex" || (generator && name.StartsWith("_SR_"))) continue;
                var type = shader.GetPropertyType(i);
                // A null wrapper means that shader property type gives no port.
                var wrapper = generator ? ShaderGeneratorModule.PortWrapperTypeFor(type) : FxShaderModule.PortWrapperTypeFor(type);
                if (wrapper != null) result.Add(wrapper);
            }
            return result;
        }

        private static List<Type> Cached(Dictionary<Type, List<Type>> cache, Type nodeType, Func<Type, List<Type>> build)
        {
            if (!cache.TryGetValue(nodeType, out var types)) cache[nodeType] = types = build(nodeType);
            return types;
        }

        private static IEnumerable<FieldInfo> Fields(Type nodeType)
        {
            // The walk stops at NodeBehaviour, so its fields and those of its bases are not
            // scanned.
            for (var t = nodeType; t != null && t != typeof(NodeBehaviour); t = t.BaseType)
                foreach (var field in t.GetFields(InstanceFields)) yield return field;
        }

        private static List<Type> StaticWrappers(Type nodeType)
        {
            return Fields(nodeType)
                .Where(f => typeof(IPortWrapper).IsAssignableFrom(f.FieldType)
                    && (f.IsDefined(typeof(InputPortAttribute)) || f.IsDefined(typeof(OutputPortAttribute))))
                .Select(f => f.FieldType).Distinct().ToList();
        }

        private static List<Type> DynamicWrappers(Type nodeType)
        {
            var found = new List<Type>();
            foreach (var field in Fields(nodeType)) CollectDynamic(field.FieldType, found, 0);
            // Several fields can yield the same wrapper, so duplicates are removed before caching.
            return found.Distinct().ToList();
        }

        /// <summary>Looks through field types and their generic arguments (lists, dictionaries) for dynamic ports.</summary>
        private static void CollectDynamic(Type type, List<Type> found, int depth)
        {
            // Example: List<Dictionary<string, DynamicPort<float>>> is read at depth 0, the
            // Dictionary at 1 and the DynamicPort at 2, giving float. Anything nested deeper than
            // depth 3 is ignored.
            if (type == null || depth > 3) return;
            var marked = type.GetCustomAttribute<DynamicPortWrapperTypeAttribute>();
            if (marked != null) found.Add(marked.WrapperType);
            if (!type.IsGenericType) return;
            if (type.GetGenericTypeDefinition() == typeof(DynamicPort<>))
            {
                // For DynamicPort<T>, T itself is taken as the wrapper, and T's own arguments are
                // not searched.
                found.Add(type.GetGenericArguments()[0]);
                return;
            }
            foreach (var argument in type.GetGenericArguments()) CollectDynamic(argument, found, depth + 1);
        }
    }
}
