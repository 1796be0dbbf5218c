/*
 * Writes json records for PNG files that have none. LoadPngFiles gets the PNG paths under a folder
 * from the file finder and starts a coroutine that handles them five at a time, waiting one second
 * after each group. Each new record is also kept in mp4MaterialInfos. Unlike MatInfoFactory, this
 * class stores paths as given rather than relative to Application.dataPath, and it handles no
 * progress or cancellation.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.Video;

//pngフォルダからすべてのpng探して、hapと同じでjsonなかったら、jsonは中身だけ作る。DIするJsoinFileChecker
public class PngInfoFactory : MonoBehaviour
{
    [SerializeField] private TargetExtensionFileFinder pngFileFinder;
    [SerializeField] private JsonLinkChecker jsonLinkChecker;
    [SerializeField] private List<string> pngPaths = new List<string>();
    [SerializeField] private List<MaterialInformation> mp4MaterialInfos = new List<MaterialInformation>();
    [SerializeField] private FileType targetFileType;

    void Update()
    {
        
    }

    public void LoadPngFiles(string folderPath)
    {
        // SetUpInfo reads this field, so it must be set before the coroutine starts.
        targetFileType = FileType.Png;
        pngPaths = pngFileFinder.GeVideoFilePathList(folderPath, "*.png");
        
        StartCoroutine(SplitProcess(pngPaths, 5));
    }
    
    IEnumerator SplitProcess(List<string> target_list, int chunkSize)
    {
        // Items are grouped by index / chunkSize: with 12 paths and a size of 5, the groups hold
        // items 0-4, 5-9 and 10-11.
        var grouped = target_list
            .Select((v, i) => new { v, i })
            .GroupBy(x => x.i / chunkSize)
            .Select(g => g.Select(x => x.v));

        int chunksnum = 0;
        foreach (var chunk in grouped)
        {
            var list = chunk.ToList();
            for (int i = 0; i < list.Count(); i++)
            {
                string url = list[i];
                SetUpInfo(url);
            }

            chunksnum += chunkSize;
            
            //read&WriteFile, #Yield
            yield return new WaitForSeconds(1.00f);
        }
    }

    
    void SetUpInfo(string pngPath)
    {
        // Only Item1 of the checker's result is used, so a path that already has a json is left
        // untouched.
        if(!jsonLinkChecker.HaveJson(pngPath).Item1)
        {
            Debug.Log("Jsonはない");

            var thisPngInfo = new MaterialInformation();
            thisPngInfo.Name = PathToUniqueStr.ToUnique(pngPath);
            thisPngInfo.FileType = targetFileType;
            thisPngInfo.FilePath = pngPath;
            thisPngInfo.ThumbnailPath = pngPath;//同じMatInfo使うからThumbnailは本当はいらないけどね。
            thisPngInfo.isFindFile = true;
            thisPngInfo.isFindThumbnail = true;

            string jsonfile = JsonUtility.ToJson(thisPngInfo);
            saveJsonFile(jsonfile, thisPngInfo.Name);

            mp4MaterialInfos.Add(thisPngInfo);
        }
    }
    
    
    void saveJsonFile(string jsonfile, string dataname)
    {
        TextWriter writer = new StreamWriter(FolderPathManager.jsonFolder + dataname + ".json", false); //不一致だとurlがどっか行ってしまう!!!!でも、これやったら上書きできた。
        writer.Write(jsonfile);
        writer.Flush();
        writer.Close();
    }
}
