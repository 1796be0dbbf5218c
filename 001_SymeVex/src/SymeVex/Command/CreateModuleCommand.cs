/*
 * Creates a module from a prefab as an undoable command. Invoke has ModuleFactory build a new
 * module and keeps the resulting module data. Undo removes the node whose data has the same
 * guidStr. Redo rebuilds the module from the stored data, but only when no node with that GUID
 * exists, so the module keeps one identity across undo and redo.
 */
using RendaRo;
using UnityEngine;
using SymeVex.ModularSystem;

namespace SymeVex.Command
{
    public class CreateModuleCommand : ICommand
    {
        UIC3_Manager uic3Manager;
        ModuleFactory moduleFactory;
        ModuleDataBase moduleDataBase;
        GameObject modulePrefab;
        string id;

        /// <summary>
        /// Captured in Invoke, so Undo and Redo need Invoke to have run first. Its guidStr is the
        /// key both of them search for.
        /// </summary>
        SymeVex.ModularSystem.PolymorphicModuleData targetModuleData;
        Vector3 lastMouseWorldPos;

        public CreateModuleCommand(UIC3_Manager uicM, ModuleFactory mf, ModuleDataBase mdb, GameObject mp, string i)
        {
            uic3Manager = uicM;
            moduleFactory = mf;
            moduleDataBase = mdb;
            modulePrefab = mp;
            id = i;
        }

        public void Invoke()
        {
            Debug.Log("ModuleCreateCommand");
            // Passes no data and no JSON, unlike the rebuild path, which passes the stored data
            // together with its JSON.
            var module = moduleFactory.CreateModule(modulePrefab, null, null, id);
            this.lastMouseWorldPos = module.transform.position;

            this.targetModuleData = module.GetComponent<SymeVex.ModularSystem.Module>().GetModuleData();
        }

        public void Undo()
        {
            UIC3_Node removeNode = null;
            // Scans a snapshot array of the node list and takes the first node whose module GUID
            // matches. If no node matches, for example because it was already removed, nothing
            // happens.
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
            // The existence check keeps Redo from building a second module with the same GUID when
            // the first one is still present.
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
        /// Rebuilds a module from saved data. The data is serialized with JsonUtility. The asset is
        /// looked up by moduleID, in modulePrefabs for Basic modules and in moduleShaders for
        /// FxShader modules. Data, JSON and ID then go to the matching factory method. An ID
        /// missing from the database, or any other module type, builds nothing and raises no error.
        /// </summary>
        private void CreateModuleModuleData(SymeVex.ModularSystem.PolymorphicModuleData _moduleData)
        {
            var jsonStr = JsonUtility.ToJson(_moduleData);
            var moduleData = _moduleData;

            var moduleName = moduleData.moduleName;
            if (moduleData.moduleType == SymeVex.ModularSystem.ModuleType.Basic)
            {
                GameObject targetModulePrefab = null;
                // The first entry with a matching id wins, so duplicate ids resolve to the earlier
                // prefab in the list.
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
