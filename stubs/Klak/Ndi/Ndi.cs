// Stand-in for KlakNDI (Klak.Ndi): no NDI source is found on the network and nothing is received or sent.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Klak.Ndi
{
    public enum CaptureMethod { GameView, Camera, Texture }

    public partial class NdiResources : ScriptableObject { }

    public static partial class NdiFinder
    {
        public static IEnumerable<string> sourceNames => Array.Empty<string>();
    }

    public partial class NdiReceiver : MonoBehaviour
    {
        public string ndiName;
        public RenderTexture targetTexture;
        public RenderTexture texture { get; private set; }
        public void SetResources(NdiResources resources) { }
    }

    public partial class NdiSender : MonoBehaviour
    {
        public string ndiName;
        public CaptureMethod captureMethod;
        public bool keepAlpha;
        public Texture sourceTexture;
        public void SetResources(NdiResources resources) { }
    }
}
