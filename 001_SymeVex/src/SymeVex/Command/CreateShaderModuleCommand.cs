/*
 * Creates a module from an effect shader as an undoable command. Invoke asks ModuleFactory for an
 * FxShader module and stores its module data. Undo deletes the node carrying that data's guidStr.
 * Redo recreates the module from the stored data when no node with that GUID remains.
 */
using RendaRo;
using UnityEngine;
using SymeVex.ModularSystem;

namespace SymeVex.Command
{
    public class CreateShaderModuleCommand : ICommand
    {
        UIC3_Manager uic3Manager;
        ModuleFactory moduleFactory;
        ModuleDataBase moduleDataBase;
        Shader targetShader;
        string id;

        /// <summary>
        /// Set by Invoke and read by Undo and Redo, so those two depend on Invoke having run first.
        /// Its guidStr identifies the created module on the node list.
        /// </summary>
        SymeVex.ModularSystem.PolymorphicModuleData targetModuleData;
        Vector3 lastMouseWorldPos;

        public CreateShaderModuleCommand(UIC3_Manager uicM, ModuleFactory mf, ModuleDataBase mdb, Shader ts, string i)
        {
            uic3Manager = uicM;
            moduleFactory = mf;
            moduleDataBase = mdb;
            targetShader = ts;
            id = i;
        }

        public void Invoke()
        {
            Debug.Log("ShaderModuleCreateCommand");
            // Null data and JSON are passed here, while the rebuild path passes the stored data
            // and its serialized form.
            var module = moduleFactory.CreateFxShaderModule(targetShader, null, null, id);
            this.lastMouseWorldPos = module.transform.position;

            this.targetModuleData = module.GetComponent<SymeVex.ModularSystem.Module>().GetModuleData();
        }

        public void Undo()
        {
            UIC3_Node removeNode = null;
            // Walks a copied array of the nodes and picks the first one whose data guidStr
            // matches. No match means nothing is removed.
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
            // Redo does nothing while a node with this GUID still exists, which prevents a
            // duplicate module.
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
                CreateModuleModuleData(this.targetModuleData);
            }
        }

        /// <summary>
        /// Rebuilds from saved data: JSON of the data via JsonUtility, then an asset lookup by
        /// moduleID. Basic modules take a prefab from modulePrefabs, and FxShader modules take a
        /// shader from moduleShaders. Unknown IDs, and module types other than these two, silently
        /// build nothing.
        /// </summary>
        private void CreateModuleModuleData(SymeVex.ModularSystem.PolymorphicModuleData _moduleData)
        {
            var jsonStr = JsonUtility.ToJson(_moduleData);
            var moduleData = _moduleData;

            var moduleName = moduleData.moduleName;
            if (moduleData.moduleType == SymeVex.ModularSystem.ModuleType.Basic)
            {
                GameObject targetModulePrefab = null;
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
                // Stops at the first shader entry with a matching id, so duplicate ids resolve to
                // the earlier one.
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
