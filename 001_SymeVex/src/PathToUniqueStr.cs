/*
 * Turns a path into a flat file name by removing slashes, backslashes, colons and dots, then
 * removing Application.dataPath flattened the same way; with dataPath "C:/Proj/Assets",
 * "C:/Proj/Assets/Movies/a/clip.mp4" becomes "Moviesaclipmp4".
 */
using UnityEngine;

public static class PathToUniqueStr
{
    public static string ToUnique(string path)
    {
        string projectPath = Application.dataPath;
        projectPath = projectPath.Replace("/", "");
        projectPath = projectPath.Replace(":", "");
        projectPath = projectPath.Replace(".", "");
        projectPath = projectPath.Replace("\\", ""); //使用禁止文字全部消す
        
        string str = path.Replace("/","").Replace("\\","").Replace(":","").Replace(".","");
        str = str.Replace(projectPath, "");
        return str;
    }
}
