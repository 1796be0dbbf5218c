/*
 * Entry point for deleting a node. It wraps the node, together with the scene's manager, factory
 * and database, in a RemoveModuleCommand and runs it through NodeEditorCommandManager.
 */
using UnityEngine;
using RendaRo;

using SymeVex.ModularSystem;

namespace SymeVex.Command
{
    public class ModuleRemoveCommandHandler : MonoBehaviour
    {
        [SerializeField] private UIC3_Manager uic3Manager;
        [SerializeField] private ModuleFactory moduleFactory;
        [SerializeField] private ModuleDataBase moduleDataBase;

        public void RemoveModule(UIC3_Node uic3Node)
        {
            var removeModuleCommand = new RemoveModuleCommand(uic3Manager, moduleFactory, moduleDataBase, uic3Node);
            NodeEditorCommandManager.Instance.Execute(removeModuleCommand);
        }
    }
}
