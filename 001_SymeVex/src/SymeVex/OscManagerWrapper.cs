/*
 * Gives lazy global access to the scene's OSCManager: Instance creates a host GameObject when none
 * is cached, and Awake picks up the manager.
 */
using UnityEngine;

namespace SymeVex
{
    public class OSCManagerWrapper : MonoBehaviour
    {
        private static OSCManagerWrapper mInstance;
        public OSCManager oscManager;

        public static OSCManagerWrapper Instance
        {
            get
            {
                if (mInstance == null)
                {
                    GameObject obj = new GameObject("OSCManagerWrapper");
                    mInstance = obj.AddComponent<OSCManagerWrapper>();
                }

                return mInstance;
            }
        }

        private void Awake()
        {
            OSCManager[] managers = GameObject.FindObjectsByType<OSCManager>(FindObjectsSortMode.None);
            // With sort mode None the order is unspecified, so when several exist any one may be
            // taken; when none exist, indexing throws.
            oscManager = managers[0];//現状は1個しかシーンにおかないのでそれを取得可能
        }
    }
}
