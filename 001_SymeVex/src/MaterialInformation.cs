/*
 * Serializable record for one media file, filled from cache JSON by JsonUtility; fields absent
 * from the JSON keep the defaults shown.
 */
using UnityEngine;

[System.Serializable]
public class MaterialInformation
{
    public string Name;
    public int Id;

    public FileType FileType;
    public string FilePath;
    public string ThumbnailPath;


    //Can Load
    public bool isFindFile = false;
    public bool isFindThumbnail = false;

    public int A_Frame = 0;
    public int B_Frame = 0;
    public int C_Frame = 0;
    public int D_Frame = 0;
    public int E_Frame = 0;
    public int F_Frame = 0;
    public int G_Frame = 0;
    public int H_Frame = 0;
}
