using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Pastes the clipboard's nodes into the project that was active at construction, giving each
    /// node a fresh GUID and rebuilding group children and wires asynchronously after Execute
    /// returns.
    /// </summary>
    public class PasteCommand : ICommand
    {
        private Vector2 pasteOffset;
        private NodeProject targetProject; 
        private List<NodeBehaviour> createdNodes = new List<NodeBehaviour>();
        /// <summary>
        /// Maps each clipboard node's original GUID to its new one. Wires whose endpoints are both
        /// pasted nodes are rebuilt through it, so wires to nodes outside the clipboard are
        /// dropped.
        /// </summary>
        private Dictionary<string, string> guidMapping = new Dictionary<string, string>();
        private readonly List<(SymeVex.ModularSystemV2.GroupModule group, NodeProjectInformation tree)> pendingGroupRestores
            = new List<(SymeVex.ModularSystemV2.GroupModule, NodeProjectInformation)>();
        /// <summary>
        /// Union of every group's child GUID map, so port names that embed a child GUID can be
        /// translated when wires are rebuilt.
        /// </summary>
        private readonly Dictionary<string, string> portGuidRemap = new Dictionary<string, string>();

        public PasteCommand(Vector2 offset = default)
        {
            pasteOffset = offset;
            // Captured at construction so a later project switch before Execute still pastes into
            // the project the user was looking at.
            targetProject = EdgeManager.instance?.GetActiveProject(); 
        }
        
        public void Execute()
        {
            // An empty clipboard returns here, before the centre computation divides by the node
            // count of zero.
            if (Clipboard.instance.CopiedNodes.Count == 0)
            {
                Debug.Log("[PasteCommand] Clipboard is empty");
                return;
            }

            if (targetProject == null) 
            {
                // Retried because the constructor may have run before any project was active.
                targetProject = EdgeManager.instance?.GetActiveProject();
            }

            if (SymeVex.ModularSystemV2.CustomNodeSync.IsReadOnly(targetProject))
            {
                Debug.LogWarning("[CustomNode] Custom Node の中には貼り付けられない");
                return;
            }

            if (targetProject != null) 
            {
                EdgeManager.instance?.ProjectManager?.SetActiveProject(targetProject);
            }
            
            // Clearing lets the same instance run Execute again, for example on redo, without
            // stale mappings from an earlier paste.
            guidMapping.Clear();
            createdNodes.Clear();
            portGuidRemap.Clear();
            pendingGroupRestores.Clear();
            
            // Calculate center of copied nodes
            Vector2 center = Vector2.zero;
            foreach (var nodeData in Clipboard.instance.CopiedNodes)
            {
                center += nodeData.position;
            }
            // Centroid of the copied nodes. For nodes at (0,0) and (100,40), the centre is
            // (50,20).
            center /= Clipboard.instance.CopiedNodes.Count;
            
            // Default paste offset if not specified
            if (pasteOffset == Vector2.zero)
            {
                // A zero offset, including the constructor default, becomes (30,30), so a paste
                // never lands exactly on top of its source.
                pasteOffset = new Vector2(30, 30);
            }
            
            // Create nodes at offset position (preserving relative positions)
            foreach (var nodeData in Clipboard.instance.CopiedNodes)
            {
                Vector2 relativePos = nodeData.position - center;
                // This is the node's original position plus the offset. For example, (100,40) with
                // a (30,30) offset lands at (130,70).
                Vector2 newPos = center + pasteOffset + relativePos;

                // Generate a NEW instance identity for every pasted node. The
                // CustomNode id pins the Custom Node definition — copying it
                // with the source guid made every paste overwrite the
                // original definition, and a same-guid paste collided in the
                // project dictionary.
                string originalGuid = nodeData.originalGuid;
                string newGuid = Guid.NewGuid().ToString("N");
                // A node with an empty original GUID still gets an entry under the empty key. Any
                // wire whose endpoint GUID is empty will therefore map to the last such node.
                guidMapping[originalGuid] = newGuid;

                // JSON with the pasted module's new identity. GUID bindings
                // (like ExpressionModule's nodeXValueGuid) reference ports in
                // the childTree, so they are rewritten through childTree's
                // GUID mapping below.
                string modifiedJson = !string.IsNullOrEmpty(originalGuid)
                    ? nodeData.moduleJson.Replace(originalGuid, newGuid)
                    : nodeData.moduleJson;

                Dictionary<string, string> childMap = null;
                if (nodeData.childTree != null)
                {
                    // Custom Node refs: the child remaps to its own
                    // (newGuid, childId) namespace, so the pasted instance has
                    // its own child graph and editing it can never alter the
                    // source Custom Node. Non-CN groups (guid '') still take
                    // fresh child GUIDs.
                    if (!string.IsNullOrEmpty(originalGuid))
                        childMap = SymeVex.ModularSystemV2.CustomNodeSync.BuildGuidMap(
                            nodeData.childTree, SymeVex.ModularSystemV2.CustomNodeSync.ToInstanceGuid(originalGuid, newGuid));
                    else
                        childMap = EdgeManager.instance?.NodeProjectSerializer
                            ?.BuildFreshGuidMap(nodeData.childTree);
                    // A null map leaves the JSON and port names unremapped, and it also skips the
                    // group child restore further down.
                    if (childMap != null)
                    {
                        modifiedJson = NodeProjectSerializer
                            .ApplyGuidMap(modifiedJson, childMap);
                        foreach (var kv in childMap)
                            portGuidRemap[kv.Key] = kv.Value; // for connection restore
                    }
                }

                // Unsaved state must ride the deep JSON, not the generic
                // [SerializeField] backing fields: embedded modules keep
                // state only in _moduleData, and restoring those non-public
                // fields triggered Unity's Default-ctor/layout warning flood.
                var moduleData = JsonUtility.FromJson<SymeVex.ModularSystemV2.PolymorphicModuleData>(modifiedJson);
                // The position in the data is overwritten so the module does not start at the
                // copied location.
                moduleData.position = newPos;

                NodeBehaviour newBehaviour = null;
                if (nodeData.isFxShader && !string.IsNullOrEmpty(nodeData.shaderName))
                {
                    // FxShaderModule needs json deserialization BEFORE InitModule.
                    var entry = SymeVex.ModularSystemV2.FxShaderRegistry.instance
                        ?.GetEntryByShaderName(nodeData.shaderName);
                    if (entry != null)
                        newBehaviour = SymeVex.ModularSystemV2.ModuleFactory.instance
                            ?.CreateFxShaderModuleFromData(entry, newPos, moduleData, modifiedJson);
                    else
                        Debug.LogWarning($"[PasteCommand] FxShader not found: {nodeData.shaderName}");
                }
                else
                {
                    newBehaviour = SymeVex.ModularSystemV2.ModuleFactory.instance?.CreateModuleFromData(
                        nodeData.nodeType,
                        newPos,
                        moduleData,
                        modifiedJson,
                        nodeData.moduleID);
                }
                
                if (newBehaviour != null)
                {
                    createdNodes.Add(newBehaviour);

                    // Drop the handle inherited from the Custom Node
                    // definition's JSON (the first exporter's handle), so this
                    // instance doesn't claim that handle back in CustomNodeSync.
                    var mod = newBehaviour as SymeVex.ModularSystemV2.Module;
                    // Only Module subclasses carry moduleData. Other NodeBehaviours skip this
                    // step.
                    if (mod?.moduleData != null) mod.moduleData.handle = "";

                    var node = NodeRegistry.instance?.GetNode(newBehaviour);
                    if (node != null)
                        node.SetPosition(newPos);

                    // Restore the group's inner graph (the JSON path carries
                    // no editor content/UI state on its own).
                    if (nodeData.childTree != null && childMap != null)
                    {
                        // A childTree attached to a non-group behaviour is ignored here.
                        if (newBehaviour is SymeVex.ModularSystemV2.GroupModule restoreGroup)
                        {
                            // CN instances: remap deeper nested GUIDs (e.g. an
                            // expression binding to a fixed node inside) — the
                            // deep-copied JSON above carries the ORIGINAL
                            // tree's GUIDs and wouldn't resolve in this
                            // instance's child.
                            var childJson = UnityEngine.JsonUtility.ToJson(nodeData.childTree);
                            // Round-trips the tree through JSON so GUIDs are replaced by text
                            // substitution, the same way as in the module JSON.
                            childJson = NodeProjectSerializer
                                .ApplyGuidMap(childJson, childMap);
                            var childTreeRemapped = UnityEngine.JsonUtility.FromJson<NodeProjectInformation>(childJson);
                            pendingGroupRestores.Add((restoreGroup, childTreeRemapped));
                        }
                    }
                }
            }
            
            Debug.Log($"[PasteCommand] Created {createdNodes.Count} nodes with GUID mapping");

            // This is fire-and-forget, so Execute returns before the children and wires exist.
            // Selection below only covers the top-level nodes.
            FinishPasteAsync().Forget();
            
            // 選択状態を更新
            SelectionManager.instance?.ClearSelection();
            foreach (var node in createdNodes)
            {
                SelectionManager.instance?.Select(node, true);
            }
        }

        /// <summary>
        /// Group children also materialize asynchronously (engine context +
        /// FX wait): wait until all their Nodes exist so connection restore
        /// sees every port, then re-activate the paste target project (the
        /// child restore can un-trip the one-shot TurnOn).
        /// </summary>
        private async UniTask FinishPasteAsync()
        {
            // Serialize with Backspace-Group and other child-touching
            // operations: a concurrent pass would re-materialize/detach the
            // children this restore is using.
            while (!GroupSelectionCommand.TryBeginExclusive())
                await UniTask.Yield();
            // EndExclusive in the finally block releases the lock even if the restore throws,
            // otherwise every later group operation would spin forever.
            try
            {
                var ser = EdgeManager.instance?.NodeProjectSerializer;
                if (ser != null)
                    foreach (var (group, tree) in pendingGroupRestores)
                    {
                        // Each group is restored independently, so one failing group still lets
                        // the others restore and the wires get rebuilt.
                        try
                        {
                            await ser.RestoreGroupChild(group, targetProject, tree);
                        }
                        catch (Exception e) { Debug.LogError($"[PasteCommand] group restore failed: {e}"); }
                    }
                // Child materialization may have overwritten active project
                // while we awaited — re-pin it to the paste target.
                await UniTask.Yield();
                if (targetProject != null)
                    EdgeManager.instance?.ProjectManager?.SetActiveProject(targetProject);
                // Runs after every group restore so that ports inside group children are already
                // present.
                RestoreConnections();
            }
            finally
            {
                GroupSelectionCommand.EndExclusive();
            }
        }

        /// <summary>
        /// Recreates clipboard wires between pasted nodes, translating both node GUIDs and
        /// GUID-bearing port names.
        /// </summary>
        private void RestoreConnections()
        {
            int restoredCount = 0;

            foreach (var connectionData in Clipboard.instance.CopiedConnections)
            {
                // GUIDマッピングで新しいGUIDを取得
                if (!guidMapping.TryGetValue(connectionData.fromNodeGuid, out string newFromGuid) ||
                    !guidMapping.TryGetValue(connectionData.toNodeGuid, out string newToGuid))
                    continue;

                // 新しいノードを取得
                var fromModule = FindModuleByGuid(newFromGuid);
                var toModule = FindModuleByGuid(newToGuid);

                if (fromModule == null || toModule == null)
                    continue;

                var fromNode = NodeRegistry.instance?.GetNode(fromModule);
                var toNode = NodeRegistry.instance?.GetNode(toModule);

                if (fromNode == null || toNode == null)
                    continue;

                // 接続を再作成
                // Port names carrying child GUIDs follow the group's remap.
                string fromPortName = portGuidRemap.TryGetValue(connectionData.fromPortName, out string remappedFrom)
                    ? remappedFrom
                    : connectionData.fromPortName;
                string toPortName = portGuidRemap.TryGetValue(connectionData.toPortName, out string remappedTo)
                    ? remappedTo
                    : connectionData.toPortName;
                // The true and false flags select the output and input side. A port name can exist
                // on both sides, so the lookup must not be swapped.
                Port fromPort = fromNode.FindPort(fromPortName, true);
                Port toPort = toNode.FindPort(toPortName, false);
                
                if (fromPort != null && toPort != null)
                {
                    if (EdgeManager.instance?.CreateConnectionPublic(fromPort, toPort, connectionData.muted) ?? false)
                    {
                        restoredCount++;
                    }
                }
            }
            
            // Wires are skipped silently when an endpoint was not pasted or a port is missing, so
            // only the total is reported.
            if (restoredCount < Clipboard.instance.CopiedConnections.Count)
            {
                Debug.LogWarning($"[PasteCommand] Restored {restoredCount}/{Clipboard.instance.CopiedConnections.Count} connections");
            }
        }

        /// <summary>
        /// Searches target project, falling back to the active project
        /// </summary>
        private SymeVex.ModularSystemV2.Module FindModuleByGuid(string guid)
        {
            // Undo/Redo で active な project が切り替わった場合、`targetProject`が古い状態だと "Paste 済みノードのはずだが Find null" の現象が起こる。Fallback で activeProject を使うようにしている。
            var project = targetProject ?? EdgeManager.instance?.GetActiveProject();
            if (project == null)
            {
                return null;
            }
            
            // This is a linear scan per lookup, so each wire costs two passes over the project's
            // modules.
            foreach (var module in project.modules)
            {
                if (module.moduleData.guidStr == guid)
                {
                    return module;
                }
            }
            
            return null;
        }


        
        /// <summary>
        /// Only destroys the created behaviours. Wires and group children created asynchronously
        /// are not explicitly removed here.
        /// </summary>
        public void Undo()
        {
            foreach (var node in createdNodes)
            {
                if (node != null)
                {
                    UnityEngine.Object.Destroy(node);
                }
            }
            
            createdNodes.Clear();
            // The port remap and the pending group list are not cleared here. Execute clears both
            // before the next paste, so a repeated Execute restores only its own groups.
            guidMapping.Clear();
        }
    }

    /// <summary>
    /// Copy followed by paste. Execute overwrites the clipboard as a side effect, and Undo does not
    /// restore the previous clipboard.
    /// </summary>
    public class DuplicateCommand : ICommand
    {
        private CopyCommand copyCommand;
        private PasteCommand pasteCommand;
        
        public DuplicateCommand(List<NodeBehaviour> nodes)
        {
            copyCommand = new CopyCommand(nodes);
            pasteCommand = new PasteCommand(new Vector2(30, 30)); // Slightly offset from original
        }
        
        public void Execute()
        {
            copyCommand.Execute();
            pasteCommand.Execute();
        }
        
        public void Undo()
        {
            // Only the paste is undone. The copy has no document effect to reverse.
            pasteCommand.Undo();
        }
    }
}
