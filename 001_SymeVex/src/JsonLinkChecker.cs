/*
 * Looks in the JSON cache for a file named ToUnique(path) + ".json" and, if one is found, returns
 * true with the record read from it.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;

public class JsonLinkChecker : MonoBehaviour, ICheckJsonLink
{
    /// <summary>
    /// Returns (false, null) when no cache file matches. File names are unique within the folder,
    /// so at most one entry matches.
    /// </summary>
    public (bool, MaterialInformation) HaveJson(string path)
    {
      bool result = false;
      MaterialInformation info = null;
      List<string> jsonPathList = new List<string>();
      foreach (var jsonItem in GetJsonFileNameList(FolderPathManager.jsonFolder))
        {
            if (PathToUniqueStr.ToUnique(path) + ".json" == jsonItem)
            {
                // jsonFolder ends with a slash, so appending the file name gives a full path.
                info = GetMatInfoFromJson(FolderPathManager.jsonFolder + jsonItem);
                result = true;
            }
        }
        return (result, info);
    }

    /// <summary>
    /// Unlike JsonToMatInfoListConverter, this reader keeps FilePath and ThumbnailPath exactly as
    /// stored, without prepending Application.dataPath.
    /// </summary>
    MaterialInformation GetMatInfoFromJson(string jsonPath)
    {
        string jsonStr = "";
        TextReader reader = new StreamReader(jsonPath);
        jsonStr = reader.ReadToEnd();
        reader.Close();

        return JsonUtility.FromJson<MaterialInformation>(jsonStr);
    }

    List<string> GetJsonFileNameList(string folderPath)
    {
        List<string> fileList = new List<string>();

        fileList.Clear();
        foreach (var item in Directory.GetFiles(folderPath, "*.json"))
        {
            string fileName = Path.GetFileName(item);

            fileList.Add(fileName);
        }
        return fileList;
    }
}
