// Stand-in for the Unity engine (WebCamTexture, WebCamDevice): this machine has no camera, so no device is listed
// and a camera texture never plays.
namespace UnityEngine
{
    public struct WebCamDevice
    {
        public string name { get; internal set; }
    }

    public sealed class WebCamTexture : Texture
    {
        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS)
        {
            this.deviceName = deviceName;
            InitStorage(16, 16, 1, PixelFormat.RGBA8); // Unity reports 16 x 16 until a camera delivers frames
        }

        public static WebCamDevice[] devices => new WebCamDevice[0];

        public string deviceName { get; }
        public bool isPlaying => false;
        public bool didUpdateThisFrame => false;

        public void Play() { }
        public void Stop() { }
    }
}
