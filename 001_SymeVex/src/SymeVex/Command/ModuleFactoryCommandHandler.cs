/*
 * Entry points that UI buttons use to add modules. Each method first makes sure a node project
 * exists, then wraps the creation in a CreateModuleCommand or CreateShaderModuleCommand. It runs
 * that command through NodeEditorCommandManager so the creation can be undone.
 */
using UnityEngine;
using RendaRo;
using SymeVex.ModularSystem;

namespace SymeVex.Command
{
    public class ModuleFactoryCommandHandler : MonoBehaviour
    {
        /// <summary>
        /// Scene references set in the Inspector and passed unchanged into every command created
        /// here.
        /// </summary>
        [SerializeField] private UIC3_Manager uic3Manager;
        [SerializeField] private ModuleFactory moduleFactory;
        [SerializeField] private ModuleDataBase moduleDataBase;
        [Space]
        [SerializeField] private NodeProjectsManager nodeProjectsManager;
        [SerializeField] private NodeProjectFactory nodeProjectFactory;

        public void CreateModuleFromButton(GameObject modulePrefab, string id)
        {
            // Creates a project when none is current, because NodeEditorCommandManager.Execute
            // drops commands while its own current project is null.
            if (nodeProjectsManager.CurrentNodeProject == null) nodeProjectFactory.CreateNodeProjectFromButton();

            CreateModuleCommand createModuleCommand = new CreateModuleCommand(uic3Manager, moduleFactory, moduleDataBase, modulePrefab, id);
            NodeEditorCommandManager.Instance.Execute(createModuleCommand);
        }

        public void CreateFxShaderModuleFromButton(Shader targetShader, string id)
        {
            // Same project check as for prefab modules, followed by the shader variant of the
            // command.
            if (nodeProjectsManager.CurrentNodeProject == null) nodeProjectFactory.CreateNodeProjectFromButton();

            CreateShaderModuleCommand createShaderModuleCommand = new CreateShaderModuleCommand(uic3Manager, moduleFactory, moduleDataBase, targetShader, id);
            NodeEditorCommandManager.Instance.Execute(createShaderModuleCommand);
        }
    }
}
