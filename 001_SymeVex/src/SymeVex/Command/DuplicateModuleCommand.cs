/*
 * Duplicates a module as an undoable command, building from module data that the caller supplies.
 * Invoke and Redo both go through CreateModuleModuleData. Undo removes the first node whose module
 * data has the same guidStr as the supplied data, and Redo builds again only when no node with
 * that guidStr exists.
 */
using RendaRo;
using UnityEngine;
using SymeVex.ModularSystem;

namespace SymeVex.Command
{
    public class DuplicateModuleCommand : ICommand
    {
        ModuleDataBase moduleDataBase;
        ModuleFactory moduleFactory;
        UIC3_Manager uic3Manager;

        /// <summary>
        /// The source for every build; its guidStr is also the key that Undo and Redo look for.
        /// </summary>
        SymeVex.ModularSystem.PolymorphicModuleData targetModuleData;

        public DuplicateModuleCommand(ModuleDataBase mdb, ModuleFactory mf, UIC3_Manager uic3M, SymeVex.ModularSystem.PolymorphicModuleData moduleData)
        {
            moduleDataBase = mdb;
            moduleFactory = mf;
            uic3Manager = uic3M;
            targetModuleData = moduleData;
        }

        public void Invoke()
        {
            // Builds from data rather than a prefab. If the moduleID or module type is not found,
            // Invoke builds nothing, yet NodeEditorCommandManager.Execute still pushes the command
            // onto the undo stack.
            CreateModuleModuleData(targetModuleData);
        }

        public void Undo()
        {
            UIC3_Node removeNode = null;
            // Searches a snapshot of the nodes for the first GUID match. If none is found, Undo
            // has no effect.
            foreach (UIC3_Node uiNode in uic3Manager.NodesList.ToArray())
            {
                if (uiNode.GetComponent<SymeVex.ModularSystem.Module>().GetModuleData().guidStr == this.targetModuleData.guidStr)
                {
                    removeNode = uiNode;
                    break;
                }
            }
            if (removeNode != null)
            {
                removeNode.Remove();
            }
        }

        public void Redo()
        {
            bool isExistModule = false;
            // Skips rebuilding while a node with the GUID is present.
            foreach (UIC3_Node uiNode in uic3Manager.NodesList.ToArray())
            {
                if (uiNode.GetComponent<SymeVex.ModularSystem.Module>().GetModuleData().guidStr == this.targetModuleData.guidStr)
                {
                    isExistModule = true;
                    break;
                }
            }
            if (!isExistModule)
            {
                CreateModuleModuleData(targetModuleData);
            }
        }

        /// <summary>
        /// Serializes the data with JsonUtility, finds the prefab (Basic) or shader (FxShader)
        /// whose id equals moduleID, and hands data, JSON and ID to the factory. A missing entry or
        /// another type returns without building anything.
        /// </summary>
        private void CreateModuleModuleData(SymeVex.ModularSystem.PolymorphicModuleData _moduleData)
        {
            var jsonStr = JsonUtility.ToJson(_moduleData);
            var moduleData = _moduleData;

            var moduleName = moduleData.moduleName;
            if (moduleData.moduleType == SymeVex.ModularSystem.ModuleType.Basic)
            {
                GameObject targetModulePrefab = null;
                // The first matching prefab id is used.
                foreach (ModulePrefabData mp in moduleDataBase.modulePrefabs)
                {
                    if (moduleData.moduleID == mp.id)
                    {
                        targetModulePrefab = mp.prefab;
                        break;
                    }
                }

                if (targetModulePrefab == null) return;

                var module = moduleFactory.CreateModule(targetModulePrefab, moduleData, jsonStr, moduleData.moduleID);

                var uic3Node = module.GetComponent<SymeVex.ModularSystem.Module>().GetComponent<UIC3_Node>();
            }
            else if (moduleData.moduleType == SymeVex.ModularSystem.ModuleType.FxShader)
            {
                Shader targetModuleShader = null;
                foreach (ModuleShaderData ms in moduleDataBase.moduleShaders)
                {
                    if (moduleData.moduleID == ms.id)
                    {
                        targetModuleShader = ms.shader;
                        break;
                    }
                }

                if (targetModuleShader == null) return;
                var module = moduleFactory.CreateFxShaderModule(targetModuleShader, moduleData, jsonStr, moduleData.moduleID);
                var uic3Node = module.GetComponent<SymeVex.ModularSystem.Module>().GetComponent<UIC3_Node>();
            }
        }
    }
}
