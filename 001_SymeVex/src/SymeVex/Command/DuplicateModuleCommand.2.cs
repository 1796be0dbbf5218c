/*
 * Recreates a module node from stored module data and makes that creation an undoable command.
 * Invoke and Redo each build a fresh node through the shared lookup in CreateModuleModuleData. The
 * latest node is kept in uic3Node so that Undo can remove it. The module data passed to the
 * constructor is the only input, so every rebuild starts from the same object.
 */
using System.Collections.Generic;
using UnityEngine;
using RendaRo;
using SymeVex.ModularSystem;

namespace SymeVex.Command
{
    public class DuplicateModuleCommand : ICommand
    {
        private UIC3_Manager uic3Manager;
        private ModuleFactory moduleFactory;
        private ModuleDataBase moduleDataBase;
        private UIC3_Node uic3Node;
        /// <summary>
        /// This is the data every rebuild starts from. The constructor stores the reference, so
        /// changes made to this object later show up in the next Redo.
        /// </summary>
        private PolymorphicModuleData targetModuleData;

        public DuplicateModuleCommand(ModuleDataBase moduleDataBase, ModuleFactory moduleFactory, UIC3_Manager uic3Manager, PolymorphicModuleData poModuleData)
        {
            this.moduleDataBase = moduleDataBase;
            this.moduleFactory = moduleFactory;
            this.uic3Manager = uic3Manager;
            this.targetModuleData = poModuleData;
        }

        public void Invoke()
        {
            uic3Node = CreateModuleModuleData(targetModuleData);
        }

        public void Undo()
        {
            // Removes the node made by the most recent Invoke or Redo. The reference is kept, and
            // the next Redo replaces it with a new node.
            uic3Node.Remove();
        }

        public void Redo()
        {
            uic3Node = CreateModuleModuleData(targetModuleData);
        }

        /// <summary>
        /// Runs on the garbage-collector thread, where Unity object calls are not allowed,
        /// so the node is left to the scene that owns it.
        /// </summary>
        ~DuplicateModuleCommand()
        {
        }


        private UIC3_Node CreateModuleModuleData(PolymorphicModuleData _moduleData)
        {

            //初期状態データを文字列に変換
            string resetJson = JsonUtility.ToJson(_moduleData);
            
            PolymorphicModuleData baseModuleData = _moduleData;
            string moduleName = baseModuleData.moduleName;

            // Only the Layer and FxShader module types are built here. Any other moduleType falls
            // through to the final return null.
            switch(baseModuleData.moduleType)
            {
                case ModuleType.Layer:
                {
                    GameObject prefab = null;
                    // Takes the first prefab entry whose id equals moduleID. If nothing matches,
                    // prefab stays null and the method returns null without creating anything.
                    foreach (var modulePrefabData in moduleDataBase.modulePrefabs)
                    {
                        if (baseModuleData.moduleID == modulePrefabData.id)
                        {
                            prefab = modulePrefabData.prefab;
                            break;
                        }
                    }
                    
                    if(prefab == null)
                    {
                        return null;
                    }
                    // The serialized snapshot goes to the factory together with the live data
                    // object. The node is then read from the returned object through its Module
                    // component.
                    return moduleFactory.CreateModule(prefab, baseModuleData, resetJson, baseModuleData.moduleID).GetComponent<Module>().GetComponent<UIC3_Node>();
                }


                case ModuleType.FxShader:
                {
                    Shader targetShader = null;
                    // Uses the same first-match lookup as for layers, but against the shader
                    // table. A missing id returns null.
                    foreach (var moduleShaderData in moduleDataBase.moduleShaders)
                    {
                        if (baseModuleData.moduleID == moduleShaderData.id)
                        {
                            targetShader = moduleShaderData.shader;
                            break;
                        }
                    }
                    
                    if(targetShader == null)
                    {
                        return null;
                    }
                    return moduleFactory.CreateFxShaderModule(targetShader, baseModuleData, resetJson, baseModuleData.moduleID).GetComponent<UIC3_Node>();
                }


            }

            return null;

        }
    }
}
