/*
 * Walks an object graph by reflection and passes every string field, or string list element,
 * marked as a package dependency to a caller-supplied rewriter, storing back whatever different
 * value it returns. Visit enters at the root. VisitObject asks PlanFor for a cached per-type list
 * of fields to touch, rewrites dependency strings and recurses into nested serializable objects
 * and list elements. For fields marked as polymorphic JSON it calls VisitJson, which reads the
 * stored type name, restores the object with JsonUtility, walks it, and serializes it again only
 * if something changed. Plans, types still being planned and resolved type names are kept in
 * static collections shared by every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SymeVex.Content
{
    /// <summary>
    /// パッケージ参照の走査を一か所に。
    /// Shader/Test/Face/Fx/UVMap のフィールドを「パッケージ参照」とだけ印付けしておけば、
    /// Export も Import も型ごとの知識を持たずにそれを見つけ、正しく書き換える。
    /// 新しいデータ型は印をつけるだけでよく、Export 側の取りこぼしが起きなくなる。
    /// </summary>
    public static class PackageDependencyWalker
    {
        /// <summary>参照文字列を書き換える。返り値が新しい値。</summary>
        public delegate string Rewriter(PackageDependencyKind kind, string value, object owner);

        /// <summary>
        /// Objects at depth 0 through 16 are visited; VisitObject returns false from depth 17 on,
        /// so a reference that deep is left as it is and a cyclic graph cannot recurse without end.
        /// </summary>
        private const int MaxDepth = 16;

        /// <param name="onObject">
        /// JSON から復元したオブジェクト1個ごとに1回呼ぶ。true を返したら、参照フィールドが
        /// 書き換わっていなくてもそのオブジェクトを JSON へ書き戻す。
        /// </param>
        public static bool Visit(object root, Rewriter rewrite, Func<string, bool> jsonFilter = null, Func<object, bool> onObject = null)
        {
            // A null root yields false, meaning nothing was rewritten.
            if (root == null) return false;
            // The result is true when any field, list element or nested JSON entry anywhere below
            // the root changed.
            return VisitObject(root, rewrite, jsonFilter, onObject, 0);
        }

        /// <summary>
        /// Returns true if anything in target or below it changed; callers use that to decide
        /// whether a value-type copy must be stored back.
        /// </summary>
        private static bool VisitObject(object target, Rewriter rewrite, Func<string, bool> jsonFilter, Func<object, bool> onObject, int depth)
        {
            if (target == null || depth > MaxDepth) return false;
            var changed = false;
            foreach (var plan in PlanFor(target.GetType()))
            {
                // For a struct-typed field this is a boxed copy, so changes made to it reach
                // target only through the SetValue further down.
                var value = plan.field.GetValue(target);
                if (value == null) continue;

                if (plan.role == FieldRole.Dependency)
                {
                    // 単一参照か、参照のリストか
                    if (value is string one)
                    {
                        // The rewriter gets the kind from the field's attribute and, as owner, the
                        // object that holds the field.
                        var replaced = rewrite(plan.kind, one, target);
                        // Ordinal comparison: returning the same string leaves the field untouched
                        // and does not count as a change.
                        if (!string.Equals(replaced, one, StringComparison.Ordinal))
                        {
                            plan.field.SetValue(target, replaced);
                            changed = true;
                        }
                    }
                    else if (value is IList list)
                    {
                        for (var i = 0; i < list.Count; i++)
                        {
                            // Null entries are not strings and are skipped without calling the
                            // rewriter.
                            if (!(list[i] is string element)) continue;
                            var replaced = rewrite(plan.kind, element, target);
                            if (string.Equals(replaced, element, StringComparison.Ordinal)) continue;
                            // The list is updated in place, so the field still points to the same
                            // list and needs no SetValue.
                            list[i] = replaced;
                            changed = true;
                        }
                    }
                    continue;
                }

                if (plan.role == FieldRole.PolymorphicJson)
                {
                    // 多態の値は JSON 文字列で保存されているので、復元して走査し、
                    // 変わったものだけ JSON へ書き戻す。jsonFilter が false を返す JSON には触らない。
                    var list = (IList)value;
                    for (var i = 0; i < list.Count; i++)
                    {
                        if (!(list[i] is string json) || json.Length == 0) continue;
                        // The filter sees the raw JSON, so the caller can skip an entry before any
                        // parsing.
                        if (jsonFilter != null && !jsonFilter(json)) continue;
                        // Nested JSON counts as one more level of depth. A null result means
                        // unchanged or unreadable, and the original string is kept.
                        var replaced = VisitJson(json, rewrite, jsonFilter, onObject, depth + 1);
                        if (replaced == null) continue;
                        list[i] = replaced;
                        changed = true;
                    }
                    continue;
                }

                // 入れ物（List<FilterSettingPair> や List<LineData>）の中に値型が入っている場合、
                // 要素を IList から取り出して書き換えても元のリストには反映されない。
                // 値型は書き戻して初めて変わるので、ここで書き戻す。
                if (value is IList elements)
                {
                    for (var i = 0; i < elements.Count; i++)
                    {
                        var element = elements[i];
                        if (element == null) continue;
                        if (!VisitObject(element, rewrite, jsonFilter, onObject, depth + 1)) continue;
                        // Example: for a List of structs the element is a boxed copy, and only
                        // this write-back puts the edited copy into the list; reference-type
                        // elements were already changed in place.
                        if (element.GetType().IsValueType) elements[i] = element;
                        changed = true;
                    }
                    continue;
                }

                // A single nested object; the write-back below is needed only for struct fields,
                // whose GetValue result was a copy.
                if (!VisitObject(value, rewrite, jsonFilter, onObject, depth + 1)) continue;
                if (plan.field.FieldType.IsValueType) plan.field.SetValue(target, value);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Used to read only the typeName key from a stored entry; JsonUtility ignores the other
        /// keys for this type.
        /// </summary>
        [Serializable]
        private class TypeHeader
        {
            public string typeName;
        }

        /// <summary>
        /// Returns the new JSON, or null when the entry is unchanged, unreadable, of an unknown
        /// type or has nothing to walk.
        /// </summary>
        private static string VisitJson(string json, Rewriter rewrite, Func<string, bool> jsonFilter, Func<object, bool> onObject, int depth)
        {
            // 読めない1件で全体を止めず、その1件だけをそのまま残す。
            object instance;
            try
            {
                // 先に型名だけ読み、その型で復元する
                var header = JsonUtility.FromJson<TypeHeader>(json);
                // A missing or empty type name resolves to null and the entry is left as it is.
                var resolved = header == null ? null : ResolveType(header.typeName);
                if (resolved == null)
                    return null;

                // 参照文字列の印がない型でも、onObject が中身を見られるなら復元する
                if (onObject == null && PlanFor(resolved).Length == 0)
                    return null;

                // Restores the entry as its own concrete type, so the fields of that type are what
                // PlanFor sees.
                instance = JsonUtility.FromJson(json, resolved);
            }
            catch (ArgumentException exception)
            {
                // Only ArgumentException is caught here; the entry stays unchanged and the walk
                // goes on with the next one.
                Debug.LogError($"[SynapsePackage] 保存データの1件を読めないので、そのまま残す\n{exception}");
                return null;
            }
            if (instance == null) return null;

            // Uses the depth as passed in, because the caller already added one for the nested
            // entry.
            var changed = VisitObject(instance, rewrite, jsonFilter, onObject, depth);
            // onObject runs after the walk, so it sees already rewritten references; returning
            // true forces re-serialization even when no reference changed.
            if (onObject != null && onObject(instance))
                changed = true;
            if (!changed)
                return null;
            return JsonUtility.ToJson(instance);
        }

        // --- 型解決とフィールドの計画（型ごとに控える）---

        private static readonly Dictionary<Type, FieldPlan[]> planByType = new();
        /// <summary>
        /// One shared empty array stands for "nothing to visit"; callers test Length == 0 rather
        /// than identity.
        /// </summary>
        private static readonly FieldPlan[] NoPlan = new FieldPlan[0];

        // 計画を組み立て中の型。ここにある型の計画はまだ決まっていない。
        private static readonly HashSet<Type> building = new();

        // 型名→型の解決結果。見つからなかった名前も null で控え、アセンブリを舐め直さない。
        private static readonly Dictionary<string, Type> typeByName = new(StringComparer.Ordinal);

        /// <summary>
        /// Searches the loaded assemblies in the order GetAssemblies returns them, and the first
        /// match wins. A miss is cached as null, so that name stays unresolved for the rest of the
        /// session even if a matching assembly loads later.
        /// </summary>
        private static Type ResolveType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName)) return null;
            if (typeByName.TryGetValue(typeName, out var resolved)) return resolved;

            Type found = null;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                found = assembly.GetType(typeName, false);
                if (found != null) break;
            }
            typeByName[typeName] = found;
            return found;
        }

        /// <summary>
        /// Memoized per type. Marked string fields become Dependency, marked string lists become
        /// PolymorphicJson, and fields whose type or element type is walkable and can itself hold
        /// references become Container. A type with none of these gets NoPlan, and VisitObject then
        /// loops over nothing.
        /// </summary>
        private static FieldPlan[] PlanFor(Type type)
        {
            if (planByType.TryGetValue(type, out var cached)) return cached;

            // 循環に備えて先に空で登録しておく
            planByType[type] = NoPlan;
            // If a field's type leads back to this type, the nested PlanFor call returns the
            // NoPlan placeholder at once instead of recursing forever, and the building set lets
            // that field be kept anyway.
            building.Add(type);

            var plans = new List<FieldPlan>();
            // 自己参照の容器（同じ型のリストなど）は、計画が決まる前には中身の有無を判定できない。
            // 後へ回し、ほかに走査する項目があるときだけ加える
            var containers = new List<FieldInfo>();
            foreach (var field in SerializedFields(type))
            {
                var dependency = field.GetCustomAttribute<PackageDependencyAttribute>();
                if (dependency != null && IsStringOrStrings(field.FieldType))
                {
                    plans.Add(new FieldPlan { field = field, role = FieldRole.Dependency, kind = dependency.Kind });
                    continue;
                }

                if (field.GetCustomAttribute<PackagePolymorphicJsonAttribute>() != null && IsStrings(field.FieldType))
                {
                    plans.Add(new FieldPlan { field = field, role = FieldRole.PolymorphicJson });
                    continue;
                }

                // A field that is not an array or a List is judged by its own type.
                var elementType = ElementType(field.FieldType) ?? field.FieldType;
                if (!IsWalkable(elementType)) continue;

                // Example: a Node type with a dependency string and a List of Node children keeps
                // the children, because the dependency gives it a plan. A Node with only the
                // children gets NoPlan, since nothing in its tree could change.
                if (elementType == type)
                    containers.Add(field);
                // A type whose plan is still being built may yet hold references, so it is kept.
                else if (building.Contains(elementType) || PlanFor(elementType).Length != 0)
                    plans.Add(new FieldPlan { field = field, role = FieldRole.Container });
            }
            // Same-type containers are added only once this type is known to have something else
            // to visit.
            if (plans.Count > 0)
            {
                foreach (var field in containers)
                    plans.Add(new FieldPlan { field = field, role = FieldRole.Container });
            }

            var result = plans.Count == 0 ? NoPlan : plans.ToArray();
            // Replaces the NoPlan placeholder registered at the start.
            planByType[type] = result;
            building.Remove(type);
            return result;
        }

        /// <summary>
        /// Walks from the type up through its base classes. DeclaredOnly yields each field once,
        /// and the filters keep what JsonUtility keeps: public or [SerializeField], and not
        /// [NonSerialized].
        /// </summary>
        private static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var current = type; current != null && current != typeof(object); current = current.BaseType)
            {
                foreach (var field in current.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized) continue; // JsonUtility が捨てるフィールドには印も何も無関係
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
                    yield return field;
                }
            }
        }

        private static bool IsStringOrStrings(Type type) => type == typeof(string) || IsStrings(type);
        private static bool IsStrings(Type type) => ElementType(type) == typeof(string);

        /// <summary>
        /// Only arrays and List of T count as collections; any other collection type returns null
        /// and is treated as a plain object.
        /// </summary>
        private static Type ElementType(Type type)
        {
            if (type.IsArray) return type.GetElementType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                return type.GetGenericArguments()[0];
            return null;
        }

        private static bool IsWalkable(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return false;
            if (typeof(UnityEngine.Object).IsAssignableFrom(type)) return false; // シーン上の参照。保存対象外
            // Types without [Serializable] are skipped, because JsonUtility does not serialize
            // them as nested objects.
            if (!type.IsSerializable) return false;
            // プロジェクト外の型（Event<> や UnityEvent など）を何千も抱えるだけなので打ち切る
            var assembly = type.Assembly;
            // Types from the core library and from the assembly that defines Vector3 are never
            // walked.
            return assembly != typeof(object).Assembly && assembly != typeof(UnityEngine.Vector3).Assembly;
        }

        /// <summary>
        /// Cached decision for one field; kind is read only when role is Dependency.
        /// </summary>
        private sealed class FieldPlan
        {
            public FieldInfo field;
            public FieldRole role;
            public PackageDependencyKind kind;
        }

        private enum FieldRole { Dependency, PolymorphicJson, Container }
    }
}
