/*
 * Contract that returns a bool for a cache path and a movie folder path.
 */
using UnityEngine;

public interface ICheckUselessFile
{
    bool IsUsed(string cachePath, string movieFolderPath);
}
