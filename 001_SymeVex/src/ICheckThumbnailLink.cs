/*
 * Contract that answers with a bool whether a given path has a thumbnail.
 */
using UnityEngine;

public interface ICheckThumbnailLink
{
    bool HaveThumbnail(string path);
}
