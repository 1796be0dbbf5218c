/*
 * Polls the keyboard each frame. On Ctrl+D it duplicates every selected node, running one
 * DuplicateModuleCommand per node through NodeEditorCommandManager, so each copy is its own
 * command.
 */
using UnityEngine;
using RendaRo;
using SymeVex.ModularSystem;

namespace SymeVex.Command
{
    public class DuplicateModuleCommandHandler : MonoBehaviour
    {
        [SerializeField] private ModuleDataBase moduleDataBase;
        [SerializeField] private ModuleFactory moduleFactory;
        [SerializeField] private UIC3_Manager uic3Manager;

        void  Update()
        {
            // GetKey stays true while LeftControl is held, but GetKeyDown fires only on the frame
            // D goes down. So holding both keys duplicates once.
            if(Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.D))
            {
                DuplicateSelectedModule();
            }
        }

        private void DuplicateSelectedModule()
        {
            // Iterates an array copy, so the loop is unaffected if running a command adds nodes to
            // NodesList.
            foreach (UIC3_Node nowNode in uic3Manager.NodesList.ToArray())
            {
                if(nowNode.IsSelect)
                {
                    PolymorphicModuleData preModuleData = nowNode.GetComponent<Module>().GetModuleData();
                    PolymorphicModuleData newModuleData = preModuleData.ShallowCopy();
                    // A fresh guid in 'N' format, 32 hex digits with no hyphens, gives the copy
                    // its own identity, which the guid-based lookups in the commands depend on.
                    newModuleData.guidStr = System.Guid.NewGuid().ToString("N");
                    // Shifts the copy by 10 in x and y only: (100, 50, 0) becomes (110, 60, 0).
                    newModuleData.position = new Vector3(preModuleData.position.x + 10, preModuleData.position.y + 10, preModuleData.position.z);

                    DuplicateModuleCommand duplicateModuleCommand = new DuplicateModuleCommand(moduleDataBase, moduleFactory, uic3Manager, newModuleData);
                    NodeEditorCommandManager.Instance.Execute(duplicateModuleCommand);
                }   
            }
 
        }
    }
}
