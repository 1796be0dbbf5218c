// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): VisualTreeAsset with a UXML loader, StyleSheet,
// ThemeStyleSheet. Element tags map to element types (UnityEngine.UIElements controls, and custom elements by full
// type name found in the loaded assemblies); a type's nested UxmlFactory creates it and applies its traits, else its
// parameterless constructor is used. Then the loader applies class, style (inline style properties) and the other
// attributes to the Unity controls' own properties (text, label, value, low-value, ...).
// Style sheets are cosmetic here: a StyleSheet is an empty object that remembers its path.
//
// Stand-in hooks (not Unity API):
//   VisualTreeAsset.LoadFromFile(path)       loads a .uxml file (Template/Instance and Style src resolve from it).
//   VisualTreeAsset.FromUxml(text, path)     the same from text.
// Resources.Load finds .uxml/.uss/.tss files through the LoadResourceFile methods here; other assets named by UXML
// attributes (textures...) load through their own type's LoadResourceFile, as Resources does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject
    {
        internal string sourcePath;

        internal static T FromFile<T>(string path) where T : StyleSheet
        {
            var sheet = CreateInstance<T>();
            sheet.sourcePath = path;
            sheet.name = Path.GetFileNameWithoutExtension(path);
            return sheet;
        }

        static Object LoadResourceFile(string file) => Path.GetExtension(file).ToLowerInvariant() == ".uss" ? FromFile<StyleSheet>(file) : null;
    }

    public class ThemeStyleSheet : StyleSheet
    {
        static Object LoadResourceFile(string file) => Path.GetExtension(file).ToLowerInvariant() == ".tss" ? FromFile<ThemeStyleSheet>(file) : null;
    }

    public class VisualTreeAsset : ScriptableObject
    {
        XElement m_Root;
        string m_Path;
        readonly Dictionary<string, string> m_Templates = new Dictionary<string, string>();

        public static VisualTreeAsset LoadFromFile(string path)
        {
            var full = Path.GetFullPath(path);
            var asset = FromUxml(File.ReadAllText(full), full);
            asset.name = Path.GetFileNameWithoutExtension(full);
            return asset;
        }

        public static VisualTreeAsset FromUxml(string uxml, string path = null)
        {
            var asset = CreateInstance<VisualTreeAsset>();
            asset.m_Root = XDocument.Parse(uxml).Root;
            asset.m_Path = path;
            asset.name = path == null ? "" : Path.GetFileNameWithoutExtension(path);
            foreach (var t in asset.m_Root.Elements().Where(e => e.Name.LocalName == "Template"))
            {
                var n = (string)t.Attribute("name");
                var src = (string)t.Attribute("src") ?? (string)t.Attribute("path");
                if (n != null && src != null) asset.m_Templates[n] = ResolvePath(src, path);
            }
            return asset;
        }

        static Object LoadResourceFile(string file) => Path.GetExtension(file).ToLowerInvariant() == ".uxml" ? LoadFromFile(file) : null;

        public TemplateContainer Instantiate()
        {
            var tc = new TemplateContainer(name);
            CloneTree(tc);
            return tc;
        }

        public void CloneTree(VisualElement target)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (m_Root == null) return;
            var cc = new CreationContext { target = target, visualTreeAsset = this };
            foreach (var x in m_Root.Elements())
            {
                switch (x.Name.LocalName)
                {
                    case "Template": continue;
                    case "Style": target.styleSheets.Add(LoadStyleSheet(x)); continue;
                }
                var ve = Create(x, cc);
                if (ve != null) target.Add(ve);
            }
        }

        StyleSheet LoadStyleSheet(XElement x) => LoadAsset((string)x.Attribute("src") ?? (string)x.Attribute("path"), typeof(StyleSheet), this) as StyleSheet;

        VisualElement Create(XElement x, CreationContext cc)
        {
            var bag = new Bag(x);
            VisualElement ve;
            string local = x.Name.LocalName;
            if (local == "Instance" || local == "TemplateContainer" && x.Attribute("template") != null)
            {
                var templateName = (string)x.Attribute("template");
                var tc = new TemplateContainer(templateName);
                if (templateName != null && m_Templates.TryGetValue(templateName, out var src))
                {
                    LoadFromFile(src).CloneTree(tc);
                }
                else Debug.LogWarning($"UXML: template '{templateName}' not found in {m_Path}");
                ve = tc;
                ApplyBuiltIn(ve, bag, cc);
            }
            else
            {
                var type = ResolveType(x.Name);
                if (type == null)
                {
                    Debug.LogWarning($"UXML: unknown element <{x.Name.LocalName}> (namespace '{x.Name.NamespaceName}') in {m_Path}");
                    return null;
                }
                ve = Instantiate(type, bag, cc);
                if (ve == null) return null;
                ApplyBuiltIn(ve, bag, cc);
            }

            foreach (var child in x.Elements())
            {
                switch (child.Name.LocalName)
                {
                    case "Style": ve.styleSheets.Add(LoadStyleSheet(child)); continue;
                    // AttributeOverrides are skipped here, so their values never reach the
                    // elements inside the instanced template. Unity applies each override's
                    // attributes to the template's elements whose name matches the override's
                    // element-name.
                    case "AttributeOverrides": continue;
                }
                var c = Create(child, cc);
                if (c != null) ve.Add(c);
            }
            return ve;
        }

        static VisualElement Instantiate(Type type, IUxmlAttributes bag, CreationContext cc)
        {
            var factoryType = FindFactory(type);
            if (factoryType != null)
            {
                var factory = (IUxmlFactory)Activator.CreateInstance(factoryType);
                return factory.Create(bag, cc);
            }
            // A type with no UxmlFactory of its own is still built here, through its parameterless
            // constructor and only the base VisualElement traits. Unity creates an element from
            // UXML only through a registered factory or a UxmlElement declaration. Otherwise it
            // logs that the element has no factory and leaves it out.
            var ve = (VisualElement)Activator.CreateInstance(type);
            new VisualElement.UxmlTraits().Init(ve, bag, cc);
            return ve;
        }

        /// <summary>The type's own nested UxmlFactory (not an inherited one), if it has one.</summary>
        static Type FindFactory(Type type)
        {
            // Only a factory nested in the type itself, and reporting that same type, is used.
            // Unity registers factories wherever they are declared and keys them by the qualified
            // UXML name they report.
            var f = type.GetNestedType("UxmlFactory", BindingFlags.Public);
            if (f == null || f.IsAbstract || f.ContainsGenericParameters || !typeof(IUxmlFactory).IsAssignableFrom(f)) return null;
            return ((IUxmlFactory)Activator.CreateInstance(f)).uxmlType == type ? f : null;
        }

        static readonly Dictionary<string, Type> s_Types = new Dictionary<string, Type>();

        /// <summary>Tag to type: "ui:Button" (namespace UnityEngine.UIElements), "SymeVex.UIToolkit.Window", or a
        /// prefix bound to a C# namespace.</summary>
        static Type ResolveType(XName name)
        {
            var ns = name.NamespaceName;
            var local = name.LocalName;
            string full = local.Contains('.') || string.IsNullOrEmpty(ns) || ns.Contains("://") ? local : ns + "." + local;
            if (s_Types.TryGetValue(full, out var t)) return t;
            t = FindType(full);
            if (t == null && !local.Contains('.')) t = FindType("UnityEngine.UIElements." + local);
            s_Types[full] = t;
            return t;
        }

        static Type FindType(string fullName)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t;
                try { t = asm.GetType(fullName, false); } catch { continue; }
                if (t != null && typeof(VisualElement).IsAssignableFrom(t) && !t.IsAbstract) return t;
            }
            return null;
        }

        // ---------------------------------------------------------------- attributes
        static readonly HashSet<string> s_TraitAttributes = new HashSet<string> { "name", "picking-mode", "tooltip", "tabindex", "focusable", "class", "style", "template" };

        /// <summary>class, style, then the attributes that name a settable property that UI Toolkit's own controls
        /// declare (text, label, value, low-value, ...), converted to the property's type.</summary>
        static void ApplyBuiltIn(VisualElement ve, Bag bag, CreationContext cc)
        {
            if (bag.TryGetAttributeValue("class", out var classes))
                foreach (var c in classes.Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries)) ve.AddToClassList(c);
            if (bag.TryGetAttributeValue("style", out var style)) StyleParser.ApplyInline(ve.style, style);

            var ownAssembly = typeof(VisualElement).Assembly;
            // ranges and choices first, the value or index last, so that the value is taken within them
            foreach (var attr in bag.Names.OrderBy(n => n == "choices" || n == "low-value" || n == "high-value" ? 0 : n == "value" || n == "index" ? 2 : 1))
            {
                if (s_TraitAttributes.Contains(attr)) continue;
                var prop = FindProperty(ve.GetType(), ToCamel(attr));
                if (prop == null || prop.DeclaringType.Assembly != ownAssembly) continue;
                bag.TryGetAttributeValue(attr, out var s);
                if (TryConvert(s, prop.PropertyType, ve, out var value))
                {
                    try { prop.SetValue(ve, value); }
                    catch (TargetInvocationException e) { Debug.LogWarning($"UXML: {attr}=\"{s}\" on {ve.GetType().Name}: {e.InnerException?.Message}"); }
                }
            }
        }

        static PropertyInfo FindProperty(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p != null && p.CanWrite && p.GetSetMethod() != null) return p;
            }
            return null;
        }

        static string ToCamel(string kebab)
        {
            var parts = kebab.Split('-');
            var s = parts[0];
            for (int i = 1; i < parts.Length; i++) if (parts[i].Length > 0) s += char.ToUpperInvariant(parts[i][0]) + parts[i].Substring(1);
            return s;
        }

        static bool TryConvert(string s, Type type, VisualElement ve, out object value)
        {
            value = null;
            var inv = CultureInfo.InvariantCulture;
            if (type == typeof(string)) { value = s; return true; }
            if (type == typeof(bool)) { if (bool.TryParse(s, out var b)) { value = b; return true; } return false; }
            if (type == typeof(int)) { if (int.TryParse(s, NumberStyles.Integer, inv, out var i)) { value = i; return true; } return false; }
            if (type == typeof(long)) { if (long.TryParse(s, NumberStyles.Integer, inv, out var l)) { value = l; return true; } return false; }
            if (type == typeof(float)) { if (float.TryParse(s, NumberStyles.Float, inv, out var f)) { value = f; return true; } return false; }
            if (type == typeof(double)) { if (double.TryParse(s, NumberStyles.Float, inv, out var d)) { value = d; return true; } return false; }
            if (type == typeof(char)) { if (s.Length > 0) { value = s[0]; return true; } return false; }
            if (type.IsEnum) { if (Enum.TryParse(type, s.Replace("-", ""), true, out var e)) { value = e; return true; } return false; }
            if (type == typeof(List<string>)) { value = s.Split(',').Select(x => x.Trim()).ToList(); return true; }
            return false;
        }

        internal sealed class Bag : IUxmlAttributes
        {
            readonly Dictionary<string, string> m_Values = new Dictionary<string, string>();
            internal Bag(XElement x) { foreach (var a in x.Attributes()) if (!a.IsNamespaceDeclaration) m_Values[a.Name.LocalName] = a.Value; }
            public bool TryGetAttributeValue(string attributeName, out string value) => m_Values.TryGetValue(attributeName ?? "", out value);
            internal IEnumerable<string> Names => m_Values.Keys.ToArray();
        }

        // ---------------------------------------------------------------- assets
        /// <summary>Path of an asset named in UXML: "project://database/Assets/x.uss?fileID=..", "/Assets/x", or
        /// relative to the UXML file. "Assets/..." resolves against the Assets folder that holds the UXML file.</summary>
        internal static string ResolvePath(string src, string fromFile)
        {
            if (string.IsNullOrEmpty(src)) return src;
            if (src.StartsWith("project://database/", StringComparison.Ordinal)) src = src.Substring("project://database/".Length);
            int q = src.IndexOfAny(new[] { '?', '#' });
            // The query, with its fileID and guid, is dropped, so only the path part locates the
            // file. Unity can also find the asset by that guid when the path no longer matches.
            if (q >= 0) src = src.Substring(0, q);
            src = Uri.UnescapeDataString(src);
            var dir = fromFile == null ? Directory.GetCurrentDirectory() : Path.GetDirectoryName(fromFile);
            if (src.StartsWith("/Assets/") || src.StartsWith("Assets/"))
            {
                var rel = src.TrimStart('/');
                for (var d = dir; d != null; d = Path.GetDirectoryName(d))
                    if (Path.GetFileName(d) == "Assets") return Path.Combine(Path.GetDirectoryName(d), rel);
                return Path.GetFullPath(rel);
            }
            return Path.GetFullPath(Path.Combine(dir, src));
        }

        internal static Object LoadAsset(string src, Type type, VisualTreeAsset from)
        {
            if (string.IsNullOrEmpty(src)) return null;
            var path = ResolvePath(src, from?.m_Path);
            if (type == typeof(VisualTreeAsset)) return File.Exists(path) ? LoadFromFile(path) : null;
            if (type == typeof(ThemeStyleSheet)) return StyleSheet.FromFile<ThemeStyleSheet>(path);
            if (type == typeof(StyleSheet)) return StyleSheet.FromFile<StyleSheet>(path);
            if (!File.Exists(path)) return null;
            // the asset type's own file loader (the one Resources.Load uses), e.g. Texture2D for images
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                var m = t.GetMethod("LoadResourceFile", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { typeof(string) }, null);
                if (m != null && m.Invoke(null, new object[] { path }) is Object o && type.IsInstanceOfType(o)) return o;
            }
            return null;
        }
    }
}
