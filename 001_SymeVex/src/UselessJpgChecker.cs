/*
 * Deletes thumbnail JPGs that belong to no video. Each jpg at the top level of the thumbnail
 * folder is checked by UselessFileChecker against myMovieFolderPath, and each one reported as
 * unused is removed from disk.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;

public class UselessJpgChecker : MonoBehaviour
{
    [SerializeField] private UselessFileChecker uselessFileChecker;
    [SerializeField] private string myMovieFolderPath;
    void Update()
    {
    }

    void DestroyUselessJpgFile()
    {
        var targetPathes = GetJpgFilePaths(FolderPathManager.thumbnailFolder);

        foreach (var jsonPath in targetPathes)
        {
            // IsUsed lists the video folder again on every call, so the folder is scanned once per
            // JPG.
            if (uselessFileChecker.IsUsed(jsonPath, myMovieFolderPath))
            {
                Debug.Log("jpg問題なし");
                continue;
            }

            Debug.Log(jsonPath + "のjpgを消します");
            //消す
            FileInfo fi = new FileInfo(jsonPath);
            // Deletion is immediate; a JPG counts as unused when no mp4, mov or webm file listed
            // for myMovieFolderPath flattens to its name.
            fi.Delete();
        }
    }

    private List<string> GetJpgFilePaths(string folderPath)
    {
        var targetFilePath = new List<string>();
        targetFilePath.Clear();
        foreach (var targetFolderPath in Directory.GetFiles(folderPath, "*.jpg"))
        {
            targetFilePath.Add(targetFolderPath);
        }

        return targetFilePath;
    }
}
