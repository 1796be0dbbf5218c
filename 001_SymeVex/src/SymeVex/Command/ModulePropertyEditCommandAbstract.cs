/*
 * Shared base for commands that edit one text-backed number on a module. It stores the target GUID
 * together with the before and after strings. Invoke only locates the UIC3_Manager, because the
 * field has already changed the value when the command executes. FindModule then resolves the GUID
 * to a live module on each Undo or Redo.
 */
using RendaRo;
using SymeVex.ModularSystem;
using TMPro;
using UnityEngine;

namespace SymeVex.Command
{
    public abstract class ModulePropertyEditCommandAbstract : ICommand
    {
        /// <summary>
        /// Set only in Invoke, so FindModule must not run before the command has been executed.
        /// </summary>
        protected UIC3_Manager uic3Manager;
        protected string preStr;
        protected string newStr;
        protected string targetModuleGUID;

        // ModuleDataのイベントハンドラーが呼ばれてもInvokeしては行けない。
        public abstract void Undo();

        public abstract void Redo();

        /// <summary>
        /// The handler calls this after Execute as typing continues, so Redo applies the last
        /// recorded text rather than the text at execution time.
        /// </summary>
        public void UpdateNewStr(string str)
        {
            newStr = str;
        }

        public void Invoke()
        {
            // Finds the scene's UIC3_Manager with FindObjectOfType; the command stores no other
            // state when it executes.
            uic3Manager = Object.FindObjectOfType<UIC3_Manager>();
        }

        /// <summary>
        /// Returns the first node whose data GUID matches and whose module is a T. A matching GUID
        /// on another type is skipped and the scan continues. No match returns null, which every
        /// caller in these commands checks before use.
        /// </summary>
        protected T FindModule<T>() where T : Module
        {
            foreach (UIC3_Node uiNode in uic3Manager.NodesList.ToArray())
            {
                SymeVex.ModularSystem.Module module = uiNode.GetComponent<SymeVex.ModularSystem.Module>();
                PolymorphicModuleData md = module.GetModuleData();
                Debug.Log(md.guidStr + "それでいいよ");
                if (md.guidStr == targetModuleGUID)
                {
                    Debug.Log("通った");
                    if (module is T)
                    {
                        return module as T;
                    }
                }
            }
            Debug.Log("通ってない");
            return null;
        }
    }
}
