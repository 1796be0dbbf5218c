// Stand-in for the Unity engine (SystemInfo, the graphics part): what the stand-in renderer reports about itself.
// It answers as a Direct3D 11 device, whose code paths (HLSL shader bundles, plug-in render events) the program
// takes, while its textures count rows from the bottom (UV origin at the bottom, as the stand-in stores them).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Direct3D11;
        public static string graphicsDeviceName => "Stand-in renderer (no GPU)";
        public static bool graphicsUVStartsAtTop => false;
        public static bool usesReversedZBuffer => false;
        public static bool supportsAsyncGPUReadback => true;
        public static int maxTextureSize => 16384;
    }

    // No GPU timings are captured.
    public struct FrameTiming
    {
        public double gpuFrameTime;
    }

    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }
}
