/*
 * Creates node modules as components added to the EdgeManager's game object, built from a type, a
 * NodeInfo, a saved ID or an FxShader entry. New modules call Init with only a type ID, while load
 * and paste paths pass saved PolymorphicModuleData and raw JSON. Each path that gets a position
 * stores it in lastSpawnPosition. Preset and custom-node NodeInfo entries are handed to the
 * serializer instead and return null. Awake keeps a single static instance.
 */
using System;
using UnityEngine;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    public class ModuleFactory : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake; a later factory destroys its whole game object, so instance
        /// stays the first one.
        /// </summary>
        public static ModuleFactory instance;
        
        // CreateModule で生成された最後の位置（CreateTimeline等が参照）
        private Vector2 lastSpawnPosition;
        /// <summary>
        /// Creation calls with a null position leave the previous value in place, so such a module
        /// is logged at the last position given.
        /// </summary>
        public Vector2 LastSpawnPosition => lastSpawnPosition;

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

        // ジェネリックメソッドで NodeBehaviour を継承したクラスのインスタンスを生成
        public T CreateModule<T>(Vector2? position = null) where T : NodeBehaviour
        {
            // The cast yields null whenever CreateModule fails and returns null.
            return CreateModule(typeof(T), position) as T;
        }
        
        // NodeInfo から Module インスタンスを生成（新JSONモデル用）
        public NodeBehaviour CreateModuleFromNodeInfo(NodeInfo nodeInfo, Vector2? position = null)
        {
            if (nodeInfo == null)
            {
                Debug.LogError("[ModuleFactory] NodeInfo is null");
                return null;
            }

            // Checked before every other branch, so a read-only placement project blocks presets,
            // shaders and plain modules alike.
            if (CustomNodeSync.IsReadOnly(EdgeManager.instance?.PlacementProject))
            {
                Debug.LogWarning($"[CustomNode] Custom Node の中にはノードを足せない: {nodeInfo.Name}");
                return null;
            }

            // When both are set, CustomNodeId wins over PresetFilePath. Placement is delegated to
            // the serializer and the method returns null, so callers get null on success as well
            // as on failure.
            if (nodeInfo.IsPreset && (!string.IsNullOrEmpty(nodeInfo.PresetFilePath) || !string.IsNullOrEmpty(nodeInfo.CustomNodeId)))
            {
                var serializer = EdgeManager.instance?.NodeProjectSerializer;
                if (serializer == null)
                {
                    Debug.LogError("[ModuleFactory] Preset import failed: NodeProjectSerializer unavailable");
                    return null;
                }
                // Without a position, the preset is placed at the previous spawn position.
                if (position.HasValue) lastSpawnPosition = position.Value;
                if (!string.IsNullOrEmpty(nodeInfo.CustomNodeId))
                    serializer.PlaceCustomNode(nodeInfo.CustomNodeId, lastSpawnPosition);
                else
                    serializer.ImportGroupFromFile(nodeInfo.PresetFilePath, lastSpawnPosition);
                return null;
            }
            
            // FxShaderモジュールの場合（Built-in FxShader / Shader Node）
            if (nodeInfo.IsFxShader && nodeInfo.FxShaderEntry != null)
            {
                return CreateFxShaderModule(nodeInfo.FxShaderEntry, position);
            }

            if (!string.IsNullOrEmpty(nodeInfo.ShaderFxBundleDirectory))
            {
                if (position.HasValue)
                {
                    lastSpawnPosition = position.Value;
                }

                var module = EdgeManager.instance.gameObject.AddComponent<ShaderFxModule>();
                // A failed bundle load is only logged; the module is still initialized and
                // returned.
                if (!module.TryLoadBundle(nodeInfo.ShaderFxBundleDirectory, out string error))
                {
                    Debug.LogError($"[ModuleFactory] ShaderNode '{nodeInfo.ID}' failed to load bundle '{nodeInfo.ShaderFxBundleDirectory}': {error}");
                }
                module.Init(moduleTypeStr: "ShaderFx");
                Debug.Log($"[ModuleFactory] Created ShaderFxModule: {nodeInfo.Name} ({nodeInfo.ID})");
                return module;
            }
            
            // それ以外は通常のModuleを生成
            return CreateModule(nodeInfo.NodeType, position);
        }

        // Typeからモジュールを生成（汎用的）
        public NodeBehaviour CreateModule(Type nodeType, Vector2? position = null)
        {
            if (!typeof(NodeBehaviour).IsAssignableFrom(nodeType))
            {
                Debug.LogError($"[ModuleFactory] Type {nodeType.Name} is not a NodeBehaviour");
                return null;
            }

            if (position.HasValue)
            {
                lastSpawnPosition = position.Value;
            }

            // Every module is a component on the same EdgeManager game object, not on an object of
            // its own.
            NodeBehaviour instance = EdgeManager.instance.gameObject.AddComponent(nodeType) as NodeBehaviour;
            if (instance != null)
            {
                // NodeBehaviours that are not Modules are added but never initialized here.
                Module module = instance as Module;
                if (module != null)
                {
                    // NodeInfo から NodeType の JSON ID を解決（新JSON名前空間優先）
                    string nodeTypeID = NodeLibrary.GetNodeInfoByType(nodeType)?.ID ?? nodeType.FullName;
                    module.Init(moduleTypeStr: nodeTypeID);
                }
            }

            // Logged even when AddComponent produced no instance and null is returned.
            Debug.Log($"[ModuleFactory] Created module: {nodeType.Name} at {lastSpawnPosition}");
            return instance;
        }

        // マウス位置にモジュールを生成（最後のマウス位置を使用）
        public NodeBehaviour CreateModuleAtMousePos(Type nodeType)
        {
            // Reads the EdgeManager's LastSpawnPosition, not this factory's; if EdgeManager is
            // missing, the position is null and the previous spawn position is kept.
            return CreateModule(nodeType, EdgeManager.instance?.LastSpawnPosition);
        }
        
        // ProjectIOから呼ばれる：IDで検索してモジュール生成
        // rawJson: セーブファイルの生JSON文字列（ModuleDataのデシリアライズ用）
        public NodeBehaviour CreateModuleFromID(string moduleID, Vector2 position, PolymorphicModuleData moduleData, string rawJson = null)
        {
            // An unknown ID returns null before any component is added.
            Type nodeType = NodeLibrary.GetNodeTypeByID(moduleID);
            if (nodeType == null)
            {
                Debug.LogError($"[ModuleFactory] Module with ID '{moduleID}' not found in NodeLibrary");
                return null;
            }

            return CreateModuleFromData(nodeType, position, moduleData, rawJson, moduleID);
        }
        
        // ファイル読み込み時：既存のModuleDataとJSONから復元
        // rawJson: セーブファイルの生JSON文字列（ModuleDataのデシリアライズ用）
        public NodeBehaviour CreateModuleFromData(Type nodeType, Vector2 position, PolymorphicModuleData moduleData, string rawJson, string id = null)
        {
            if (!typeof(NodeBehaviour).IsAssignableFrom(nodeType))
            {
                Debug.LogError($"[ModuleFactory] Type {nodeType.Name} is not a NodeBehaviour");
                return null;
            }

            // 位置を設定
            lastSpawnPosition = position;

            // The same pattern as CreateModule, except that Init receives the saved data and raw
            // JSON and the position is always overwritten.
            NodeBehaviour instance = EdgeManager.instance.gameObject.AddComponent(nodeType) as NodeBehaviour;
            if (instance != null)
            {
                Module module = instance as Module;
                if (module != null)
                {
                    // IDが指定されていない場合はNodeInfoから解決（新JSON名前空間優先）
                    if (string.IsNullOrEmpty(id))
                    {
                        // Caller-supplied IDs are kept as is; only a missing one is resolved, with
                        // the same fallback to the full type name.
                        id = NodeLibrary.GetNodeInfoByType(nodeType)?.ID ?? nodeType.FullName;
                    }
                    
                    module.Init(moduleData, rawJson, id);
                }
            }

            Debug.Log($"[ModuleFactory] Loaded module: {nodeType.Name} (ID: {id}) at {lastSpawnPosition}");
            return instance;
        }
        
        // ========================================
        // FxShader関連メソッド
        // ========================================
        
        // FxShaderモジュールを生成（FxShaderEntryから）
        public NodeBehaviour CreateFxShaderModule(FxShaderDatabase.FxShaderEntry entry, Vector2? position = null)
        {
            if (entry == null || entry.shader == null)
            {
                Debug.LogError("[ModuleFactory] Invalid FxShaderEntry");
                return null;
            }

            if (position.HasValue)
            {
                lastSpawnPosition = position.Value;
            }

            var module = AddEntryModule(entry);
            if (module != null)
            {
                module.Init(moduleTypeStr: entry.fxId);
            }
            Debug.Log($"[ModuleFactory] Created FxShaderModule: {entry.displayName}");
            return module;
        }

        // Shader型エントリ（filter / mixer / generator）から適切なModuleをAddComponentする
        private Module AddEntryModule(FxShaderDatabase.FxShaderEntry entry)
        {
            // Generator entries become ShaderGeneratorModule; every other kind becomes
            // FxShaderModule, and both are configured from the entry before Init.
            if (entry.kind == FxShaderDatabase.FxEntryKind.Generator)
            {
                var gen = EdgeManager.instance.gameObject.AddComponent<ShaderGeneratorModule>();
                gen.InitWithEntry(entry);
                return gen;
            }
            var fx = EdgeManager.instance.gameObject.AddComponent<FxShaderModule>();
            fx.InitWithEntry(entry);
            return fx;
        }
        
        // FxShaderIDからモジュールを生成
        public NodeBehaviour CreateFxShaderModuleByID(string fxId, Vector2? position = null)
        {
            var entry = NodeLibrary.GetFxShaderEntry(fxId);
            if (entry == null)
            {
                Debug.LogError($"[ModuleFactory] FxShader not found: {fxId}");
                return null;
            }
            return CreateFxShaderModule(entry, position);
        }
        
        // ProjectIO用：シェーダー名からFxShaderModuleを生成
        public NodeBehaviour LoadFxShaderModule(string shaderName, Vector2 position, PolymorphicModuleData moduleData, string rawJson, string id)
        {
            // Looks the entry up by shader name rather than by fxId, for saved data that records
            // the shader.
            var entry = NodeLibrary.GetFxShaderEntryByShaderName(shaderName);
            if (entry == null)
            {
                Debug.LogError($"[ModuleFactory] FxShader not found by shader name: {shaderName}");
                return null;
            }

            lastSpawnPosition = position;

            var module = AddEntryModule(entry);
            if (module != null)
            {
                // Uses the caller's id, unlike CreateFxShaderModuleFromData, which passes the
                // entry's fxId.
                module.Init(moduleData, rawJson, id);
            }

            return module;
        }
        
        // FxShaderエントリ + 保存データから生成（ペースト/ロード用、GUIDは保存データから取得して固定）
        public NodeBehaviour CreateFxShaderModuleFromData(FxShaderDatabase.FxShaderEntry entry, Vector2 position, PolymorphicModuleData moduleData, string rawJson)
        {
            if (entry == null || entry.shader == null)
            {
                Debug.LogError("[ModuleFactory] Invalid FxShaderEntry for paste");
                return null;
            }

            lastSpawnPosition = position;

            var module = AddEntryModule(entry);
            if (module != null)
            {
                // Init前にGUIDを保存
                string guidToUse = moduleData.guidStr;
                
                // The id passed is the entry's fxId, regardless of any id stored in the saved
                // data.
                module.Init(moduleData, rawJson, entry.fxId);
                
                // 保存データからのGUIDで上書き
                if (module.moduleData != null && !string.IsNullOrEmpty(guidToUse))
                {
                    // Writing the saved GUID back keeps a pasted or loaded module's GUID equal to
                    // the saved one; an empty saved GUID leaves whatever Init set.
                    module.moduleData.guidStr = guidToUse;
                }
            }
            // The null-conditional access keeps the log from throwing when AddEntryModule produced
            // no module.
            Debug.Log($"[ModuleFactory] Created FxShaderModule from data: {entry.displayName}, guid: {module?.moduleData?.guidStr}");
            return module;
        }
    }
}
