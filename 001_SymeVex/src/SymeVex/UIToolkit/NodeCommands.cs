/*
 * Deletes graph nodes with undo support. DeleteNodeCommand records a node's state when it is
 * constructed: its type, its on-screen position, its module data as JSON, every connection in the
 * active project that touches it, and whether it was selected. Execute removes those connections,
 * takes the module out of the project and destroys the behaviour. Undo rebuilds the node through
 * ModuleFactory if it was destroyed, points the saved connections at the new instance, adds it
 * back to the project, and rewires it one frame later. DeleteSelectionCommand runs one edge
 * command per edge, then one node command per node, and undoes them in reverse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Cysharp.Threading.Tasks;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// DeleteNode
    /// </summary>
    public class DeleteNodeCommand : ICommand
    {
        /// <summary>
        /// Execute sets this to null after destroying it. Undo reads null as the signal to rebuild
        /// the node from the saved data.
        /// </summary>
        private NodeBehaviour node;
        private Type nodeType;
        private Vector2 position;
        private SymeVex.ModularSystemV2.PolymorphicModuleData savedModuleData;
        private string savedJson;
        private string moduleID;
        private List<ConnectionData> savedConnections = new List<ConnectionData>();
        private NodeProject targetProject;
        private string projectName;
        private bool wasSelected;
        /// <summary>
        /// Saved connections hold this reference. Undo swaps any endpoint that matches it for the
        /// rebuilt node, then stores the rebuilt node here, so a later undo/redo cycle matches the
        /// newest instance.
        /// </summary>
        private NodeBehaviour originalNode;
        
        private class ConnectionData
        {
            public NodeBehaviour fromBehaviour;
            public NodeBehaviour toBehaviour;
            public string fromPortName;
            public string toPortName;
            /// <summary>
            /// The exact EdgeConnection captured at construction; Execute passes this object to
            /// RemoveConnection.
            /// </summary>
            public EdgeConnection connection;
        }
        
        public DeleteNodeCommand(NodeBehaviour node)
        {
            this.node = node;
            this.originalNode = node;
            this.nodeType = node.GetType();
            this.targetProject = EdgeManager.instance?.GetActiveProject();
            this.projectName = targetProject?.projectName;
            
            if (targetProject == null)
            {
                Debug.LogError("[DeleteNodeCommand] No active project!");
            }
            
            var uiNode = NodeRegistry.instance?.GetNode(node);
            if (uiNode != null)
            {
                // Read from the UI node's resolved left/top. If the node is not registered, the
                // position stays Vector2.zero and a rebuilt node appears there.
                position = new Vector2(uiNode.resolvedStyle.left, uiNode.resolvedStyle.top);
            }
            
            var module = node as SymeVex.ModularSystemV2.Module;
            if (module != null)
            {
                savedModuleData = module.GetModuleData();
                // The JSON string freezes the module's state at construction time. Changes made
                // after the command is built but before it runs are not part of the restore.
                savedJson = JsonUtility.ToJson(savedModuleData);
                moduleID = savedModuleData.moduleID;
            }
            
            // Runs after targetProject is assigned and does nothing if there is no project,
            // leaving savedConnections empty.
            SaveConnections();
            
            wasSelected = node.IsSelected;
        }
        
        private void SaveConnections()
        {
            if (targetProject == null) return;
            
            foreach (var conn in targetProject.connections)
            {
                var fromBehaviour = conn.FromPort.GetBehaviour();
                var toBehaviour = conn.ToPort.GetBehaviour();
                
                // A connection is kept when the node is either endpoint; a self-connection is
                // recorded once.
                if (fromBehaviour == node || toBehaviour == node)
                {
                    savedConnections.Add(new ConnectionData
                    {
                        fromBehaviour = fromBehaviour,
                        toBehaviour = toBehaviour,
                        fromPortName = conn.FromPort.GetPortName(),
                        toPortName = conn.ToPort.GetPortName(),
                        connection = conn
                    });
                }
            }
        }
        
        public void Execute()
        {
            if (targetProject == null)
            {
                Debug.LogError("[DeleteNodeCommand] Target project is null");
                return;
            }
            
            foreach (var conn in savedConnections)
            {
                if (conn.connection != null)
                {
                    EdgeManager.instance?.RemoveConnection(conn.connection);
                }
            }
            
            var module = node as SymeVex.ModularSystemV2.Module;
            if (module != null)
            {
                // Only Module instances appear in the project's module list; other behaviours are
                // only destroyed.
                targetProject.modules.Remove(module);
            }
            
            if (node != null)
            {
                UnityEngine.Object.Destroy(node);
                node = null;
            }
        }
        
        public void Undo()
        {
            if (targetProject == null)
            {
                Debug.LogError($"[DeleteNodeCommand] Project '{projectName}' no longer exists");
                return;
            }
            
            if (EdgeManager.instance.GetActiveProject() != targetProject)
            {
                Debug.LogWarning($"[DeleteNodeCommand] Switching to project '{projectName}' for undo");
            }
            
            if (node == null)
            {
                // Module types are rebuilt from the saved data, JSON and moduleID so their state
                // comes back. Other types are created fresh with only the position.
                if (typeof(SymeVex.ModularSystemV2.Module).IsAssignableFrom(nodeType))
                {
                    node = SymeVex.ModularSystemV2.ModuleFactory.instance?.CreateModuleFromData(nodeType, position, savedModuleData, savedJson, moduleID);
                }
                else
                {
                    node = SymeVex.ModularSystemV2.ModuleFactory.instance?.CreateModule(nodeType, position);
                }
                
                if (node == null)
                {
                    Debug.LogError($"[DeleteNodeCommand] Failed to restore node of type {nodeType.Name}");
                    return;
                }
                
                // Example: for a saved wire A→deleted, fromBehaviour stays A and toBehaviour
                // becomes the new node, so the port lookup finds the live instance.
                foreach (var conn in savedConnections)
                {
                    if (ReferenceEquals(conn.fromBehaviour, originalNode)) conn.fromBehaviour = node;
                    if (ReferenceEquals(conn.toBehaviour, originalNode)) conn.toBehaviour = node;
                }
                originalNode = node;
            }
            
            var restoredModule = node as SymeVex.ModularSystemV2.Module;
            // The Contains check keeps the module from being added twice when it was never
            // removed, for example when Execute returned early.
            if (restoredModule != null && !targetProject.modules.Contains(restoredModule))
            {
                targetProject.modules.Add(restoredModule);
            }
            
            if (EdgeManager.instance != null)
            {
                // The command is not a MonoBehaviour, so EdgeManager hosts the coroutine.
                EdgeManager.instance.StartCoroutine(RestoreConnectionsNextFrame());
            }
            
            if (wasSelected)
            {
                SelectionManager.instance?.Select(node, true);
            }
        }
        
        private IEnumerator RestoreConnectionsNextFrame()
        {
            // Waits one frame before looking up UI nodes and ports. A connection is skipped
            // without any message if an endpoint's node or port still cannot be found.
            yield return null;
            
            foreach (var conn in savedConnections)
            {
                if (conn.fromBehaviour != null && conn.toBehaviour != null)
                {
                    var fromNode = NodeRegistry.instance?.GetNode(conn.fromBehaviour);
                    var toNode = NodeRegistry.instance?.GetNode(conn.toBehaviour);
                    
                    if (fromNode != null && toNode != null)
                    {
                        Port fromPort = fromNode.FindPort(conn.fromPortName, true);
                        Port toPort = toNode.FindPort(conn.toPortName, false);
                        
                        if (fromPort != null && toPort != null)
                        {
                            // The muted state is not saved, so restored wires are always created
                            // unmuted.
                            EdgeManager.instance?.CreateConnectionPublic(fromPort, toPort, false);
                        }
                    }
                }
            }
        }

        public string GetProjectName()
        {
            // Falls back to "Unknown" when there was no active project at construction.
            return projectName ?? "Unknown";
        }
    }

    public class DeleteSelectionCommand : ICommand
    {
        private List<ICommand> subCommands = new List<ICommand>();

        /// <summary>
        /// All sub-commands take their snapshots here, before any of them runs. A selected edge
        /// attached to a selected node is therefore recorded by both its edge command and the node
        /// command.
        /// </summary>
        public DeleteSelectionCommand(List<NodeBehaviour> nodes, List<EdgeConnection> edges)
        {
            // 1. Delete Edges first
            foreach (var conn in edges)
            {
                subCommands.Add(new DeleteEdgeCommand(conn));
            }

            // 2. Delete Nodes
            foreach (var node in nodes)
            {
                subCommands.Add(new DeleteNodeCommand(node));
            }
        }

        public void Execute()
        {
            foreach (var cmd in subCommands)
            {
                cmd.Execute();
            }
        }

        public void Undo()
        {
            // Undo in reverse order
            for (int i = subCommands.Count - 1; i >= 0; i--)
            {
                // Nodes are restored before the edges that were deleted first. Node wiring is also
                // deferred to the next frame.
                subCommands[i].Undo();
            }
        }
    }
}
