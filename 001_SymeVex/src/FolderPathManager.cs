/*
 * Static paths under Application.dataPath for the JSON and thumbnail caches and for the Movies,
 * Hap and Png source folders.
 */
using UnityEngine;

public static class FolderPathManager
{
    /// <summary>
    /// The cache folders end with a slash because callers append file names directly, as in
    /// jsonFolder + name.
    /// </summary>
    public static string jsonFolder = Application.dataPath + "/Cache/MaterialInformations/";
    public static string thumbnailFolder = Application.dataPath + "/Cache/Thumbnails/";

    public static string unityMoviesFolder = Application.dataPath + "/Data/Source/Movies";
    public static string hapFolder = Application.dataPath + "/Data/Source/Hap";
    public static string pngFolder = Application.dataPath + "/Data/Source/Png";
    public static string dateFile = Application.dataPath + "date.json";
}
