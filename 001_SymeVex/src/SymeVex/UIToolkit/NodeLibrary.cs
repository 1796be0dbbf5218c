/*
 * Builds a static catalog of node types and keeps it in memory, grouped into named categories and
 * indexed by ID and by type. On first use, reflection finds the concrete NodeBehaviour subclasses
 * in one assembly and fills the catalog. The three dictionaries are created together by
 * BuildLibrary when any getter or register call finds them null. FX shader entries, plugin nodes
 * and group presets are then added to the same dictionaries at runtime, and most of those changes
 * raise OnLibraryChanged. NodeInfo holds each entry's display data and decides whether it matches
 * a search by comparing normalized text against its names and aliases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using static SymeVex.ModularSystemV2.FxShaderDatabase;
using SymeVex.Localization;

namespace SymeVex.UIToolkit
{
    public class NodeInfo
    {
        public string Name { get; set; }
        public Type NodeType { get; set; }
        public string Description { get; set; }
        public int Order { get; set; }
        public string ID { get; set; }

        // ================= FX Shader メタ情報 =================
        /// <summary>FX シェーダー由来のノードか</summary>
        public bool IsFxShader = false;

        /// <summary>FxShaderDatabase から紐付いたエントリ（FX 系のみ使用）</summary>
        public FxShaderEntry FxShaderEntry = null;

        // ================= スロットワーク対応 =================
        /// <summary>スロットワーク用の表示名（null の場合は Name を使用）</summary>
        public string CanonicalName = null;

        /// <summary>CanonicalName があればそれを、無ければ Name を返す</summary>
        public string CanonicalNameOrName => !string.IsNullOrEmpty(CanonicalName) ? CanonicalName : Name;

        /// <summary>ユーザーインストール済みノード</summary>
        public bool IsUserInstalled = false;

        /// <summary>ShaderFx バンドルディレクトリ名</summary>
        public string ShaderFxBundleDirectory = null;

        /// <summary>プリセット扱い（グループ保存プリセット）</summary>
        public bool IsPreset = false;

        /// <summary>プリセット .json ファイルのパス（プリセットのみ）</summary>
        public string PresetFilePath = null;

        /// <summary>カスタムノードの ID</summary>
        public string CustomNodeId = null;

        /// <summary>追加の検索ワード</summary>
        public readonly List<string> SearchAliases = new List<string>();

        // ================= ダイナミックポート（動的ポート数ノード） =================
        /// <summary>動的ポートラッパー型の一覧</summary>
        public IReadOnlyList<Type> DynamicPortWrapperTypes { get; set; } = Array.Empty<Type>();

        /// <summary>
        /// Lazily filled cache of normalized search names, built on the first MatchesSearch call;
        /// later edits to Name, CanonicalName, SearchAliases or Loc.NodeAliases are not picked up
        /// once it exists.
        /// </summary>
        private string[] _searchNames;

        public NodeInfo(string name, Type nodeType, string description, int order, string id)
        {
            Name = name;
            NodeType = nodeType;
            Description = description;
            Order = order;
            ID = id;
        }

        /// <summary>検索語（表示名・標準名・エイリアス）のいずれかに部分一致するか。大文字小文字・全半角空白を無視。</summary>
        public bool MatchesSearch(string query)
        {
            // A null, empty or whitespace-only query normalizes to "" and matches every node.
            string q = NormalizeSearchText(query);
            if (q.Length == 0) return true;
            if (_searchNames == null)
            {
                var names = new List<string>();
                // Drops values that normalize to "", so null or blank names never enter the cache.
                void Append(string value)
                {
                    string n = NormalizeSearchText(value);
                    if (n.Length > 0) names.Add(n);
                }
                // Also adds any localized aliases that Loc.NodeAliases keys by the exact raw name.
                void AppendWithAliases(string name)
                {
                    Append(name);
                    if (name != null
                        && Loc.NodeAliases.TryGetValue(name, out string[] extras)
                        && extras != null)
                    {
                        foreach (string extra in extras) Append(extra);
                    }
                }
                AppendWithAliases(Name);
                // Skipped when CanonicalName equals Name, so the same aliases are not added twice;
                // a null CanonicalName adds nothing because Append ignores null.
                if (CanonicalName != Name) AppendWithAliases(CanonicalName);
                foreach (string alias in SearchAliases) AppendWithAliases(alias);
                _searchNames = names.ToArray();
            }
            // Substring match on normalized text: the query "blur" matches the Name "Gaussian
            // Blur", which is cached as "gaussianblur".
            return _searchNames.Any(n => n.Contains(q));
        }

        /// <summary>検索用の正規化: Unicode 空白を除去し小文字化（大文字小文字・全半角空白を無視）。</summary>
        public static string NormalizeSearchText(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            var sb = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (!char.IsWhiteSpace(c)) sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }
    }

    public static class NodeLibrary
    {
        /// <summary>
        /// Category name mapped to its node list; each list is re-sorted by Order after every build
        /// or insertion.
        /// </summary>
        private static Dictionary<string, List<NodeInfo>> categories;
        /// <summary>
        /// Visible, hidden, FX, plugin and preset entries all share this one ID map, so IDs must be
        /// unique across all of them.
        /// </summary>
        private static Dictionary<string, NodeInfo> idToNodeInfo;
        /// <summary>
        /// Holds only reflected types and plugin entries; FX entries and presets never appear here.
        /// </summary>
        private static Dictionary<Type, NodeInfo> typeToNodeInfo;  // タイプから逆引き用
        
        public static Dictionary<string, List<NodeInfo>> Categories
        {
            get
            {
                // Builds the library on first access; BuildLibrary runs again only while
                // categories is null.
                if (categories == null)
                {
                    BuildLibrary();
                }
                return categories;
            }
        }

        /// <summary>
        /// カテゴリを表示用の順序で返す。CategoryDisplayOrder の順 → カテゴリ名 の昇順。
        /// </summary>
        public static IEnumerable<KeyValuePair<string, List<NodeInfo>>> OrderedCategories
        {
            get
            {
                if (categories == null) BuildLibrary();
                return categories
                    .OrderBy(kv => {
                        // Categories missing from CategoryDisplayOrder get index Length (24), so
                        // they follow every listed category; "Custom" and "Zeta" both get 24 and
                        // are then ordered by ordinal name.
                        int idx = Array.IndexOf(CategoryDisplayOrder, kv.Key);
                        return idx < 0 ? CategoryDisplayOrder.Length : idx;
                    })
                    .ThenBy(kv => kv.Key, StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// ノード追加・削除でライブラリ構造が変わったときに通知される。
        /// </summary>
        public static event Action OnLibraryChanged;
        
        public static NodeInfo GetNodeInfoByID(string id)
        {
            if (idToNodeInfo == null)
            {
                BuildLibrary();
            }
            // Returns null for an unknown ID; a null id makes Dictionary.TryGetValue throw
            // ArgumentNullException.
            return idToNodeInfo.TryGetValue(id, out var nodeInfo) ? nodeInfo : null;
        }

        public static Type GetNodeTypeByID(string id)
        {
            return GetNodeInfoByID(id)?.NodeType;
        }
        
        /// <summary>
        /// Replaces all three dictionaries with new ones but leaves fxShaderMap untouched.
        /// </summary>
        private static void BuildLibrary()
        {
            categories = new Dictionary<string, List<NodeInfo>>();
            idToNodeInfo = new Dictionary<string, NodeInfo>();
            typeToNodeInfo = new Dictionary<Type, NodeInfo>();
            
            // Scans only the assembly that defines NodeBehaviour and takes concrete subclasses at
            // any inheritance depth.
            var nodeTypes = Assembly.GetAssembly(typeof(NodeBehaviour)).GetTypes()
                .Where(t => t.IsSubclassOf(typeof(NodeBehaviour)) && !t.IsAbstract);
            
            foreach (var type in nodeTypes)
            {
                var attribute = type.GetCustomAttribute<NodeCategoryAttribute>();
                
                // [NodeCategory(hidden: true)] ノードは ID・型の登録のみ、メニューには非表示
                if (attribute != null && attribute.Hidden)
                {
                    // Hidden nodes go into the ID and type maps only, with plain assignment, so a
                    // later duplicate ID silently replaces an earlier one.
                    string hiddenId = attribute.ID ?? type.FullName;
                    var hiddenInfo = new NodeInfo(
                        attribute.DisplayName ?? type.Name,
                        type,
                        attribute.Description ?? "",
                        attribute.Order,
                        hiddenId
                    );
                    idToNodeInfo[hiddenId] = hiddenInfo;
                    typeToNodeInfo[type] = hiddenInfo;
                    continue;
                }
                
                if (attribute != null)
                {
                    // カテゴリがなければ作成
                    if (!categories.ContainsKey(attribute.Category))
                    {
                        categories[attribute.Category] = new List<NodeInfo>();
                    }
                    
                    // Replace removes every "Node" substring, so "BlurNode" becomes "Blur".
                    string displayName = attribute.DisplayName ?? type.Name.Replace("Node", "");
                    string nodeId = attribute.ID ?? type.FullName;  // IDがなければ完全な型名を使用
                    // 現在のプラットフォーム向け表示名（無ければ DisplayName）
                    string platformName = attribute.DisplayNameForCurrentPlatform ?? displayName;
                    // True when the platform name came from MacDisplayName; with no Mac name set,
                    // platformName equals displayName and this stays false unless both are null.
                    bool isOsPlatformOverride = platformName == attribute.MacDisplayName; // macOS 向け表示名を採用したか
                    var nodeInfo = new NodeInfo(
                        platformName,
                        type,
                        attribute.Description ?? "",
                        attribute.Order,
                        nodeId
                    );
                    // スロットワーク用の正規表示名（NodeCategory.DisplayName）を常に記録し、
                    // プラットフォームごとの表示名とは独立させる。
                    nodeInfo.CanonicalName = displayName;
                    // macOS 表示名が定義されている場合、採用しなかった側の名前でも検索できるよう
                    // 検索エイリアスに加えておく。
                    if (attribute.MacDisplayName != null)
                    {
                        // Adds the name that was not shown (DisplayName on macOS, the Mac name
                        // elsewhere) so that either name finds the node.
                        nodeInfo.SearchAliases.Add(isOsPlatformOverride ? displayName : attribute.MacDisplayName);
                    }
                    
                    // The node is listed in its category even when its ID is a duplicate, so the
                    // menu can show entries that ID lookup resolves to a different node.
                    categories[attribute.Category].Add(nodeInfo);
                    
                    // IDで辞書に登録
                    if (!string.IsNullOrEmpty(nodeId))
                    {
                        // The first type to register an ID keeps it; which one comes first depends
                        // on the order GetTypes returns.
                        if (idToNodeInfo.ContainsKey(nodeId))
                        {
                            Debug.LogWarning($"Duplicate ID: {nodeId} for {type.Name}");
                        }
                        else
                        {
                            idToNodeInfo[nodeId] = nodeInfo;
                        }
                    }
                    
                    // タイプから逆引きできるように登録
                    typeToNodeInfo[type] = nodeInfo;
                }
                else
                {
                    // Types without the attribute are grouped under "Other" with Order 999, which
                    // places them after nodes with smaller Order values in that list.
                    if (!categories.ContainsKey("Other"))
                    {
                        categories["Other"] = new List<NodeInfo>();
                    }
                    
                    string typeName = type.FullName; // 完全な型名をIDに
                    var nodeInfo = new NodeInfo(
                        type.Name.Replace("Node", ""),
                        type,
                        "",
                        999,
                        typeName
                    );
                    
                    categories["Other"].Add(nodeInfo);
                    idToNodeInfo[typeName] = nodeInfo;
                    typeToNodeInfo[type] = nodeInfo;
                }
            }
            
            // 各カテゴリ内でOrderでソート
            foreach (var category in categories.Values)
            {
                // List.Sort is not stable, so nodes with equal Order may appear in any relative
                // order.
                category.Sort((a, b) => a.Order.CompareTo(b.Order));
            }
        }
        
        /// <summary>
        /// ShaderFxバンドル由来の FX エントリをノードライブラリに登録し、
        /// entry.category（無ければ「Fx」）カテゴリに表示できるようにする。
        /// </summary>
        public static void RegisterFxShader(FxShaderEntry entry)
        {
            // Rejects a null entry or one without an fxId, because fxId is its key in both maps.
            if (entry == null || string.IsNullOrEmpty(entry.fxId))
            {
                Debug.LogWarning("[NodeLibrary] Invalid FxShaderEntry");
                return;
            }
            if (entry.shader == null)
            {
                Debug.LogWarning($"[NodeLibrary] FxShaderEntry '{entry.fxId}' has no shader");
                return;
            }

            // Builds first so the dictionaries exist before the entry is added to them.
            if (categories == null)
                BuildLibrary();

            // FxShaderEntry 本体を fxId で引けるように保持
            fxShaderMap[entry.fxId] = entry;

            // 仮想 NodeInfo を生成。ID は ShaderFx エントリ固有の fxId を使用
            var nodeType = entry.kind == FxEntryKind.Generator ? typeof(ModularSystemV2.ShaderGeneratorModule) : typeof(ModularSystemV2.FxShaderModule);
            // The latest entry for an fxId overwrites the earlier one in fxShaderMap, but the
            // NodeInfo stored below keeps the first. A Generator kind maps to
            // ShaderGeneratorModule and any other kind to FxShaderModule. Description holds the
            // category, which may be null.
            var nodeInfo = new NodeInfo(
                name: entry.displayName,
                nodeType: nodeType,
                description: entry.category,
                order: 0,
                id: entry.fxId
            )
            {
                IsFxShader = true,
                FxShaderEntry = entry
            };

            // idToNodeInfo に登録（ID から情報を引くために必要）
            if (!idToNodeInfo.ContainsKey(entry.fxId))
            {
                // Keeps an existing ID mapping, including one from a reflected or plugin node with
                // the same ID.
                idToNodeInfo[entry.fxId] = nodeInfo;
            }

            // カテゴリに追加（category が指定されていない場合は "Fx" にまとめる）
            var categoryName = entry.category ?? "Fx";
            // A null category falls back to "Fx", which sits fourth in CategoryDisplayOrder.
            if (!categories.ContainsKey(categoryName))
            {
                categories[categoryName] = new List<NodeInfo>();
            }

            // 既に同じ ID のエントリがあれば二重登録しない
            if (!categories[categoryName].Any(n => n.ID == entry.fxId))
            {
                // Listeners are notified only when a new entry is added; re-registering an fxId
                // already in this category raises no event.
                categories[categoryName].Add(nodeInfo);
                categories[categoryName].Sort((a, b) => a.Order.CompareTo(b.Order));
                OnLibraryChanged?.Invoke();
            }
        }

        /// <summary>
        /// Keyed by fxId and not cleared when the library is built, so entries survive only as long
        /// as the process.
        /// </summary>
        private static readonly Dictionary<string, FxShaderEntry> fxShaderMap = new Dictionary<string, FxShaderEntry>();

        /// <summary>
        /// ノードライブラリ UI 表示時のカテゴリ順序。
        /// </summary>
        static readonly string[] CategoryDisplayOrder = {
            "Presets", "Source", "Generator", "Fx", "Composite", "Layer", "Output", "3D",
            "Field", "Path", "Blob", "Record", "ProFx", "FxShader", "Audio", "Tempo",
            "Signal", "Math", "Operation", "Color", "Variable", "UI", "I/O", "Group"
        };

        /// <summary>プラグインノードを指定カテゴリに追加する。</summary>
        public static bool RegisterPluginNode(string category, NodeInfo nodeInfo)
        {
            if (categories == null)
                BuildLibrary();

            if (!categories.ContainsKey(category))
                categories[category] = new List<NodeInfo>();

            // ID 重複チェック
            if (!string.IsNullOrEmpty(nodeInfo.ID) && idToNodeInfo.ContainsKey(nodeInfo.ID))
            {
                Debug.LogWarning($"[NodeLibrary] Plugin node ID already exists: {nodeInfo.ID}");
                return false;
            }

            // 同名ノードが既に存在するかチェック
            if (categories[category].Any(n => n.Name == nodeInfo.Name))
            {
                Debug.LogWarning($"[NodeLibrary] Plugin node already exists: {category}/{nodeInfo.Name}");
                return false;
            }

            // Marks the node as user-installed before inserting it; a rejected node keeps its
            // original flag.
            nodeInfo.IsUserInstalled = true;
            categories[category].Add(nodeInfo);

            if (!string.IsNullOrEmpty(nodeInfo.ID))
            {
                idToNodeInfo[nodeInfo.ID] = nodeInfo;
            }
            // A type already mapped, such as a reflected node's own type, keeps its existing
            // NodeInfo.
            if (nodeInfo.NodeType != null && !typeToNodeInfo.ContainsKey(nodeInfo.NodeType))
            {
                typeToNodeInfo[nodeInfo.NodeType] = nodeInfo;
            }

            categories[category].Sort((a, b) => a.Order.CompareTo(b.Order));

            Debug.Log($"[NodeLibrary] Plugin node registered: {category}/{nodeInfo.Name}");
            OnLibraryChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// ライブラリ構造の変更を購読者へ通知する。
        /// </summary>
        public static void NotifyLibraryChanged() => OnLibraryChanged?.Invoke();

        /// <summary>
        /// グループプリセットを指定カテゴリへ追加（無ければ作成）してソート・通知する。
        /// </summary>
        public static bool RegisterGroupPreset(string category, NodeInfo nodeInfo)
        {
            // Unlike plugin registration, presets are never added to the type map, and IsPreset is
            // not set here, so the caller must set it or UnregisterGroupPreset will ignore the
            // entry.
            if (categories == null) BuildLibrary();

            if (!categories.ContainsKey(category))
                categories[category] = new List<NodeInfo>();

            if (!string.IsNullOrEmpty(nodeInfo.ID) && idToNodeInfo.ContainsKey(nodeInfo.ID))
            {
                Debug.LogWarning($"[NodeLibrary] Preset ID already exists: {nodeInfo.ID}");
                return false;
            }
            if (categories[category].Any(n => n.Name == nodeInfo.Name))
            {
                Debug.LogWarning($"[NodeLibrary] Preset already exists: {category}/{nodeInfo.Name}");
                return false;
            }

            categories[category].Add(nodeInfo);
            if (!string.IsNullOrEmpty(nodeInfo.ID))
                idToNodeInfo[nodeInfo.ID] = nodeInfo;

            categories[category].Sort((a, b) => a.Order.CompareTo(b.Order));
            OnLibraryChanged?.Invoke();
            return true;
        }

        /// <summary>グループプリセットを ID 指定で登録抹消する。</summary>
        public static void UnregisterGroupPreset(string id)
        {
            if (categories == null || string.IsNullOrEmpty(id)) return;
            // Only entries flagged IsPreset can be removed this way; a reflected, FX or plugin
            // node with the same ID is left untouched.
            if (!idToNodeInfo.TryGetValue(id, out NodeInfo info) || !info.IsPreset) return;

            idToNodeInfo.Remove(id);

            // 空になったカテゴリは消す
            string emptyCategory = null;
            // Removes the entry from the first list that contains it and deletes that category if
            // it is now empty.
            foreach (var kv in categories)
            {
                if (kv.Value.Remove(info))
                {
                    if (kv.Value.Count == 0) emptyCategory = kv.Key;
                    break;
                }
            }
            if (emptyCategory != null) categories.Remove(emptyCategory);

            OnLibraryChanged?.Invoke();
        }
        
        /// <summary>
        /// fxId から Shader Fx エントリを取得する。
        /// </summary>
        /// <returns>指定した fxId を持つエントリ（無ければ null）</returns>
        public static FxShaderEntry GetFxShaderEntry(string fxId)
        {
            // Returns null for an unknown fxId; a null fxId makes TryGetValue throw.
            return fxShaderMap.TryGetValue(fxId, out var entry) ? entry : null;
        }

        /// <summary>
        /// シェーダー名からFxShaderEntryを検索
        /// </summary>
        public static FxShaderEntry GetFxShaderEntryByShaderName(string shaderName)
        {
            // Linear scan in dictionary order; if two entries share a shader name, either one may
            // be returned.
            foreach (var kv in fxShaderMap)
            {
                if (kv.Value.shader != null && kv.Value.shader.name == shaderName)
                    return kv.Value;
            }
            return null;
        }
        
        /// <summary>
        /// タイプからNodeInfoを取得
        /// </summary>
        public static NodeInfo GetNodeInfoByType(Type nodeType)
        {
            if (typeToNodeInfo == null)
            {
                BuildLibrary();
            }
            // Returns null for unregistered types; a null type makes TryGetValue throw.
            return typeToNodeInfo.TryGetValue(nodeType, out var nodeInfo) ? nodeInfo : null;
        }
    }
}
