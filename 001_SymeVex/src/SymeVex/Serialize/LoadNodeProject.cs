/*
 * Rebuilds a node project from a saved .node JSON file. The user picks a file, its
 * NodeProjectInformation is parsed, and a new project is created and positioned. Modules are then
 * instantiated from their stored JSON, and their connections are restored. Creation and connection
 * run as two passes because a connection finds its target by GUID, which can be looked up only
 * once every module exists. moduleConnectInfos carries each created module and its saved
 * connections from the first pass to the second.
 */
using System.Collections.Generic;
using UnityEngine;
using SymeVex.ModularSystem;
using RendaRo;
using Cysharp.Threading.Tasks;
using Crosstales.FB;
using System.IO;

namespace SymeVex.Serialize
{
    public class LoadNodeProject : MonoBehaviour
    {
        [SerializeField] NodeProjectsManager nodeProjectsManager;
        [SerializeField] NodeProjectFactory nodeProjectFactory;
        [SerializeField] ModuleFactory moduleFactory;
        [SerializeField] ModuleDataBase moduleDataBase;
        [Header("RunTime")]
        [SerializeField] NodeProjectInformation loadedNodeProjectInformation = new NodeProjectInformation();
        /// <summary>
        /// outPoints and inPoints are parallel lists: the out point at index i is connected to the
        /// in point at the same index.
        /// </summary>
        [SerializeField] List<UIC3_ConnectionPoint_DalsaliaCustom> outPoints = new List<UIC3_ConnectionPoint_DalsaliaCustom>();
        [SerializeField] List<UIC3_ConnectionPoint_DalsaliaCustom> inPoints = new List<UIC3_ConnectionPoint_DalsaliaCustom>();
        List<CreatedModuleConnectInfo> moduleConnectInfos = new List<CreatedModuleConnectInfo>();

        /// <summary>
        /// Links a module created in the first pass with the connections that were saved for it.
        /// </summary>
        public struct CreatedModuleConnectInfo
        {
            public Module createdModule;
            public List<ConnectInfo> createdConnectInfos;
        }

        public void LoadNodeProjectFromButton()
        {
            LoadNodeProjectJson();
        }


        /// <summary>
        /// The project must be created first, because both later passes work on
        /// nodeProjectsManager.CurrentNodeProject.
        /// </summary>
        public async UniTask CreateNodeProjectFromNodeProjectInfo(NodeProjectInformation nodeProjectInformation)
        {
            ///新規ノードプロジェクト作成
            nodeProjectFactory.CreateNodeProject(nodeProjectInformation.ProjectName);
            Vector3 Pos = nodeProjectInformation.ProjectPos;
            Vector3 Scale = nodeProjectInformation.ProjectScale;
            nodeProjectsManager.CurrentNodeProject.gameObject.GetComponent<RectTransform>().localPosition = nodeProjectInformation.ProjectPos;
            nodeProjectsManager.CurrentNodeProject.gameObject.GetComponent<RectTransform>().localScale=nodeProjectInformation.ProjectScale;

            await CreateModuleFromNodeProjectInfo(nodeProjectInformation);
            await SetupModuleConnectionFromNodeProjectInfo();
        }

