/*
 * Shows frames per second on a TMP text every frame, averaged over windows of at least half a
 * second.
 */
using UnityEngine;
using TMPro;

namespace SymeVex.Utility{
    public class FpsDisplay : MonoBehaviour{
        [SerializeField] TMP_Text textTMP;
        int frameCount;
        float prevTime;
        float fps=0;

        // Start is called before the first frame update
        void Start(){
            // 計測時間
            frameCount = 0;
            prevTime = 0.0f;
        }

        private void Update() {
            frameCount++;
            float time = Time.realtimeSinceStartup - prevTime;

            // Example: 31 frames over 0.52 seconds gives about 59.62; until the first window
            // closes, the label shows 0.
            if (time >= 0.5f) {
                fps = frameCount / time;
                frameCount = 0;
                prevTime = Time.realtimeSinceStartup;
            }
            
            // FPS表示
            textTMP.text = "FPS:" + System.Math.Round(fps, 2);
        }
    }
}
