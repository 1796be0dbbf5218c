// Stand-in for the Unity engine (ScreenCapture): nothing is drawn to the stand-in's screen, so a capture is the
// blank (black) screen at Screen's size.
namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            tex.Fill(new Color(0, 0, 0, 1));
            return tex;
        }

        // Unity writes the file at the end of the frame; the stand-in writes it at once.
        public static void CaptureScreenshot(string filename)
        {
            var tex = CaptureScreenshotAsTexture();
            System.IO.File.WriteAllBytes(filename, tex.EncodeToPNG());
            Object.Destroy(tex);
        }
    }
}
