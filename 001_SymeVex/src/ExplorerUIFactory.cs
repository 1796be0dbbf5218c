/*
 * Builds explorer panels from disk: each manager gets one panel per subfolder of the Movies, Hap
 * and Png source folders, filled with the cached material records whose FilePath equals a file
 * found in that subfolder. CreateAllExplorerUI first creates a manager and then runs the three
 * per-kind builders one after another. Each builder reloads the records, scans its subfolders,
 * filters the records by path and passes them to CreateExplorerUI, which instantiates, names and
 * registers the panel and then rebuilds the manager's toggles. Managers and their instantiated
 * objects are stored in two lists filled in the same order, so the reload button can destroy and
 * rebuild the panels of every manager.
 */
using System.Collections.Generic;
using UnityEngine;
using Cysharp.Threading.Tasks;
using System.IO;

public class ExplorerUIFactory : MonoBehaviour
{
    [SerializeField] GameObject ExplorerUIsManagerParent;
    [SerializeField] GameObject ExplorerUIsManagerPrefab;
    
    /// <summary>
    /// Filled together with explorerUIsManagerPrefabClonedList in CreateExplorerUIsManager, so
    /// entry i of both lists refers to the same manager.
    /// </summary>
    [SerializeField] List<ExplorerUIsManager> explorerUIsManagerList = new List<ExplorerUIsManager>();
    [SerializeField] List<GameObject> explorerUIsManagerPrefabClonedList = new List<GameObject>();


    [SerializeField] GameObject explorerUIPrefab;
    [SerializeField] MaterialInfoManager materialInfoManager;
    /// <summary>
    /// Replaced by each builder with the freshly loaded records before it filters them, so it holds
    /// whatever the most recent builder loaded.
    /// </summary>
    [SerializeField] List<MaterialInformation> rawMatInfoList = new List<MaterialInformation>();


    /// <summary>
    /// The manager must exist before the builders run because they parent panels under it; awaiting
    /// the builders in order appends Movies panels, then Hap, then Png, so toggle 0 is the first
    /// non-empty Movies folder.
    /// </summary>
    async UniTask<ExplorerUIsManager> CreateAllExplorerUI()
    {
        ExplorerUIsManager manager = await CreateExplorerUIsManager();
        await CreateUnityVideoExplorerUI(manager);
        await CreateHapExplorerUI(manager);
        await CreatePngExplorerUI(manager);
        return manager;
    }


    public void CreateExplolerUIFromButton()
    {
        // Fire-and-forget: the click returns at once and the returned manager is dropped here,
        // though it is still kept in both lists.
        CreateAllExplorerUI().Forget();
    }


    public async UniTask<ExplorerUIsManager> CreateExplolerUIFromProjectData()
    {
        return await CreateAllExplorerUI();
    }


    /// <summary>
    /// Rebuilds the panels of every manager, not just the one whose reload button was pressed.
    /// </summary>
    async UniTask RefleshAllExplorerUI()
    {
        //Destroy
        foreach (GameObject targetParent in explorerUIsManagerPrefabClonedList)
        {
            // Enumerating a Transform visits only direct children; Destroy takes effect at the end
            // of the frame, so the children being enumerated do not change during the loop.
            foreach(Transform targetTrans in targetParent.transform)
            {
                // Only children tagged "ExplorerUI" are removed; other children of the manager
                // object stay.
                if(targetTrans.CompareTag("ExplorerUI"))
                {
                    Destroy(targetTrans.gameObject);
                }
            }
        }


        //Create
        foreach (ExplorerUIsManager manager in explorerUIsManagerList)
        {
            // Cleared first because CreateExplorerUI appends to this list and the toggles are
            // built from it by index.
            manager.explorerUIs.Clear();
            await CreateUnityVideoExplorerUI(manager);
            await CreateHapExplorerUI(manager);
            await CreatePngExplorerUI(manager);
        }
    }





