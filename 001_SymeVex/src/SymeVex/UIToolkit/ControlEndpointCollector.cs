/*
 * Builds a module's control endpoints by reflection. Collect walks the cached attributed fields
 * from Fields and tries each one as an input wrapper, then as an output wrapper, then as an
 * [Endpoint] ReactiveProperty, keeping the first endpoint that comes out. For marked fields,
 * FromMarkedField finds T of the ReactiveProperty<T> and calls the generic FromProperty through a
 * cached MethodInfo. Option lists come from a module member named in the attribute and are read
 * anew each time they are asked for.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UniRx;
using UnityEngine;
using Module = SymeVex.ModularSystemV2.Module;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Default endpoint list of a module: its value input ports (float, int, bool, color, string,
    /// trigger), its string and render-texture outputs (read only), then its [Endpoint] fields,
    /// ordered by their Order. Port endpoints use the same ids as the anchors GenericNode registers.
    /// </summary>
    public static class ControlEndpointCollector
    {
        /// <summary>
        /// Filled on the first Collect of each concrete type and kept for the process; the cached
        /// list itself is returned, so callers must not change it.
        /// </summary>
        private static readonly Dictionary<Type, List<FieldInfo>> fieldCache = new Dictionary<Type, List<FieldInfo>>();
        /// <summary>
        /// Looked up once by name so that FromMarkedField can close FromProperty over a type known
        /// only at run time; the flags match its private static declaration.
        /// </summary>
        private static readonly MethodInfo fromPropertyMethod =
            typeof(ControlEndpointCollector).GetMethod(nameof(FromProperty), BindingFlags.NonPublic | BindingFlags.Static);

        public static IEnumerable<ControlEndpoint> Collect(Module module)
        {
            var result = new List<ControlEndpoint>();
            // A null module gives an empty list, never null.
            if (module == null) return result;

            foreach (var field in Fields(module.GetType()))
            {
                ControlEndpoint endpoint = null;
                var input = field.GetCustomAttribute<InputPortAttribute>();
                var output = field.GetCustomAttribute<OutputPortAttribute>();
                var marked = field.GetCustomAttribute<EndpointAttribute>();
                // A field with several attributes yields the first kind that succeeds, so an input
                // wrapper of an unhandled type falls through to the output and [Endpoint] checks.
                if (input != null)
                    endpoint = FromInput(field.GetValue(module), PortId(input.PortID, field), input.Label ?? field.Name, input.Order);
                if (endpoint == null && output != null)
                    endpoint = FromOutput(field.GetValue(module), PortId(output.PortID, field), output.Label ?? field.Name, output.Order);
                if (endpoint == null && marked != null)
                    endpoint = FromMarkedField(module, field, marked);
                if (endpoint != null) result.Add(endpoint);
            }
            // OrderBy is stable, so equal Order values keep field order, and derived-class fields
            // come before base-class fields because Fields walks upward from the concrete type.
            return result.OrderBy(e => e.Order).ToList();
        }

        private static List<FieldInfo> Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var cached)) return cached;
            var fields = new List<FieldInfo>();
            // Private fields are declared per class, so each level of the hierarchy is read.
            for (var t = type; t != null && t != typeof(Module); t = t.BaseType)
            {
                // Fields declared on Module itself are never collected, since the walk stops
                // before it; DeclaredOnly keeps each inherited field from being listed again at
                // every level.
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(InputPortAttribute)) || f.IsDefined(typeof(OutputPortAttribute)) || f.IsDefined(typeof(EndpointAttribute)))
                        fields.Add(f);
                }
            }
            fieldCache[type] = fields;
            return fields;
        }

        /// <summary>
        /// A null or empty port id falls back to the field name, e.g. PortID "" on a field named
        /// speed gives "speed".
        /// </summary>
        private static string PortId(string portId, FieldInfo field) => !string.IsNullOrEmpty(portId) ? portId : field.Name;

        private static ControlEndpoint FromInput(object wrapper, string id, string label, int order)
        {
            switch (wrapper)
            {
                // Each lambda holds the wrapper read at collect time, so it keeps driving that
                // instance even if the field is later assigned a new one.
                case FloatInput f: return new FloatEndpoint(id, label, () => f.Value, v => f.Value = v, f.OnFloatChanged, order: order);
                case IntInput i: return new IntEndpoint(id, label, () => i.Value, v => i.Value = v, i.OnIntChanged, order: order);
                case BoolInput b: return new BoolEndpoint(id, label, () => b.Value, v => b.Value = v, b.OnBoolChanged, order: order);
                case ColorInput c: return new ColorEndpoint(id, label, () => c.Value, v => c.Value = v, c.OnColorChanged, order: order);
                // SetAndForceNotify goes in as the push action, so Push raises a change even for
                // unchanged text.
                case StringInput s: return new TextEndpoint(id, label, () => s.Value, v => s.Value = v, s.OnStringChanged, false, order, s.SetAndForceNotify);
                case TriggerInput t: return new TriggerEndpoint(id, label, t.Fire, t.OnTriggerChanged, order: order);
                default: return null;
            }
        }

        private static ControlEndpoint FromOutput(object wrapper, string id, string label, int order)
        {
            switch (wrapper)
            {
                case StringOutput s:
                    // Port is checked on every read, and Defer delays the lookup until
                    // subscription, so a port that is still null here is picked up later; a null
                    // port or a non-string value reads as null text.
                    return new TextEndpoint(id, label, () => s.Port?.Value.Value as string, null,
                        Observable.Defer(() => s.Port != null ? s.Port.Value.Select(v => v as string) : Observable.Empty<string>()), true, order);
                case RenderTextureOutput r:
                    return new TextureEndpoint(id, label, () => r.RenderTexture, order: order);
                default: return null;
            }
        }

        private static ControlEndpoint FromMarkedField(Module module, FieldInfo field, EndpointAttribute attribute)
        {
            var property = field.GetValue(module);
            Type valueType = null;
            // Walking base types also resolves T for subclasses of ReactiveProperty<T>; a null
            // field value leaves valueType null and ends in the warning.
            for (var t = property?.GetType(); t != null && valueType == null; t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ReactiveProperty<>)) valueType = t.GetGenericArguments()[0];
            }
            if (valueType == null)
            {
                Debug.LogWarning($"[ControlEndpointCollector] {module.GetType().Name}.{field.Name} is not a ReactiveProperty");
                return null;
            }
            var options = OptionsSource(module, attribute.Options);
            // Reflection Invoke wraps anything FromProperty throws in a TargetInvocationException.
            return (ControlEndpoint)fromPropertyMethod.MakeGenericMethod(valueType).Invoke(null, new object[] { property, attribute, options });
        }

        private static ControlEndpoint FromProperty<T>(ReactiveProperty<T> property, EndpointAttribute a, Func<IList> options)
        {
            string id = a.Id, label = a.Label;
            // Enums are tested first, so an enum property becomes an options endpoint even without
            // an Options member.
            if (typeof(T).IsEnum)
            {
                return new OptionsEndpoint(id, label, () => Key(property.Value), raw =>
                {
                    // Keys are underlying integers: Key gives "2" for an enum value of 2, and "2"
                    // is accepted back only if that number is a defined member, while text like
                    // "abc" or an undefined number is ignored.
                    if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) && Enum.IsDefined(typeof(T), Enum.ToObject(typeof(T), n)))
                        property.Value = (T)Enum.ToObject(typeof(T), n);
                }, property.Select(v => Key(v)), () => Enum.GetValues(typeof(T)).Cast<object>().Select(v => new ControlOption(Key(v), v.ToString())).ToList(), a.Order);
            }
            // With an options member, an int property acts as an index into the list, e.g.
            // {"A","B"} gives keys "0" and "1", and choosing "1" sets the int to 1.
            if (options != null && property is ReactiveProperty<int> index)
            {
                return new OptionsEndpoint(id, label, () => Key(index.Value), raw =>
                {
                    if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) index.Value = i;
                }, index.Select(v => Key(v)), () => ToOptions(options(), true), a.Order);
            }
            if (options != null && property is ReactiveProperty<string> choice)
            {
                // A null string is shown and streamed as "".
                return new OptionsEndpoint(id, label, () => choice.Value ?? "", v => choice.Value = v,
                    choice.Select(v => v ?? ""), () => ToOptions(options(), false), a.Order);
            }
            switch (property)
            {
                case ReactiveProperty<float> f: return new FloatEndpoint(id, label, () => f.Value, v => f.Value = v, f, order: a.Order);
                case ReactiveProperty<int> i: return new IntEndpoint(id, label, () => i.Value, v => i.Value = v, i, order: a.Order);
                case ReactiveProperty<bool> b: return new BoolEndpoint(id, label, () => b.Value, v => b.Value = v, b, order: a.Order);
                case ReactiveProperty<Color> c: return new ColorEndpoint(id, label, () => c.Value, v => c.Value = v, c, order: a.Order);
                // This constructor wires the property's SetValueAndForceNotify as the push action.
                case ReactiveProperty<string> s: return new TextEndpoint(id, label, s, a.Order);
                default:
                    Debug.LogWarning($"[ControlEndpointCollector] endpoint '{id}' has unsupported type {typeof(T).Name}");
                    return null;
            }
        }

        /// <summary>
        /// Convert.ToInt64 handles both boxed ints and boxed enums, e.g. 3 gives "3".
        /// </summary>
        private static string Key(object value) => Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);

        private static List<ControlOption> ToOptions(IList list, bool indexKeys)
        {
            var result = new List<ControlOption>();
            if (list == null) return result;
            for (int i = 0; i < list.Count; i++)
            {
                // ControlOption items are kept as they are, strings are wrapped, and anything else
                // is skipped; index keys come from the original position, so {"A", 5, "B"} gives
                // keys "0" and "2".
                if (list[i] is ControlOption option) result.Add(option);
                else if (list[i] is string text) result.Add(new ControlOption(indexKeys ? i.ToString(CultureInfo.InvariantCulture) : text, text));
            }
            return result;
        }

        /// <summary>Reads the named member each time it is asked, so live lists stay current.</summary>
        private static Func<IList> OptionsSource(Module module, string memberName)
        {
            // Null means no options, and FromProperty then builds a plain value endpoint.
            if (string.IsNullOrEmpty(memberName)) return null;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
            // A field is tried before a property and a property before a parameterless method, so
            // a field wins when names clash; a member whose value is not an IList gives a null
            // list, which ToOptions turns into no options.
            for (var t = module.GetType(); t != null; t = t.BaseType)
            {
                var field = t.GetField(memberName, flags);
                // Only the member lookup happens now; the value is read on each call.
                if (field != null) return () => field.GetValue(field.IsStatic ? null : module) as IList;
                var prop = t.GetProperty(memberName, flags);
                if (prop != null) return () => prop.GetValue(module) as IList;
                var method = t.GetMethod(memberName, flags, null, Type.EmptyTypes, null);
                if (method != null) return () => method.Invoke(method.IsStatic ? null : module, null) as IList;
            }
            Debug.LogWarning($"[ControlEndpointCollector] options member '{memberName}' not found on {module.GetType().Name}");
            return null;
        }
    }
}