        async UniTask CreateModuleFromNodeProjectInfo(NodeProjectInformation nodeProjectInformation)
        {
            // Cleared so that entries from an earlier load are not connected again.
            moduleConnectInfos.Clear();

            foreach (string module in nodeProjectInformation.ModuleDataJsonList)
            {
                //モジュールプレハブを探して読み出し
                PolymorphicModuleData templayerdata = JsonUtility.FromJson<PolymorphicModuleData>(module);
                string savedmodulename = templayerdata.moduleName;
                if (templayerdata.moduleType == ModuleType.Normal)
                {
                    GameObject fetched_prefab = null;
                    // Linear search by id; the first matching prefab wins.
                    foreach (ModulePrefabData m in moduleDataBase.modulePrefabs)
                    {
                        if (templayerdata.moduleID == m.id)
                        {
                            fetched_prefab = m.prefab;
                            break;
                        }

                    }

                    // When no prefab has the saved id, the entry creates no module and adds no
                    // connection info.
                    if (fetched_prefab == null)
                    {

                    }
                    else
                    {
                        Module createdmodule = moduleFactory.CreateModule(fetched_prefab, templayerdata, module, templayerdata.moduleID).GetComponent<Module>();

                        CreatedModuleConnectInfo createdModuleConnectInfo = new CreatedModuleConnectInfo();
                        createdModuleConnectInfo.createdModule = createdmodule;
                        createdModuleConnectInfo.createdConnectInfos = templayerdata.connectionInfos;
                        moduleConnectInfos.Add(createdModuleConnectInfo);
                    }
                }
                else if (templayerdata.moduleType == ModuleType.FxShader)
                {
                    Shader fetchedShader = null;
                    // Same lookup as above, but FxShader modules are matched against the shader
                    // table and built from a Shader instead of a prefab.
                    foreach (ModuleShaderData s in moduleDataBase.moduleShaders)
                    {
                        if (templayerdata.moduleID == s.id)
                        {
                            fetchedShader = s.shader;
                            break;
                        }

                    }

                    if (fetchedShader == null)
                    {

                    }
                    else
                    {
                        Module createdmodule = moduleFactory.CreateFxShaderModule(fetchedShader, templayerdata, module, templayerdata.moduleID).GetComponent<Module>();

                        CreatedModuleConnectInfo createdModuleConnectInfo = new CreatedModuleConnectInfo();
                        createdModuleConnectInfo.createdModule = createdmodule;
                        createdModuleConnectInfo.createdConnectInfos = templayerdata.connectionInfos;
                        moduleConnectInfos.Add(createdModuleConnectInfo);
                    }
                }

            }
        }

        async UniTask SetupModuleConnectionFromNodeProjectInfo()
        {
            // Lets one Update frame pass, so Start has run on the newly created modules before
            // their point lists are read.
            await UniTask.DelayFrame(1, PlayerLoopTiming.Update);

            outPoints = new List<UIC3_ConnectionPoint_DalsaliaCustom>();
            inPoints = new List<UIC3_ConnectionPoint_DalsaliaCustom>();

            foreach (CreatedModuleConnectInfo createdModuleConnectInfo in moduleConnectInfos)
            {
                Module modict = createdModuleConnectInfo.createdModule;
                foreach (ConnectInfo connectInfo in createdModuleConnectInfo.createdConnectInfos)
                {
                    // Adds one out point per saved connection. It then adds one in point for every
                    // child module whose guid matches TargetGuid, which keeps the lists aligned
                    // only when exactly one module matches.
                    outPoints.Add(modict.outPointList[connectInfo.OutNum]);
                    foreach (Transform item in nodeProjectsManager.CurrentNodeProject.transform)
                    {
                        Module module = item.GetComponent<Module>();
                        //繋げるモジュールを探し出して記憶
                        if (module.moduleData.guidStr == connectInfo.TargetGuid)
                        {
                            inPoints.Add(module.inPointList[connectInfo.TargetInNum]);
                        }
                    }
                }
            }

            // For example, with three saved connections and one target GUID missing, there are 3
            // out points and 2 in points: the error is logged and no connection is made at all.
            if (outPoints.Count == inPoints.Count)
            {
                int i = 0;
                foreach (UIC3_ConnectionPoint_DalsaliaCustom outOoint in outPoints)
                {
                    outOoint.ConnectTo(inPoints[i]);
                    i++;
                }
            }
            else
            {
                Debug.LogError("NodeProjectのデータが破損しています。");
            }
        }



        void LoadNodeProjectJson()
        {
            // The handler is added before the dialog opens and removes itself when it runs, so
            // each open request gets exactly one callback.
            FileBrowser.Instance.OnOpenFilesComplete += onOpenFilesComplete;
            FileBrowser.Instance.OpenSingleFileAsync("Open file", "", "", new string[] { "node" });
        }
        private void onOpenFilesComplete(bool selected, string singleFile, string[] files)
        {
            FileBrowser.Instance.OnOpenFilesComplete -= onOpenFilesComplete;

            string path = FileBrowser.Instance.CurrentOpenSingleFile;
            Debug.Log(path);
            // A null path from the browser is treated as a cancelled dialog.
            if (path == null)
            {
                Debug.Log("LoadCancel");
                return;

            }
            NodeProjectInformation nodeProjectInfo=JsonUtility.FromJson<NodeProjectInformation>(File.ReadAllText(path));

            loadedNodeProjectInformation = nodeProjectInfo;
            Debug.Log("NodeProjectInfoVer is"+loadedNodeProjectInformation.NodeProjectVersion.ToString());
            // The returned task is not awaited, so this handler returns while the connection pass
            // is still waiting for its frame.
            CreateNodeProjectFromNodeProjectInfo(loadedNodeProjectInformation);
        }



    }
}
