// Stand-in for KlakHAP (Klak.Hap.HapPlayer): reads the QuickTime header of the clip (frame size, duration,
// frame count) and runs the playback clock; no frame is decoded, so the texture stays blank.
using System.IO;
using UnityEngine;
using UnityEngine.StandIn;

namespace Klak.Hap
{
    public partial class HapPlayer : MonoBehaviour
    {
        public enum PathMode { StreamingAssets, LocalFileSystem, Absolute }

        public float time;
        public float speed = 1;
        public bool loop = true;
        /// <summary>
        /// Never written in this stub; KlakHAP copies each decoded frame into it.
        /// </summary>
        public RenderTexture targetTexture;

        string filePath;
        PathMode pathMode;
        public string resolvedFilePath => pathMode == PathMode.StreamingAssets
            ? Path.Combine(Application.streamingAssetsPath, filePath) : filePath;
        public int frameCount { get; private set; }
        public double streamDuration { get; private set; }
        public Texture2D texture { get; private set; }

        public void Open(string filePath, PathMode pathMode = PathMode.StreamingAssets)
        {
            this.filePath = filePath;
            this.pathMode = pathMode;
            if (!QuickTimeHeader.TryRead(resolvedFilePath, out var header))
            {
                Debug.LogError("Failed to open stream: " + resolvedFilePath);
                return;
            }
            frameCount = header.FrameCount;
            streamDuration = header.Duration;
            texture = new Texture2D(header.Width, header.Height);
        }

        /// <summary>
        /// Only the clock advances here; KlakHAP also decodes the frame at time into texture.
        /// </summary>
        void Update()
        {
            if (texture == null) return;
            time += Time.deltaTime * speed;
            float duration = (float)streamDuration;
            if (duration <= 0) return;
            if (loop) time = ((time % duration) + duration) % duration;
            else time = Mathf.Clamp(time, 0, duration);
        }

        void OnDestroy()
        {
            if (texture != null) Destroy(texture);
        }
    }
}
