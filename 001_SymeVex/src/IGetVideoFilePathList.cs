/*
 * Contract that returns a list of path strings for a folder and an extension.
 */
using UnityEngine;
using System.Collections.Generic;

public interface IGetVideoFilePathList
{
    List<string> GeVideoFilePathList(string folderPath, string fileExtension);
}
