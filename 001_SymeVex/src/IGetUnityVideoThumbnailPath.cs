/*
 * Contract that maps a video path string to a thumbnail path string.
 */
using UnityEngine;

public interface IGetUnityVideoThumbnailPath
{
    string GetUnityVideoThumbnailPath(string videoPath);
}
