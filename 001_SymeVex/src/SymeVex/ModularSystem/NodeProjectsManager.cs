/*
 * Keeps a list of node projects and makes one of them the visible, editable one. SelectProject
 * first hides every project through UnSelectProject, then shows the target and moves its line
 * renderer under the raycast transform. It also points the line, view, edge and command managers
 * at that project. UnSelectProject undoes the visual part. Deletion asks through a yes/no dialog,
 * then removes the project from the list and destroys it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RendaRo;
using SymeVex.Command;
using SymeVex.Utility;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystem
{
    public class NodeProjectsManager : MonoBehaviour
    {
        [SerializeField] private List<NodeProject> nodeProjects = new List<NodeProject>();

        public List<NodeProject> NodeProjects => nodeProjects; 
        public NodeProject CurrentNodeProject => currentNodeProject;

        [SerializeField] private Transform nodeEditorRayCastTrans;
        [SerializeField] private UIC3_Manager uic3Manager;
        
        [Header("Drag,Scroll")]
        [SerializeField] private NodesViewManager nodesViewManager;
        [SerializeField] private EdgeManager edgeManager;
        
        [SerializeField] private NodeProject currentNodeProject;
        
        [Header("Dialog")]
        [SerializeField] private Dialog dialog;
        
        /// <summary>
        /// The loop also unselects the target itself, so it starts from a hidden state before being
        /// shown again. Every project needs a CanvasGroup and a line renderer, since both are used
        /// without null checks.
        /// </summary>
        public void SelectProject(NodeProject targetNodeProject)
        {
            foreach (var nodeProject in nodeProjects)
            {
                UnSelectProject(nodeProject);
            }
            
            targetNodeProject.Uic3LineRenderer.transform.SetParent(nodeEditorRayCastTrans, false);
            uic3Manager.uiLineRenderer = targetNodeProject.Uic3LineRenderer;
            
            //UIをアクティブにする
            CanvasGroup canvasGroup = targetNodeProject.GetComponent<CanvasGroup>();
            canvasGroup.alpha = 1f;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            // Iterating a Transform visits only direct children, so UIC3_Node components deeper
            // down keep their drag setting.
            foreach (Transform childTrans in targetNodeProject.transform)
            {
                if (childTrans.TryGetComponent<UIC3_Node>(out UIC3_Node node))
                {
                    node.EnableDrag = true;
                }
            }
            
            nodesViewManager.nodeProjectRect = targetNodeProject.gameObject.GetComponent<RectTransform>();
            edgeManager.nodeProjectRect = targetNodeProject.gameObject.GetComponent<RectTransform>();
            
            currentNodeProject = targetNodeProject;
            
            currentNodeProject.isSelect = true;
            NodeEditorCommandManager.Instance.SetCurrentNodeProject(targetNodeProject);
        }

        void UnSelectProject(NodeProject targetNodeProject)
        {
            targetNodeProject.Uic3LineRenderer.transform.SetParent(targetNodeProject.transform, false);
            
            //UIを非アクティブにする
            CanvasGroup canvasGroup = targetNodeProject.GetComponent<CanvasGroup>();
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

            targetNodeProject.isSelect = false;
            
            foreach (Transform childTrans in targetNodeProject.transform)
            {
                if (childTrans.TryGetComponent<UIC3_Node>(out UIC3_Node node))
                {
                    node.EnableDrag = false;
                }
            }
        }
        
        /// <summary>
        /// Does nothing without a current project, and a No answer changes nothing; callers can't
        /// await the deletion because this is async void.
        /// </summary>
        public async void DleteCurrentNodeProject()
        {
            if (currentNodeProject == null)
            {
                return;
            }

            bool isOK = await dialog.ShowYesNoDialog("Delete Current Node Project.");
            

            if (isOK)
            {
                DeleteNodeProject(currentNodeProject);
            }
        }

        /// <summary>
        /// Clears the view and edge managers' rect references even when nodeProject isn't the
        /// current one, and Remove does nothing if it isn't listed. currentNodeProject is not
        /// reset, but once Unity destroys the object it compares equal to null, which
        /// DleteCurrentNodeProject checks.
        /// </summary>
        public void DeleteNodeProject(NodeProject nodeProject)
        {
            nodesViewManager.nodeProjectRect = null;
            edgeManager.nodeProjectRect = null;
            
            nodeProjects.Remove(nodeProject);
            Destroy(nodeProject.gameObject);
        }
    }
}
