// Stand-in for KlakSyphon (Klak.Syphon): Syphon is a macOS GPU texture-sharing device; here no server exists, so
// no server is listed and nothing is received or published.
using System;
using UnityEngine;

namespace Klak.Syphon
{
    public enum CaptureMethod { GameView, Camera, Texture }

    public partial class SyphonResources : ScriptableObject { }

    public static partial class SyphonServerDirectory
    {
        public static string[] ServerNames => Array.Empty<string>();
    }

    public partial class SyphonClient : MonoBehaviour
    {
        public string ServerName { get; set; }
        public RenderTexture TargetTexture { get; set; }
        public Texture2D Texture { get; private set; }
    }

    public partial class SyphonServer : MonoBehaviour
    {
        public string ServerName { get; set; }
        public Texture SourceTexture { get; set; }
        public CaptureMethod CaptureMethod { get; set; }
        public SyphonResources Resources { get; set; }
    }
}