    /// <summary>
    /// Only the direct subfolders of the Movies folder are scanned, and within each one only its
    /// top-level files. Matching uses exact, case-sensitive string equality, so a record is picked
    /// up only when its FilePath is written exactly as Directory.GetFiles returns the path.
    /// </summary>
    async UniTask CreateUnityVideoExplorerUI(ExplorerUIsManager explorerUIsManager)
    
    {
        await UniTask.Yield();
        List<string> folderList = new List<string>();
        // Every call reads all cache JSON files again through the MaterialInfoManager, so one
        // CreateAllExplorerUI reads them three times.
        List<MaterialInformation> matInfoList = await materialInfoManager.GetRawMaterialInfoList();
        this.rawMatInfoList = matInfoList;

        // Directory.GetDirectories throws if the Movies folder does not exist.
        folderList = GetAllFolders(FolderPathManager.unityMoviesFolder);
        List<string> videoPaths = new List<string>();
        foreach (string targetFolderPath in folderList)
        {
            // The list is reused across subfolders, so it is cleared before each subfolder is
            // scanned.
            videoPaths.Clear();
            videoPaths.AddRange(GetAllFiles(targetFolderPath, "*.mp4"));
            videoPaths.AddRange(GetAllFiles(targetFolderPath, "*.mov"));
            videoPaths.AddRange(GetAllFiles(targetFolderPath, "*.webm"));

            List<MaterialInformation> dividedMatInfoList = new List<MaterialInformation>();
            foreach (string path in videoPaths)
            {
                // Each file is compared against every record, so the cost grows as files ×
                // records. A file with no record is skipped, and if two records share a path, both
                // are added.
                foreach (MaterialInformation matInfo in rawMatInfoList)
                {
                    if (matInfo.FilePath == path)
                    {
                        dividedMatInfoList.Add(matInfo);
                    }
                }
            }
            // Waits one frame before each panel, so the panels appear over several frames.
            await UniTask.DelayFrame(1);
            // "Movies" is used only to trim the start of the panel name.
            await CreateExplorerUI(dividedMatInfoList, explorerUIsManager, "Movies");
        }
    }


    /// <summary>
    /// Same flow as the Movies builder, but only .mov files in the Hap subfolders are collected.
    /// </summary>
    async UniTask CreateHapExplorerUI(ExplorerUIsManager explorerUIsManager)
    {
        await UniTask.Yield();
        List<string> folderList = new List<string>();
        List<MaterialInformation> matInfoList = await materialInfoManager.GetRawMaterialInfoList();
        this.rawMatInfoList = matInfoList;

        folderList = GetAllFolders(FolderPathManager.hapFolder);
        List<string> videoPaths = new List<string>();
        foreach (string targetFolderPath in folderList)
        {
            videoPaths.Clear();
            videoPaths.AddRange(GetAllFiles(targetFolderPath, "*.mov"));

            List<MaterialInformation> dividedMatInfoList = new List<MaterialInformation>();
            foreach (string path in videoPaths)
            {
                foreach (var matInfo in rawMatInfoList)
                {
                    if (matInfo.FilePath == path)
                    {
                        dividedMatInfoList.Add(matInfo);
                    }
                }
            }
            await UniTask.DelayFrame(1);
            await CreateExplorerUI(dividedMatInfoList, explorerUIsManager, "Hap");
        }
    }


    /// <summary>
    /// Same flow as the Movies builder, collecting only .png files in the Png subfolders.
    /// </summary>
    async UniTask CreatePngExplorerUI(ExplorerUIsManager explorerUIsManager)
    {
        await UniTask.Yield();
        List<string> folderList = new List<string>();
        List<MaterialInformation> matInfoList = await materialInfoManager.GetRawMaterialInfoList();
         this.rawMatInfoList = matInfoList;
        
        folderList = GetAllFolders(FolderPathManager.pngFolder);
        List<string> pngPaths = new List<string>();
        foreach (string targetFolderPath in folderList)
        {
            pngPaths.Clear();
            pngPaths.AddRange(GetAllFiles(targetFolderPath, "*.png"));

            List<MaterialInformation> dividedMatInfoList = new List<MaterialInformation>();
            foreach(string path in pngPaths)
            {
                foreach (MaterialInformation matInfo in rawMatInfoList)
                {
                    if (matInfo.FilePath == path)
                    {
                        dividedMatInfoList.Add(matInfo);
                    }
                }
            }
            await UniTask.DelayFrame(1);
            await CreateExplorerUI(dividedMatInfoList, explorerUIsManager, "Png");
        }
    }


