// Stand-in for the Unity engine (Resources): assets are files under Application.dataPath + "/Resources", named by
// their path without extension. TextAsset: .txt .json .bytes .csv .xml .html .htm .yaml .fnt; a ScriptableObject:
// a .json or .asset file holding its fields as JsonUtility JSON. Other stand-in asset types (textures, shaders,
// views, fonts) load their own files through a static method declared on the type:
//     internal static Object LoadResourceFile(string file)      // null: not a file of this type
// GameObjects (prefabs) and other in-memory assets are handed in by the program's start with StandInAdd(path, asset).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Resources
    {
        static readonly string[] s_TextExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".fnt" };
        static readonly Dictionary<(string, Type), Object> s_Cache = new Dictionary<(string, Type), Object>();
        static readonly Dictionary<string, Object> s_Added = new Dictionary<string, Object>();
        static MethodInfo[] s_FileLoaders;

        static string Root => Path.Combine(Application.dataPath, "Resources");
        static string Normalize(string path) => (path ?? "").Replace('\\', '/').Trim('/');

        /// <summary>Stand-in hook: makes an in-memory asset (such as a template GameObject) loadable at path.</summary>
        public static void StandInAdd(string path, Object asset) { lock (s_Cache) s_Added[Normalize(path)] = asset; }

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, Type systemTypeInstance)
        {
            path = Normalize(path);
            lock (s_Cache)
            {
                if (s_Added.TryGetValue(path, out var added) && added && systemTypeInstance.IsInstanceOfType(added)) return added;
                if (s_Cache.TryGetValue((path, systemTypeInstance), out var cached) && cached) return cached;
                string full = Path.Combine(Root, path);
                string dir = Path.GetDirectoryName(full), name = Path.GetFileName(full);
                if (!Directory.Exists(dir)) return null;
                foreach (var file in Directory.GetFiles(dir).Where(f => Path.GetFileNameWithoutExtension(f) == name && !f.EndsWith(".meta")).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var obj = LoadFile(file, systemTypeInstance);
                    if (obj == null) continue;
                    s_Cache[(path, systemTypeInstance)] = obj;
                    return obj;
                }
                return null;
            }
        }

        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            path = Normalize(path);
            string dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir))
            {
                var single = Load(path, systemTypeInstance);
                return single != null ? new[] { single } : Array.Empty<Object>();
            }
            var names = Directory.GetFiles(dir).Where(f => !f.EndsWith(".meta")).Select(Path.GetFileNameWithoutExtension).Distinct();
            return names.Select(n => Load(path.Length == 0 ? n : path + "/" + n, systemTypeInstance)).Where(o => o != null).ToArray();
        }

        static Object LoadFile(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant(), name = Path.GetFileNameWithoutExtension(file);
            Object obj = null;
            if (type.IsAssignableFrom(typeof(TextAsset)) && s_TextExtensions.Contains(ext))
                obj = new TextAsset(File.ReadAllBytes(file));
            else if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract && (ext == ".json" || ext == ".asset"))
            {
                // Fields first, then Awake/OnEnable, as when Unity loads an asset.
                var so = ScriptableObject.CreateUninitialized(type);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so);
                so.name = name;
                StandIn.Player.ScriptableObjectCreated(so);
                return so;
            }
            else
            {
                foreach (var loader in FileLoaders().Where(m => type.IsAssignableFrom(m.DeclaringType)))
                    if ((obj = (Object)loader.Invoke(null, new object[] { file })) != null) break;
            }
            if (obj != null) obj.name = name;
            return obj;
        }

        static MethodInfo[] FileLoaders() => s_FileLoaders ??= typeof(Object).Assembly.GetTypes()
            .Where(t => typeof(Object).IsAssignableFrom(t))
            .Select(t => t.GetMethod("LoadResourceFile", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { typeof(string) }, null))
            .Where(m => m != null && typeof(Object).IsAssignableFrom(m.ReturnType)).ToArray();

        // Built-in engine resources are not files here.
        public static T GetBuiltinResource<T>(string path) where T : Object => null;

        // The next Load reads the file again.
        public static void UnloadAsset(Object assetToUnload)
        {
            lock (s_Cache)
                foreach (var key in s_Cache.Where(p => ReferenceEquals(p.Value, assetToUnload)).Select(p => p.Key).ToList())
                    s_Cache.Remove(key);
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            GC.Collect();
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }
}
