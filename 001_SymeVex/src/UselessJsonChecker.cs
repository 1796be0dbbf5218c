/*
 * Deletes json records that belong to no video. Each json at the top level of the json folder is
 * checked by UselessFileChecker against myMovieFolderPath, and each one reported as unused is
 * removed from disk.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;

public class UselessJsonChecker : MonoBehaviour
{
    [SerializeField] private UselessFileChecker uselessFileChecker;
    [SerializeField] private string myMovieFolderPath;
    void Update()
    {
    }
    void DestroyUselessJsonFile()
    {
        var targetPathes = GetJsonFilePaths(FolderPathManager.jsonFolder);

        foreach (var jsonPath in targetPathes)
        {
            // IsUsed lists the video folder again on every call, so the folder is scanned once per
            // json file.
            if (uselessFileChecker.IsUsed(jsonPath, myMovieFolderPath))
            {
                Debug.Log("json問題なし");
                continue;
            }

            Debug.Log(jsonPath + "のjsonを消します");
            //消す
            FileInfo fi = new FileInfo(jsonPath);
            // Deletion is immediate; a json counts as unused when no mp4, mov or webm file listed
            // for myMovieFolderPath flattens to its name.
            fi.Delete();
        }
    }
    private List<string> GetJsonFilePaths(string folderPath)
    {
        var targetFilePath = new List<string>();
        targetFilePath.Clear();
        foreach (var targetFolderPath in Directory.GetFiles(folderPath,"*.json")) 
        {
            targetFilePath.Add(targetFolderPath);
        }

        return targetFilePath;
    }
}
