/*
 * Wraps a connection and the scene's manager in a RemoveNodeConnectCommand, then runs it through
 * NodeEditorCommandManager so the removal can be undone.
 */
using UnityEngine;
using RendaRo;

namespace SymeVex.Command
{
    public class NodeConnectRemoveCommandHandler : MonoBehaviour
    {
        [SerializeField] private UIC3_Manager uic3Manager;

        public void RemoveNodeConnection(UIC3_Connection uic3Connection)
        {
            var removeNodeConnectCommand = new RemoveNodeConnectCommand(uic3Manager, uic3Connection);

            NodeEditorCommandManager.Instance.Execute(removeNodeConnectCommand);
        }

    }
}
