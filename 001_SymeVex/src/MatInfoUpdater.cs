/*
 * Moves a record's thumbnail to a later frame. It reads the json at the given path, adds 5 to
 * A_Frame, re-renders the JPG at that frame through MatInfoFactory, and then overwrites the record
 * in the json folder under its Name. Starting from the factory default of 2, successive calls use
 * frames 7, 12, 17 and so on, wrapped by the clip's frame count. PNG records return before saving,
 * so their json stays unchanged.
 */
using System.IO;
using UnityEngine;
using Cysharp.Threading.Tasks;

public class MatInfoUpdater : MonoBehaviour
{
    [SerializeField] private MatInfoFactory matInfoFactory;
    
    public async UniTask UpdateMatInfo(string jsonFilePath)
    {
        var matInfo = GetMatInfoFromJson(jsonFilePath);

        matInfo.A_Frame += 5;
        Debug.Log(matInfo.A_Frame);

        if (matInfo.FileType == FileType.Hap)
        {
            // FilePath is stored relative to Application.dataPath, so the prefix is added back to
            // rebuild the full path.
            await matInfoFactory.CreateKlakHapThumbnail(Application.dataPath + matInfo.FilePath, matInfo.A_Frame);
        }
        else if (matInfo.FileType == FileType.Mov)
        {
            await matInfoFactory.CreateUnityVideoThumbnail(Application.dataPath + matInfo.FilePath, matInfo.A_Frame);
        }
        else if (matInfo.FileType == FileType.Mp4)
        {
            await matInfoFactory.CreateUnityVideoThumbnail(Application.dataPath + matInfo.FilePath, matInfo.A_Frame);
        }
        else if (matInfo.FileType == FileType.Webm)
        {
            await matInfoFactory.CreateUnityVideoThumbnail(Application.dataPath + matInfo.FilePath, matInfo.A_Frame);
        }
        else if (matInfo.FileType == FileType.Png)
        {
            return;
        }
        
        string jsonfile = JsonUtility.ToJson(matInfo);
        updateJsonFile(jsonfile, matInfo.Name);
    }

    private MaterialInformation GetMatInfoFromJson(string jsonPath)
    {
        string dataString = "";
        TextReader reader = new StreamReader(jsonPath);
        dataString = reader.ReadToEnd();
        reader.Close();
        
        return JsonUtility.FromJson<MaterialInformation>(dataString);
    }
    
    private void updateJsonFile(string jsonfile, string dataname)
    {
        TextWriter writer = new StreamWriter(FolderPathManager.jsonFolder + dataname + ".json", false);
        writer.Write(jsonfile);
        writer.Flush();
        writer.Close();
    }
}
