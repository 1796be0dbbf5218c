using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using SymeVex.ModularSystemV2;
using Module = SymeVex.ModularSystemV2.Module;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.SynapseApps
{
    // Lists the node types apps can instantiate: every node type that is reachable through the Add-menu catalog
    // (NodeLibrary.Categories), excluding presets. ShaderFx nodes and bundle-directory nodes are listed per entry.
    //
    // Reflection-based and defensively wrapped per node: a single node type whose catalog metadata can't be walked
    // is skipped with a warning rather than failing the whole catalog. Results are cached; the cache is
    // invalidated when the NodeLibrary changes, so the catalog never goes stale.
    public static class NodeCatalog
    {
        /// <summary>
        /// DeclaredOnly makes each GetFields/GetProperties call return only members of that exact
        /// class, so CollectSettable walks the base chain itself and inherited members are reported
        /// once per declaring class.
        /// </summary>
        private const BindingFlags MemberFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        // Maps every wrapper port type (FloatInput, FloatOutput, TriggerInput, ColorOutput, ...) to the small
        // port-type name the app protocol uses ("float" | "int" | "bool" | "string" | "trigger" | "Color" | ...).
        // An input and an output of the same family share the same key, so connection-match works with plain
        // string equality.
        private static readonly Dictionary<string, string> WrapperTypeNames = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "FloatInput",   "float" },   { "FloatOutput",   "float" },
            { "IntInput",     "int" },     { "IntOutput",     "int" },
            { "BoolInput",    "bool" },    { "BoolOutput",    "bool" },
            { "StringInput",  "string" },  { "StringOutput",  "string" },
            { "TriggerInput", "trigger" }, { "TriggerOutput", "trigger" },
            { "ColorInput",   "Color" },   { "ColorOutput",   "Color" },
            { "RectInput",    "Rect" },    { "RectOutput",    "Rect" },
            { "RenderTextureInput",  "RenderTexture" }, { "RenderTextureOutput",  "RenderTexture" },
            { "DMXInput",      "DMXFrame" },      { "DMXOutput",      "DMXFrame" },
            { "FxChainInput",   "FxChainChangedData" },  { "FxChainOutput",   "FxChainChangedData" },
            { "BlobInput",    "BlobData" },        { "BlobOutput",    "BlobData" },
            { "LayerInput",   "LayerRef" },        { "LayerOutput",   "LayerRef" }
        };

        /// <summary>
        /// Null means stale or never built; Get rebuilds on the next call after Invalidate.
        /// </summary>
        private static List<NodeTypeInfo> cached;
        private static bool subscribedToLibraryChanges;

        // The member types set_params accepts directly, and as the type of a writable `Value` wrapper property.
        private static readonly Dictionary<Type, string> SettablePrimitiveNames = new Dictionary<Type, string>
        {
            { typeof(float),  "float" },
            { typeof(int),    "int" },
            { typeof(bool),   "bool" },
            { typeof(string), "string" },
        };

        /// <summary>
        /// The returned list is the shared cached instance, so callers must not mutate the
        /// NodeTypeInfo entries or their lists.
        /// </summary>
        public static IReadOnlyList<NodeTypeInfo> Get()
        {
            // Lazily subscribe the first time the supported-node list is actually requested so we don't pin a
            // listener on the static event from app modules that never touch the catalog.
            if (!subscribedToLibraryChanges)
            {
                // Set before subscribing so repeated calls never add a second Invalidate handler
                // to the static event.
                subscribedToLibraryChanges = true;
                NodeLibrary.OnLibraryChanged += Invalidate;
            }
            return cached ?? (cached = Build());
        }

        public static void Invalidate()
        {
            cached = null;
        }

        public static JArray ToJson()
        {
            return new JArray(Get().Select(ToJson));
        }

        private static JObject ToJson(NodeTypeInfo node)
        {
            return new JObject
            {
                ["id"] = node.Id,
                ["title"] = node.Title,
                ["category"] = node.Category,
                ["description"] = node.Description ?? "",
                ["inputs"] = new JArray(node.Inputs.Select(PortToJson)),
                ["outputs"] = new JArray(node.Outputs.Select(PortToJson)),
                ["settable"] = new JArray(node.Settable.Select(s => new JObject
                {
                    ["path"] = s.Path,
                    ["type"] = s.Type,
                })),
            };
        }

        /// <summary>
        /// Missing id or name serialize as empty strings and a missing type as "object", so every
        /// port entry always carries all three keys.
        /// </summary>
        private static JObject PortToJson(PortInfo port)
        {
            return new JObject
            {
                ["id"] = port.Id ?? "",
                ["name"] = port.Name ?? "",
                ["type"] = port.Type ?? "object",
            };
        }

        /// <summary>
        /// A node type that appears in several categories is listed only under the first category
        /// enumerated, apart from ShaderFx and bundle-directory entries.
        /// </summary>
        private static List<NodeTypeInfo> Build()
        {
            var result = new List<NodeTypeInfo>();
            var seenTypes = new HashSet<Type>();
            foreach (var category in NodeLibrary.Categories)
            {
                foreach (var nodeInfo in category.Value)
                {
                    if (nodeInfo?.NodeType == null || nodeInfo.IsPreset) continue;
                    // The ShaderFx node type is reused by several catalog entries — dedupe would collapse them to
                    // one entry, so list ShaderFx and any bundle-directory nodes unconditionally.
                    if (!nodeInfo.IsFxShader && string.IsNullOrEmpty(nodeInfo.ShaderFxBundleDirectory)
                        && !seenTypes.Add(nodeInfo.NodeType)) continue;
                    var nodeType = TryBuildNode(category.Key, nodeInfo);
                    if (nodeType != null) result.Add(nodeType);
                }
            }
            // Ordinal ordering by category then title keeps the output stable across rebuilds
            // regardless of dictionary enumeration order.
            return result.OrderBy(n => n.Category, StringComparer.Ordinal).ThenBy(n => n.Title, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Any exception while reflecting a node is caught here, so one failing type returns null
        /// and is dropped from the list instead of aborting Build.
        /// </summary>
        private static NodeTypeInfo TryBuildNode(string category, NodeInfo nodeInfo)
        {
            try
            {
                var type = nodeInfo.NodeType;
                var info = new NodeTypeInfo
                {
                    Id = nodeInfo.ID,
                    Title = nodeInfo.CanonicalNameOrName,
                    Category = category,
                    Description = nodeInfo.Description,
                    IsUserInstalled = nodeInfo.IsUserInstalled,
                };
                CollectPorts(type, info);
                CollectSettable(type, info);
                return info;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[NodeCatalog] Skipping node type '{nodeInfo?.NodeType?.Name ?? nodeInfo?.ID}': {ex.Message}");
                return null;
            }
        }

        private static void CollectPorts(Type type, NodeTypeInfo info)
        {
            // Ports are read from public and non-public fields, including inherited public ones;
            // inherited private fields are not returned by GetFields and so are not seen.
            var fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            var inputs = new List<(int order, PortInfo port)>();
            var outputs = new List<(int order, PortInfo port)>();
            foreach (var field in fields)
            {
                var input = field.GetCustomAttribute<InputPortAttribute>();
                // The port id falls back to the label and then the field name when PortID is null
                // or empty; the display name skips PortID.
                if (input != null)
                    inputs.Add((input.Order, new PortInfo { Id = !string.IsNullOrEmpty(input.PortID) ? input.PortID : (input.Label ?? field.Name), Name = input.Label ?? field.Name, Type = WrapperDataTypeName(field.FieldType) }));
                var output = field.GetCustomAttribute<OutputPortAttribute>();
                if (output != null)
                    outputs.Add((output.Order, new PortInfo { Id = !string.IsNullOrEmpty(output.PortID) ? output.PortID : (output.Label ?? field.Name), Name = output.Label ?? field.Name, Type = WrapperDataTypeName(field.FieldType) }));
            }
            // OrderBy is stable, so ports sharing an Order value keep field declaration order.
            info.Inputs.AddRange(inputs.OrderBy(x => x.order).Select(x => x.port));
            info.Outputs.AddRange(outputs.OrderBy(x => x.order).Select(x => x.port));
        }

        // Every public instance field and every writable property (or property holding a writable value wrapper)
        // declared on the type, walked across the base class chain up to Module so inherited members are included.
        // Members marked NotAppSettable are skipped.
        private static void CollectSettable(Type type, NodeTypeInfo info)
        {
            // The seen set holds member names, so a member redeclared further down the chain
            // shadows the base one and only the most-derived is kept.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Stops before Module, so Module's own members and anything above it are never listed
            // as settable.
            for (var cur = type; cur != null && cur != typeof(Module); cur = cur.BaseType)
            {
                foreach (var field in cur.GetFields(MemberFlags))
                {
                    if (field.IsDefined(typeof(NotAppSettableAttribute), true)) continue;
                    TryAddSettable(field.Name, field.FieldType, seen, info);
                }
                foreach (var prop in cur.GetProperties(MemberFlags))
                {
                    if (prop.IsDefined(typeof(NotAppSettableAttribute), true)) continue;
                    // A read-only property is still listed when its type has a writable Value of a
                    // settable primitive, since the value is set through the wrapper rather than
                    // by replacing the property.
                    if (!prop.CanWrite && !IsWritableValueWrapper(prop.PropertyType)) continue;
                    TryAddSettable(prop.Name, prop.PropertyType, seen, info);
                }
            }
        }

        private static void TryAddSettable(string name, Type memberType, HashSet<string> seen, NodeTypeInfo info)
        {
            var settableType = SettableTypeName(memberType);
            if (settableType == null) return;
            // The type check runs first, so a non-settable member never claims a name that a later
            // settable member with the same name could use.
            if (!seen.Add(name)) return;
            info.Settable.Add(new SettableInfo { Path = name, Type = settableType });
        }

        // Resolves what a member's type accepts as a set_params value: the primitive name when the type itself is
        // a settable primitive, or the primitive name of a writable `Value` property on a wrapper type.
        // Returns null when the member type is NOT settable, so callers skip it.
        private static string SettableTypeName(Type memberType)
        {
            if (memberType == null) return null;
            if (SettablePrimitiveNames.TryGetValue(memberType, out var primitive)) return primitive;
            // A type with several public properties named Value makes GetProperty throw
            // AmbiguousMatchException, which TryBuildNode turns into skipping the whole node.
            var valueProp = memberType.GetProperty("Value");
            if (valueProp != null && valueProp.CanWrite && SettablePrimitiveNames.TryGetValue(valueProp.PropertyType, out var wrapped))
                return wrapped;
            return null;
        }

        private static bool IsWritableValueWrapper(Type memberType)
        {
            var valueProp = memberType?.GetProperty("Value");
            return valueProp != null && valueProp.CanWrite && SettablePrimitiveNames.ContainsKey(valueProp.PropertyType);
        }

        // Resolves a port field's type to the family key used in the ports protocol, so an out-of-process client
        // can compare two port entries' types with plain string equality. Falls back to the raw CLR simple name
        // for a type outside the known Input/Output wrapper set.
        private static string WrapperDataTypeName(Type fieldType)
        {
            if (fieldType == null) return "object";
            // Lookup is by simple name only, so a same-named wrapper type from another namespace
            // also maps to the family key.
            return WrapperTypeNames.TryGetValue(fieldType.Name, out var name) ? name : fieldType.Name;
        }

        public sealed class PortInfo
        {
            public string Id;
            public string Name;
            public string Type;
        }

        // One settable member path and its small type ("float", "int", "bool" or "string").
        public sealed class SettableInfo
        {
            public string Path;
            public string Type;
        }

        public sealed class NodeTypeInfo
        {
            public string Id;
            public string Title;
            public string Category;
            public string Description;
            public bool IsUserInstalled;
            public readonly List<PortInfo> Inputs = new List<PortInfo>();
            public readonly List<PortInfo> Outputs = new List<PortInfo>();
            public readonly List<SettableInfo> Settable = new List<SettableInfo>();
        }
    }
}
