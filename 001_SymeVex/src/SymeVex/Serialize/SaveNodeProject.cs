/*
 * Saves the current node project to a .node file. SerializedNodeProject collects the project's
 * name, transform, version and each child module's JSON into a NodeProjectInformation, the same
 * shape that LoadNodeProject reads back. Because the save dialog completes asynchronously, the
 * JSON is kept in resultJson until the completion handler writes it to the chosen path.
 */
using System.IO;
using UnityEngine;
using SymeVex.ModularSystem;
using Crosstales.FB;

namespace SymeVex.Serialize
{
    public class SaveNodeProject : MonoBehaviour
    {

        [SerializeField] private NodeProjectVersion thisNodeProjectVersion;
        [SerializeField] private NodeProjectsManager nodeProjectsManager;

        private string resultJson;


        public void SaveNodeProjectFromButton()
        {
            NodeProjectInformation insertSaveData = SerializedNodeProject(nodeProjectsManager.CurrentNodeProject);

            string json = JsonUtility.ToJson(insertSaveData);
            SaveJsonFile(json);
        }

        public NodeProjectInformation SerializedNodeProject(NodeProject nodeProject)
        {
            NodeProjectInformation insertInformation= new NodeProjectInformation();
            System.Collections.Generic.List<string> insertDataJsonList = new System.Collections.Generic.List<string>();
            insertInformation.ProjectName = nodeProject.nodeProjectName;
            insertInformation.ProjectPos = nodeProject.gameObject.GetComponent<RectTransform>().localPosition;
            insertInformation.ProjectScale = nodeProject.gameObject.GetComponent<RectTransform>().localScale;
            insertInformation.NodeProjectVersion=thisNodeProjectVersion;

            // Only direct children with a Module component are saved, in sibling order; other
            // children are ignored.
            foreach (Transform t in nodeProject.transform)
            {
                Module m;
                if (t.TryGetComponent<Module>(out m))
                {
                    insertDataJsonList.Add(JsonUtility.ToJson(m.GetModuleData()));

                }

            }
            insertInformation.ModuleDataJsonList = insertDataJsonList;

            return insertInformation;
        }

        private void SaveJsonFile(string jsonfile)
        {
            FileBrowser.Instance.OnSaveFileComplete += onLayerPresetFileComplete;
            // Stored before the dialog opens, so it is in place when the completion handler runs.
            resultJson = jsonfile;
            FileBrowser.Instance.SaveFileAsync("Save file", "", "node", new string[] { "node" });
        }
        private void onLayerPresetFileComplete(bool selected, string file)
        {
            // The handler removes itself first, so it runs once per save request.
            FileBrowser.Instance.OnSaveFileComplete -= onLayerPresetFileComplete;
            string path = FileBrowser.Instance.CurrentSaveFile;
            if (!selected || string.IsNullOrEmpty(path))
            {
                Debug.Log("SaveCancel");
                return;
            }
            // StreamWriter with append set to false replaces any existing file at path.
            TextWriter textWriter = new StreamWriter(path, false);
            textWriter.Write(resultJson);
            textWriter.Flush();
            textWriter.Close();
        }



    }

}
