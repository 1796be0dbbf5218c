/*
 * Holds one node project: its name, the line renderer that draws its connections, a selection flag
 * and its undo and redo stacks. When the project is destroyed it removes its child nodes and also
 * destroys its list toggle and line renderer objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SymeVex.Command;
using UnityEngine;
using UnityEngine.UI;
using RendaRo;
using RendaRo.LineRenderer;

namespace SymeVex.ModularSystem
{
    [Serializable]
    public class ModuleProperty
    {
        /// <summary>
        /// プロパティの名前
        /// </summary>
        public string PropertyName;

        public TypeOfProperty TypeOfProperty;

        /// <summary>
        /// プロパティの値をコピーして入れてます
        /// </summary>
        public string PropertyData;
    }
    
    public class NodeProject : MonoBehaviour
    {
        [SerializeField] public string nodeProjectName;
        [SerializeField] UIC3_LineRenderer uic3LineRenderer;

        [SerializeField] List<ModuleProperty> nodeProjectPropertyList = new List<ModuleProperty>();
        
        [SerializeField] public Toggle editorUIsListToggle;

        public bool isSelect;
        
        public UIC3_LineRenderer Uic3LineRenderer => uic3LineRenderer; 
        
        private void Start()
        {
            this.transform.localScale = new Vector3(1,1,0.3f);
        }

        private void OnDestroy()
        {
            foreach (Transform child in this.transform)
            {
                // Only direct children are visited; each child with a UIC3_Node has Remove called
                // on it before this object goes away.
                if (child.TryGetComponent(out UIC3_Node uiInspector))
                {
                    uiInspector.Remove();
                }
            }
            Destroy(editorUIsListToggle.gameObject);
            Destroy(uic3LineRenderer.gameObject);
        }

        [Header("Command")]
        public Stack<ICommand> undoStack = new Stack<ICommand>();
        public Stack<ICommand> redoStack = new Stack<ICommand>();
    }
}
