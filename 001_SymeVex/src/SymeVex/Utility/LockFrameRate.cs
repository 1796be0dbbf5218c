/*
 * Applies the configured maximum frame rate at Start; Apply can be called again after the settings
 * change.
 */
using SymeVex.Serialize;
using UnityEngine;

namespace SymeVex.Utility{
    public class LockFrameRate : MonoBehaviour{
        private void Start() {
            Apply();
        }

        //設定の最大フレームレートを適用する(0以下なら制限なし)
        public static void Apply(){
            int fps = SystemSettings.Values.maxFrameRate;
            // Example: a value of 0 becomes -1, Unity's value for no explicit target.
            Application.targetFrameRate = fps > 0 ? fps : -1;
        }
    }
}
