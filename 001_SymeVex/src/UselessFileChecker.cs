/*
 * Decides whether a cache file still belongs to a video: IsUsed lists the mp4, mov and webm files
 * for the given folder and compares each one's ToUnique name with the cache file's name without
 * its extension.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;

public class UselessFileChecker : MonoBehaviour , ICheckUselessFile
{
    [SerializeField] private TargetExtensionFileFinder videoFileFinder;
    private void Start()
    {
    }

    public bool IsUsed(string cachePath, string movieFolderPath)
    {
        bool isUsed = false;
        var targetPathes = videoFileFinder.GeVideoFilePathList(movieFolderPath, "*.mp4");
        targetPathes.AddRange(videoFileFinder.GeVideoFilePathList(movieFolderPath, "*.mov"));
        targetPathes.AddRange(videoFileFinder.GeVideoFilePathList(movieFolderPath, "*.webm"));
        foreach (var videoFilePath in targetPathes)
        {
            string ExistedJsonfileName = PathToUniqueStr.ToUnique(videoFilePath);
            // For example, "Moviesaclipmp4.json" is compared as "Moviesaclipmp4"; one match is
            // enough, and a folder with no videos gives false.
            string checkFileString = Path.GetFileNameWithoutExtension(cachePath);
            if (ExistedJsonfileName == checkFileString)
            {
                isUsed = true;
            }
        }

        return isUsed;
    }
}