    async UniTask CreateExplorerUI(List<MaterialInformation> dividedMatInfoList, ExplorerUIsManager explorerUIsManager, string folderName)
    {
        await UniTask.Yield();
        // A subfolder with no matching records gets no panel and therefore no toggle.
        if(dividedMatInfoList == null || dividedMatInfoList.Count == 0)
        {
            return;
        }

        GameObject uiObj = Instantiate(explorerUIPrefab);
        uiObj.transform.SetParent(explorerUIsManager.gameObject.transform, false);

        // All records here come from one subfolder, so the first record's directory names the
        // whole panel.
        string dirPath = Path.GetDirectoryName(dividedMatInfoList[0].FilePath);
        dirPath = PathToUniqueStr.ToUnique(dirPath);
        dirPath = dirPath.Replace("DataSource", "");

        // TrimStart removes leading runs of each character in turn rather than the whole word; for
        // folderName "Png", a string "PngClips" becomes "ngClips", then "gClips", then "Clips".
        foreach (char c in folderName)
        {
            dirPath = dirPath.TrimStart(c);
        }

        // The toggle manager uses this object name as the toggle label.
        uiObj.name = dirPath;
        explorerUIsManager.explorerUIs.Add(uiObj);
        // SetUpButtonUI is async void and is not awaited, so its buttons keep appearing after this
        // method returns.
        uiObj.transform.Find("ExplorerUI").gameObject.GetComponent<ExplorerUIManager>().SetUpButtonUI(dividedMatInfoList);
        // The toggles are rebuilt after every added panel, so a manager with five panels rebuilds
        // them five times.
        explorerUIsManager.InitUIsListToggles();
    }


    /// <summary>
    /// Each new manager is placed at the world origin under the parent, recorded in both lists and
    /// given a reload handler.
    /// </summary>
    async UniTask<ExplorerUIsManager> CreateExplorerUIsManager()
    {
        await UniTask.Yield();

        GameObject instantiatedObj = Instantiate(ExplorerUIsManagerPrefab, new Vector3(0, 0, 0), Quaternion.identity, ExplorerUIsManagerParent.transform);
        ExplorerUIsManager manager = instantiatedObj.GetComponent<ExplorerUIsManager>();
        explorerUIsManagerList.Add(manager);
        explorerUIsManagerPrefabClonedList.Add(instantiatedObj);

        // The async lambda runs as a void handler, so onClick returns before the rebuild finishes.
        manager.reloadButton.onClick.AddListener(async() => await RefleshAllExplorerUI());
        return manager;
    }





    /// <summary>
    /// Returns the full paths of the immediate subdirectories only; deeper levels are not searched.
    /// </summary>
    List<string> GetAllFolders(string folderPath)
    {
        List<string> folderList = new List<string>();

        folderList.Clear();
        foreach (var item in Directory.GetDirectories(folderPath))
        {
            folderList.Add(item);
            
        }
        return folderList;
    }



    /// <summary>
    /// targetEx is used as a search pattern, so it must include the wildcard, for example "*.png";
    /// only the top level of folderPath is searched.
    /// </summary>
    List<string> GetAllFiles(string folderPath, string targetEx)
    {
        List<string> fileList = new List<string>();

        fileList.Clear();
        foreach (var item in Directory.GetFiles(folderPath, targetEx))
        {
            fileList.Add(item);

        }
        return fileList;
    }
}
