// Stand-in for the Unity engine's serializer rules (which fields Unity serializes), used by Instantiate and JsonUtility.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class SerializedFields
    {
        static readonly ConcurrentDictionary<Type, FieldInfo[]> s_Fields = new ConcurrentDictionary<Type, FieldInfo[]>();
        const int MaxDepth = 10;

        static bool IsStandIn(Type t) => t.Assembly == typeof(Object).Assembly;

        // Public and [SerializeField] instance fields of serializable types, base classes first; [NonSerialized],
        // readonly and const fields are skipped. Stand-in types keep their private state too, unless [NonSerialized].
        public static FieldInfo[] Of(Type type) => s_Fields.GetOrAdd(type, t =>
        {
            var chain = new List<Type>();
            for (var b = t; b != null && b != typeof(object) && b != typeof(ValueType) && b != typeof(Object)
                            && b != typeof(Component) && b != typeof(Behaviour) && b != typeof(MonoBehaviour) && b != typeof(ScriptableObject); b = b.BaseType)
                chain.Insert(0, b);
            var list = new List<FieldInfo>();
            foreach (var b in chain)
                foreach (var f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly || f.IsLiteral) continue;
                    bool reference = f.IsDefined(typeof(SerializeReference), false);
                    bool marked = f.IsPublic || f.IsDefined(typeof(SerializeField), false) || reference || IsStandIn(b);
                    if (!marked) continue;
                    if (reference ? f.FieldType.IsValueType : !IsSerializableType(f.FieldType)) continue;
                    list.Add(f);
                }
            return list.ToArray();
        });

        public static bool IsSerializableType(Type t)
        {
            if (IsLeaf(t) || typeof(Object).IsAssignableFrom(t)) return true;
            var elem = ElementType(t);
            if (elem != null) return ElementType(elem) == null && IsSerializableType(elem);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.IsGenericTypeDefinition || t.IsPointer) return false;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>)) return false;
            return t.IsSerializable && !typeof(IDictionary).IsAssignableFrom(t);
        }

        // Values copied as they are: primitives, strings, enums and the engine's own structs.
        static bool IsLeaf(Type t) => t.IsPrimitive || t == typeof(string) || t.IsEnum || t == typeof(decimal) || (t.IsValueType && IsStandIn(t));

        // T of T[] or List<T>; null for anything else.
        public static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 ? t.GetElementType() : null;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return t.GetGenericArguments()[0];
            return null;
        }

        public static object NewInstance(Type t) =>
            t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true)
                : RuntimeHelpers.GetUninitializedObject(t);

        // Copies the serialized fields of src into dst, as Instantiate does: nested serializable objects and
        // lists are copied, engine object references are remapped through map (originals to clones).
        public static void CopyFields(object src, object dst, Dictionary<Object, Object> map) => CopyFields(src, dst, map, 0);

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            // In this stub, fields marked [SerializeReference] are copied the same way as the
            // others. A null one whose declared type is a concrete serializable class comes back
            // as a new instance, and an object reached through two fields becomes two separate
            // copies. Unity keeps such fields null and keeps shared references shared in the
            // clone.
            foreach (var f in Of(src.GetType()))
                f.SetValue(dst, CopyValue(f.GetValue(src), f.FieldType, map, depth + 1, !IsStandIn(f.DeclaringType)));
        }

        static object CopyValue(object v, Type declared, Dictionary<Object, Object> map, int depth, bool unityNulls)
        {
            if (v == null)
            {
                // Unity's serializer never leaves a serializable class, array or list null.
                if (!unityNulls || depth > MaxDepth || typeof(Object).IsAssignableFrom(declared) || declared == typeof(string)) return null;
                if (declared.IsArray) return Array.CreateInstance(declared.GetElementType(), 0);
                if (ElementType(declared) != null || (!declared.IsAbstract && !declared.IsInterface && IsSerializableType(declared))) return NewInstance(declared);
                return null;
            }
            if (v is Object o) return map != null && map.TryGetValue(o, out var mapped) ? mapped : o;
            var t = v.GetType();
            if (IsLeaf(t)) return v;
            if (depth > MaxDepth) return null;
            if (t.IsArray)
            {
                var src = (Array)v;
                var arr = Array.CreateInstance(t.GetElementType(), src.Length);
                for (int i = 0; i < src.Length; i++) arr.SetValue(CopyValue(src.GetValue(i), t.GetElementType(), map, depth + 1, unityNulls), i);
                return arr;
            }
            var elem = ElementType(t);
            if (elem != null)
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in (IList)v) list.Add(CopyValue(item, elem, map, depth + 1, unityNulls));
                return list;
            }
            if (!IsSerializableType(t)) return v;
            var copy = NewInstance(t);
            CopyFields(v, copy, map, depth);
            return copy;
        }
    }
}
