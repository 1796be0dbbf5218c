/*
 * Returns the full paths of files directly in a folder that match a search pattern. The second
 * argument is passed to Directory.GetFiles as the pattern, so it needs a wildcard such as "*.mp4";
 * subfolders are not searched.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;

public class TargetExtensionFileFinder : MonoBehaviour, IGetVideoFilePathList
{
    public List<string> GeVideoFilePathList(string folderPath, string fileExtension)
    {
        List<string> fileList = new List<string>();

        fileList.Clear();
        foreach(var item in Directory.GetFiles(folderPath, fileExtension))
        {
            fileList.Add(item);
        }
        return fileList;
    }
}
