/*
 * Checks whether the thumbnail cache holds a JPG named after the given path's unique string.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;

public class JpgLinkChecker : MonoBehaviour, ICheckThumbnailLink
{
    /// <summary>
    /// Lists the whole thumbnail folder on every call and compares exact names, for example
    /// ToUnique(path) + ".jpg"; Directory.GetFiles throws if the folder is missing.
    /// </summary>
    public bool HaveThumbnail(string path)
    {
        bool result = false;
        List<string> jpgPathList = new List<string>();

        foreach (var jpgItem in GetJpgFileNameList(FolderPathManager.thumbnailFolder))
        {
            if (PathToUniqueStr.ToUnique(path) + ".jpg" == jpgItem)
            {
                result = true;
            }
        }
        return result;
    }


    List<string> GetJpgFileNameList(string folderPath)
    {
        List<string> fileList = new List<string>();

        fileList.Clear();
        foreach (var item in Directory.GetFiles(folderPath, "*.jpg"))
        {
            string fileName = Path.GetFileName(item);

            fileList.Add(fileName);
        }
        return fileList;
    }
}
