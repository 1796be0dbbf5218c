using System.Linq;
using UnityEngine;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// DeleteEdge
    /// </summary>
    public class DeleteEdgeCommand : ICommand
    {
        private EdgeConnection connection;
        private Port fromPort;
        private Port toPort;
        private NodeProject targetProject;
        
        public DeleteEdgeCommand(EdgeConnection connection)
        {
            this.connection = connection;
            // The ports are cached now because the connection's own port references are cleared
            // once it is removed.
            this.fromPort = connection.FromPort;
            this.toPort = connection.ToPort;
            // Pinned to the project active at construction, so a later Undo targets the same
            // graph.
            this.targetProject = EdgeManager.instance?.GetActiveProject();
        }
        
        public void Execute()
        {
            if (connection != null && targetProject != null)
            {
                EdgeManager.instance?.RemoveConnection(connection);
            }
        }
        
        public void Undo()
        {
            if (targetProject == null)
            {
                Debug.LogError("[DeleteEdgeCommand] Target project no longer exists");
                return;
            }
            
            // Undo still proceeds in another project. The warning only flags that the restored
            // wire is not in view.
            if (EdgeManager.instance.GetActiveProject() != targetProject)
            {
                Debug.LogWarning($"[DeleteEdgeCommand] Undoing edge in different project");
            }

            // RemoveConnection detached the wire (SetPorts(null,null)); undo
            // must restore it or Ctrl+Z leaves the port free while the edge
            // line still draws, and the next connect panics on the stale
            // edgeControl.
            if (fromPort != null && toPort != null)
            {
                EdgeManager.instance?.CreateConnectionPublic(fromPort, toPort, false);
                // Redo must remove the wire made here, not the one that was already removed.
                connection = fromPort.Connections.LastOrDefault(c => c.ToPort == toPort);
            }
        }
    }
}
