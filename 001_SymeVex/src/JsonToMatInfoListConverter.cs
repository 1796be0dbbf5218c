/*
 * Loads every JSON file in the cache folder into a MaterialInformation record and turns the stored
 * relative paths back into absolute paths by prepending Application.dataPath.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;



public class JsonToMatInfoListConverter : MonoBehaviour, IConvertCacheToMatInfoList
{
    /// <summary>
    /// Each call reads the folder again and returns a new list; a missing folder makes
    /// Directory.GetFiles throw.
    /// </summary>
    public List<MaterialInformation> GetMatInfoList()
    {
        return ConvertJsonsToMatInfoList();
    }

    List<MaterialInformation> ConvertJsonsToMatInfoList()
    {
        List<MaterialInformation> materialInformationList = new List<MaterialInformation>();

        materialInformationList.Clear();
        // The stored path must begin with a slash to line up with FolderPathManager:
        // "/Data/Source/Png/Clips/a.png" becomes dataPath + "/Data/Source/Png/Clips/a.png", which
        // sits under pngFolder.
        foreach (var jsonPath in GetJsonFilePathList(FolderPathManager.jsonFolder))
        {
            MaterialInformation materialInformation = GetMatInfoFromJson(jsonPath);

            //Revert
            materialInformation.FilePath = Application.dataPath + materialInformation.FilePath;
            materialInformation.ThumbnailPath = Application.dataPath + materialInformation.ThumbnailPath;

            materialInformationList.Add(materialInformation);
        }

        return materialInformationList;
    }


    List<string> GetJsonFilePathList(string folderPath)
    {
        List<string> fileList = new List<string>();

        fileList.Clear();
        foreach (var item in Directory.GetFiles(folderPath, "*.json"))
        {
            fileList.Add(item);
        }
        return fileList;
    }


    /// <summary>
    /// JsonUtility fills public fields by name; fields missing from the JSON keep their defaults.
    /// </summary>
    MaterialInformation GetMatInfoFromJson(string jsonPath)
    {
        string jsonStr = "";
        TextReader reader = new StreamReader(jsonPath);
        jsonStr = reader.ReadToEnd();
        reader.Close();

        return JsonUtility.FromJson<MaterialInformation>(jsonStr);
    }
}
