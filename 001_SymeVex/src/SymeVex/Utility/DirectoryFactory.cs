/*
 * In Awake, logs the settings folder path and copies ContentPathManager.contentCacheFolder into a
 * serialized field, where it shows in the Inspector.
 */
using SymeVex.Content;
using UnityEngine;

namespace SymeVex.Utility
{
    public class DirectoryFactory : MonoBehaviour{
        [SerializeField] string contentCacheFolder;
        void Awake() {
            Debug.Log(Application.persistentDataPath+"/Settings");
            contentCacheFolder = ContentPathManager.contentCacheFolder;
        }
    }
}
