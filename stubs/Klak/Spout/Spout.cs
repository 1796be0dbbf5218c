// Stand-in for KlakSpout (Klak.Spout): Spout is a Windows GPU texture-sharing device; here no sender exists, so no
// source is listed and nothing is received or published.
using System;
using UnityEngine;

namespace Klak.Spout
{
    public enum CaptureMethod { GameView, Camera, Texture }

    public partial class SpoutResources : ScriptableObject { }

    public static partial class SpoutManager
    {
        public static string[] GetSourceNames() => Array.Empty<string>();
    }

    public partial class SpoutReceiver : MonoBehaviour
    {
        public string sourceName;
        public RenderTexture targetTexture;
        public RenderTexture receivedTexture { get; private set; }
        public void SetResources(SpoutResources resources) { }
    }

    public partial class SpoutSender : MonoBehaviour
    {
        public string spoutName;
        public CaptureMethod captureMethod;
        public Texture sourceTexture;
        public void SetResources(SpoutResources resources) { }
    }
}
