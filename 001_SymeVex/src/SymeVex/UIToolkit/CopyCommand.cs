/*
 * Copies the selected nodes and the connections among them into the shared clipboard, replacing
 * its previous contents. Each selected Module yields a node record with its position, module data,
 * a JSON copy, an FX shader name when present and, for group modules, a serialized child project;
 * other kinds are skipped. A second pass over the active project's connections keeps only those
 * whose two ends were both copied.
 */
using UnityEngine;
using System.Collections.Generic;
using SymeVex.ModularSystemV2;

namespace SymeVex.UIToolkit
{
    public class CopyCommand : ICommand
    {
        /// <summary>
        /// The caller's list itself is kept, so it is read when Execute runs, not when the command
        /// is built.
        /// </summary>
        private List<NodeBehaviour> selectedNodes;

        public CopyCommand(List<NodeBehaviour> nodes)
        {
            this.selectedNodes = nodes;
        }

        public void Execute()
        {
            if (Clipboard.instance == null)
            {
                Debug.LogError("[CopyCommand] Clipboard.instance is NULL!");
                return;
            }
            Debug.Log($"[CopyCommand] selectedNodes count: {selectedNodes.Count}");

            // Clearing first means each copy replaces the clipboard contents instead of adding to
            // them.
            Clipboard.instance.CopiedNodes.Clear();
            Clipboard.instance.CopiedConnections.Clear();

            var copiedGuids = new HashSet<string>();

            foreach (var nb in selectedNodes)
            {
                var module = nb as Module;
                if (module != null)
                {
                    var node = NodeRegistry.instance?.GetNode(nb);
                    Vector2 pos = Vector2.zero;
                    if (node != null)
                    {
                        // Position comes from the node's resolved left/top styles; a module with
                        // no node is copied at (0,0).
                        pos = new Vector2(node.resolvedStyle.left, node.resolvedStyle.top);
                    }

                    var data = module.GetModuleData();
                    // These guids decide, in the second pass, which connections count as internal.
                    copiedGuids.Add(data.guidStr);

                    var isFxShader = nb is FxShaderModule;
                    string shaderName = null;
                    if (isFxShader)
                    {
                        var fxData = data as FxShaderModule.FxShaderModuleData;
                        if (fxData != null)
                        {
                            shaderName = fxData.shaderName;
                        }
                    }

                    NodeProjectInformation childTree = null;
                    if (nb is GroupModule groupModule)
                    {
                        var childProject = groupModule.GetChildProject();
                        if (childProject != null)
                        {
                            // Stays null when either the edge manager or its serializer is
                            // missing.
                            childTree = EdgeManager.instance?.NodeProjectSerializer?.SerializeProject(childProject);
                        }
                    }

                    Clipboard.instance.CopiedNodes.Add(new Clipboard.NodeData
                    {
                        nodeType = nb.GetType(),
                        position = pos,
                        moduleData = data,
                        moduleJson = JsonUtility.ToJson(data), 
                        moduleID = data.moduleID,
                        originalGuid = data.guidStr,
                        isFxShader = isFxShader,
                        shaderName = shaderName,
                        childTree = childTree
                    });
                }
            }

            var activeProject = EdgeManager.instance?.GetActiveProject();
            if (activeProject != null)
            {
                foreach (var edge in activeProject.connections)
                {
                    NodeBehaviour fromNode = edge.FromPort.GetBehaviour();
                    NodeBehaviour toNode = edge.ToPort.GetBehaviour();

                    var fromModule = fromNode as Module;
                    var toModule = toNode as Module;

                    if (fromModule != null && toModule != null)
                    {
                        string fromGuidStr = fromModule.moduleData.guidStr;
                        string toGuidStr = toModule.moduleData.guidStr;

                        // Only edges with both ends in the copy are kept: copying A and B with
                        // edges A→B and B→C keeps only A→B.
                        if (copiedGuids.Contains(fromGuidStr) && copiedGuids.Contains(toGuidStr))
                        {
                            Clipboard.instance.CopiedConnections.Add(new Clipboard.ConnectionData
                            {
                                fromNodeGuid = fromGuidStr,
                                toNodeGuid = toGuidStr,
                                fromPortName = edge.FromPort.PortID,
                                toPortName = edge.ToPort.PortID,
                                muted = edge.Muted.Value
                            });
                        }
                    }
                }
            }
            
            Debug.Log($"[CopyCommand] Copied {Clipboard.instance.CopiedNodes.Count} nodes and {Clipboard.instance.CopiedConnections.Count} connections");
        }

        /// <summary>
        /// Undo has no effect, and the clipboard keeps the copied data.
        /// </summary>
        public void Undo()
        {
        }
    }
}
