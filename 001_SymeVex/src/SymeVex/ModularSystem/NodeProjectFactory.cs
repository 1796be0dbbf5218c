/*
 * Creates node projects through a name dialog. StartCreateNodeProject shows the dialog,
 * UpdateCurrentProjectName stores the typed text, and CreateNodeProjectFromButton creates the
 * project and closes the dialog. Each project gets a parent object under the nodes transform and a
 * toggle in the project list that selects it.
 */
using RendaRo.LineRenderer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.ModularSystem
{
    public class NodeProjectFactory : MonoBehaviour
    {
        [SerializeField] private Transform nodesTrans;
        [SerializeField] private GameObject nodeProjectParentPrefab;

        [SerializeField] private Transform toggleContentTrans;
        [SerializeField] private GameObject nodeEditorUIsListTogglePrefab;

        [SerializeField] private NodeProjectsManager nodeProjectsManager;
        
        [SerializeField] private GameObject nameInputDialogObj;

        public string currentProjectName;

        public void StartCreateNodeProject()
        {
            nameInputDialogObj.SetActive(true);
        }
        public void CreateNodeProjectFromButton()
        {
            // Only an empty string gets the default name. The stored name is not cleared after a
            // project is created.
            if (currentProjectName == "")
            {
                currentProjectName = "NewProject";
            }
            CreateNodeProject(currentProjectName);

            CancelCreate();
        }
        public void CancelCreate()
        {
            nameInputDialogObj.SetActive(false);
        }
        public void UpdateCurrentProjectName(string str)
        {
            currentProjectName = str;
        }

        public void CreateNodeProject(string projectName)
        {
            NodeProject nodeProject;
            {
                var obj = Instantiate(nodeProjectParentPrefab, Vector3.zero, new Quaternion(0, 0, 0, 0),nodesTrans);
                obj.transform.localPosition = Vector3.zero;
                
                nodeProject = obj.GetComponent<NodeProject>();
                
                nodeProject.nodeProjectName = projectName;
                
                // The project is registered and selected before its toggle exists.
                nodeProjectsManager.NodeProjects.Add(nodeProject);
                
                nodeProjectsManager.SelectProject(nodeProject);
            }
            
            
            {
                var obj = Instantiate(nodeEditorUIsListTogglePrefab, Vector3.zero, new Quaternion(0, 0, 0, 0),toggleContentTrans);
                obj.transform.localPosition = Vector3.zero;

                var toggle = obj.GetComponent<Toggle>();
                
                // Stored on the project so that NodeProject.OnDestroy can destroy the toggle along
                // with it.
                nodeProject.editorUIsListToggle = toggle;
                // Uses the ToggleGroup on the manager's object, so all project toggles share one
                // group.
                toggle.group = nodeProjectsManager.GetComponent<ToggleGroup>();
            
                obj.GetComponent<ToggleText>().Text.text = projectName;
            
                // The listener runs on both on and off changes, and each time it selects this
                // toggle's project.
                toggle.onValueChanged.AddListener(delegate(bool value)
                {
                    nodeProjectsManager.SelectProject(nodeProject);
                });
                // Turning this toggle on makes the group switch the other toggles off, which runs
                // their listeners too. This toggle's own callback comes after them, so the new
                // project ends up selected.
                toggle.isOn = true;
            }
        }
    }
}
