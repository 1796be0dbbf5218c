/*
 * Deletes a module node in an undoable way, keeping only its module data. Invoke captures the data
 * and removes the node. Undo rebuilds a node from that data through the prefab or shader tables.
 * Redo finds the node by guid and removes it again. Nodes are located by guid rather than by
 * reference, because the removed object is gone after Invoke.
 */
using System.Collections.Generic;
using UnityEngine;
using RendaRo;
using SymeVex.ModularSystem;

namespace SymeVex.Command
{
    public class RemoveModuleCommand : ICommand
    {
        UIC3_Manager uic3Manager;
        ModuleFactory moduleFactory;
        ModuleDataBase moduleDataBase;

        /// <summary>
        /// Holds the node only until Invoke. After that it is null, and Undo and Redo work from
        /// targetModuleData instead.
        /// </summary>
        UIC3_Node uic3Node;
        PolymorphicModuleData targetModuleData;

        
        public RemoveModuleCommand(UIC3_Manager uicM, ModuleFactory mf, ModuleDataBase mdb, UIC3_Node node)
        {
            uic3Manager = uicM;
            moduleFactory = mf;
            moduleDataBase = mdb;
            uic3Node = node;
        }

        public void Invoke()
        {
            Debug.Log("ModuleDeleteCommand");
            Module m = uic3Node.GetComponent<Module>();
            // The data is read before Remove so that it outlives the node.
            targetModuleData = m.GetModuleData();
            uic3Node.Remove();//ここで削除されてしまうので、このノード自体は消えている
            uic3Node = null;

        }

        public void Undo()
        {
            bool alreadyExist = false;

            // Skips rebuilding when a node with the same guid is already in NodesList, which
            // avoids two nodes sharing one guid.
            foreach(UIC3_Node nowNode in uic3Manager.NodesList.ToArray())
            {
                if(nowNode.GetComponent<Module>().GetModuleData().guidStr == targetModuleData.guidStr) //同じguidを持つノードが存在する可能性は排除したい
                {
                    alreadyExist = true;
                    break;
                }
            }
            if(!alreadyExist)
            {
                CreateModuleModuleData(targetModuleData);
            }
            
        }

        public void Redo()
        {
            UIC3_Node targetNode = null;
            // Removes the first node whose guid matches. If none matches, Redo does nothing.
            foreach(UIC3_Node nowNode in uic3Manager.NodesList.ToArray())
            {
                if(nowNode.GetComponent<Module>().GetModuleData().guidStr == targetModuleData.guidStr) //同じguidを持つノードが存在する可能性は排除したい
                {
                    targetNode = nowNode;
                    break;
                }
            }

            if(targetNode != null)
            {
                targetNode.Remove();
            }
        }


        /// <summary>
        /// Builds a node from module data. Layer looks up a prefab by moduleID and FxShader looks
        /// up a shader. Any other type, or an id with no entry, yields null and creates nothing.
        /// </summary>
        private UIC3_Node CreateModuleModuleData(PolymorphicModuleData _moduleData)
        {

            //初期状態データを文字列に変換
            string resetJson = JsonUtility.ToJson(_moduleData);
            
            PolymorphicModuleData baseModuleData = _moduleData;
            string moduleName = baseModuleData.moduleName;

            switch(baseModuleData.moduleType)
            {
                case ModuleType.Layer:
                {
                    GameObject prefab = null;
                    // The first matching id wins, and later duplicates in modulePrefabs are
                    // ignored.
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
                    // The serialized snapshot and the data object both go to the factory. The node
                    // is read from the returned object's Module component.
                    return moduleFactory.CreateModule(prefab, baseModuleData, resetJson, baseModuleData.moduleID).GetComponent<Module>().GetComponent<UIC3_Node>();
                }

                case ModuleType.FxShader:
                {
                    Shader targetShader = null;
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
                    return moduleFactory.CreateFxShaderModule(targetShader, baseModuleData, resetJson, baseModuleData.moduleID).GetComponent<Module>().GetComponent<UIC3_Node>();
                }


            }

            return null;

        }
    }
}
