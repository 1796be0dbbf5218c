/*
 * Decides whether a value type may flow into a port, and describes port wrapper types by building
 * one of each. CanCast accepts an exact type match, any object-typed source, or a source that the
 * target wrapper's converter accepts. Describe builds a wrapper and lets its Port setter stamp a
 * throwaway Port. It then reads back the data type, direction and converter, caching the result
 * per type in a static dictionary.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.UIToolkit
{
    // Port type compatibility checks and cached descriptions of wrapper types.
    public static class PortTypeSystem
    {
        public sealed class WrapperInfo
        {
            public Type DataType;
            public PortDirection Direction;
            public ITypeConverter Converter;

            /// <summary>
            /// A null or object data type marks a port that takes any value.
            /// </summary>
            public bool IsAny => DataType == null || DataType == typeof(object);
        }
        /// <summary>
        /// Null entries are stored too, so a type that is not a concrete wrapper, or that failed to
        /// probe, is never probed again.
        /// </summary>
        private static readonly Dictionary<Type, WrapperInfo> cache = new Dictionary<Type, WrapperInfo>();

        /// <summary>
        /// Example: an int source into a TriggerInput port (DataType Unit) fails the first two
        /// tests but passes because TriggerInput.CanConvertFrom accepts int; a string source
        /// returns false.
        /// </summary>
        public static bool CanCast(Type sourceType, Type targetDataType, ITypeConverter targetConverter)
        {
            if (sourceType == targetDataType)
            {
                return true;
            }

            if (sourceType == typeof(object))
            {
                return true;
            }

            return targetConverter != null && targetConverter.CanConvertFrom(sourceType);
        }

        public static bool CanCast(Type sourceType, Port targetPort)
        {
            // The port's wrapper acts as its converter only when it implements ITypeConverter;
            // otherwise only the two type tests apply.
            return CanCast(sourceType, targetPort.DataType, targetPort.Wrapper as ITypeConverter);
        }

        /// <summary>
        /// Temporarily constructs one port-bearing wrapper on a probe port and
        /// reads its authored DataType/Direction/ITypeConverter. The result is
        /// cached per wrapper type.
        /// </summary>
        public static WrapperInfo Describe(Type wrapperType)
        {
            if (wrapperType == null)
            {
                return null;
            }

            if (cache.TryGetValue(wrapperType, out var cached))
            {
                return cached;
            }

            WrapperInfo info = null;
            if (typeof(IPortWrapper).IsAssignableFrom(wrapperType) && !wrapperType.IsAbstract)
            {
                try
                {
                    var instance = CreateInstance(wrapperType) as IPortWrapper;
                    if (instance != null)
                    {
                        var probe = new Port();
                        // Assigning the port runs the wrapper's setter, which writes its direction
                        // and data type onto the probe; for TriggerOutput that gives Output and
                        // Unit, with no converter.
                        instance.Port = probe;
                        info = new WrapperInfo
                        {
                            DataType = probe.DataType,
                            Direction = probe.Direction,
                            Converter = instance as ITypeConverter
                        };
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"[PortTypeSystem] Failed to probe wrapper {wrapperType.Name}: {e}");
                }
            }

            cache[wrapperType] = info;
            return info;
        }

        private static object CreateInstance(Type type)
        {
            // A parameterless constructor wins. Otherwise the first public constructor whose
            // parameters all have defaults is invoked with those defaults, and the result is null
            // when none qualifies.
            var ctor = type.GetConstructor(Type.EmptyTypes);
            if (ctor != null)
            {
                return ctor.Invoke(null);
            }

            foreach (var candidate in type.GetConstructors())
            {
                var parameters = candidate.GetParameters();
                var usable = true;
                foreach (var parameter in parameters)
                {
                    if (!parameter.HasDefaultValue)
                    {
                        usable = false;
                        break;
                    }
                }

                if (!usable)
                {
                    continue;
                }

                var args = new object[parameters.Length];
                for (var i = 0; i < parameters.Length; i++)
                {
                    args[i] = parameters[i].DefaultValue;
                }

                return candidate.Invoke(args);
            }

            return null;
        }
    }
}
