/*
 * Loads .dll files from the content plugins folder at runtime and registers each concrete Module
 * subclass marked with NodeCategoryAttribute in the node library. LoadPlugins walks the folder and
 * all its subfolders and hands each file to LoadPlugin. LoadPlugin skips assembly names already
 * loaded, loads the assembly and passes it to RegisterModulesFromAssembly, which filters the types
 * and calls RegisterToNodeLibrary for each one. Registered types are collected in
 * LoadedModuleTypes, and loaded assemblies go into a list used for the duplicate check and for
 * GetLoadedPluginNames. Failures are logged and reported through return values instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// DLLファイルを読み込み、モジュールを動的に登録
    /// </summary>
    public class PluginLoader : MonoBehaviour
    {
        /// <summary>
        /// Singleton reference set by the first instance to wake. Any later instance destroys its
        /// own GameObject in Awake.
        /// </summary>
        public static PluginLoader instance;
        
        // 読み込んだアセンブリのリスト
        private List<Assembly> loadedAssemblies = new List<Assembly>();
        
        // 読み込んだモジュールタイプのリスト
        private List<Type> loadedModuleTypes = new List<Type>();
        
        /// <summary>
        /// Read-only view of the types that RegisterToNodeLibrary accepted, in load order.
        /// </summary>
        public IReadOnlyList<Type> LoadedModuleTypes => loadedModuleTypes;

        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
            }
            else
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Pluginsフォルダ内の全DLLを読み込み
        /// </summary>
        public void LoadPlugins()
        {
            string pluginDir = GetPluginsPath();
            
            // If the folder is missing, it is created and the method returns at once, so that call
            // loads nothing.
            if (!Directory.Exists(pluginDir))
            {
                Directory.CreateDirectory(pluginDir);
                Debug.Log($"[PluginLoader] Created plugins folder: {pluginDir}");
                return;
            }
            
            // AllDirectories means DLLs in nested folders are loaded as well.
            var dllFiles = Directory.GetFiles(pluginDir, "*.dll", SearchOption.AllDirectories);
            Debug.Log($"[PluginLoader] Found {dllFiles.Length} DLL files in {pluginDir}");
            
            foreach (var dllFile in dllFiles)
            {
                LoadPlugin(dllFile);
            }
            
            Debug.Log($"[PluginLoader] Loaded {loadedModuleTypes.Count} module types from {loadedAssemblies.Count} assemblies");
        }

        /// <summary>
        /// 単一のDLLを読み込み
        /// </summary>
        public bool LoadPlugin(string dllPath)
        {
            try
            {
                string fileName = Path.GetFileName(dllPath);
                
                // すでに読み込み済みかチェック
                if (loadedAssemblies.Any(a => a.GetName().Name == Path.GetFileNameWithoutExtension(dllPath)))
                {
                    // Reached when an assembly already loaded has a simple name equal to this
                    // file's name without extension. For example, if Plugins/a/Foo.dll holds an
                    // assembly named Foo, a later Plugins/b/Foo.dll is skipped here.
                    Debug.LogWarning($"[PluginLoader] Already loaded: {fileName}");
                    return false;
                }
                
                // アセンブリを読み込み
                Assembly assembly = Assembly.LoadFrom(dllPath);
                // The assembly is recorded before its types are scanned. A DLL whose types fail to
                // load therefore still counts as loaded and is skipped on a later call.
                loadedAssemblies.Add(assembly);
                
                // Moduleを継承した型を取得
                int moduleCount = RegisterModulesFromAssembly(assembly);
                
                // moduleCount may be 0, yet the call still returns true because the assembly
                // itself loaded.
                Debug.Log($"[PluginLoader] Loaded {fileName}: {moduleCount} modules registered");
                return true;
            }
            catch (Exception e)
            {
                // Any load error, such as a file that is not a valid assembly, is logged and
                // turned into false instead of propagating.
                Debug.LogError($"[PluginLoader] Failed to load {dllPath}: {e.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// アセンブリからModule継承クラスを登録
        /// </summary>
        private int RegisterModulesFromAssembly(Assembly assembly)
        {
            int count = 0;
            
            try
            {
                // Moduleを継承し、NodeCategoryAttributeが付いた型を検索
                var moduleTypes = assembly.GetTypes()
                    .Where(t => typeof(Module).IsAssignableFrom(t))
                    .Where(t => !t.IsAbstract)
                    .Where(t => t.GetCustomAttribute<NodeCategoryAttribute>() != null)
                    .ToList();
                
                foreach (var type in moduleTypes)
                {
                    var attr = type.GetCustomAttribute<NodeCategoryAttribute>();
                    
                    if (RegisterToNodeLibrary(type, attr))
                    {
                        // Only types that the node library accepted are added, so
                        // LoadedModuleTypes and the returned count stay in step.
                        loadedModuleTypes.Add(type);
                        count++;
                        Debug.Log($"[PluginLoader] Registered: {attr.Category}/{attr.DisplayName} ({type.FullName})");
                    }
                }
            }
            catch (ReflectionTypeLoadException e)
            {
                // GetTypes throws this when some types cannot be resolved, which happens before
                // the loop starts. The assembly then adds no modules and count stays 0, and each
                // non-null loader exception is logged.
                Debug.LogError($"[PluginLoader] ReflectionTypeLoadException: {e.Message}");
                foreach (var loaderEx in e.LoaderExceptions)
                {
                    if (loaderEx != null) Debug.LogError($"  - {loaderEx.Message}");
                }
            }
            
            return count;
        }

        /// <summary>
        /// NodeLibraryに登録
        /// </summary>
        private bool RegisterToNodeLibrary(Type moduleType, NodeCategoryAttribute attr)
        {
            // Missing attribute values fall back to the type. DisplayName falls back to the type
            // name, Description to an empty string, and ID to the full type name; for example, a
            // type Foo.BlurModule with no ID is keyed as Foo.BlurModule.
            try
            {
                // NodeInfoを作成
                var nodeInfo = new NodeInfo(
                    attr.DisplayName ?? moduleType.Name,
                    moduleType,
                    attr.Description ?? "",
                    attr.Order,
                    attr.ID ?? moduleType.FullName // IDは attr.ID を優先
                );
                
                // カテゴリに追加
                SymeVex.UIToolkit.NodeLibrary.RegisterPluginNode(attr.Category, nodeInfo);
                return true;
            }
            catch (Exception e)
            {
                // A failed registration is logged, and the type is left out of LoadedModuleTypes
                // and out of the count.
                Debug.LogError($"[PluginLoader] Failed to register {moduleType.Name}: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Pluginsフォルダのパスを取得
        /// </summary>
        private string GetPluginsPath()
        {
            // The plugin folder location is read from ContentPathManager.
            return Content.ContentPathManager.pluginsFolder;
        }
        
        /// <summary>
        /// 読み込んだプラグイン名のリストを取得（デバッグ用）
        /// </summary>
        public List<string> GetLoadedPluginNames()
        {
            // Returns the assembly simple names in load order, as a new list on each call.
            return loadedAssemblies.Select(a => a.GetName().Name).ToList();
        }
    }
}
