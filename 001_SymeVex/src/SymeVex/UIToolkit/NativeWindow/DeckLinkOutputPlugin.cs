/*
 * Wraps a native video-output library through P/Invoke: extern entry points enumerate devices and
 * display modes, open, reconfigure and close an output session, hand it a GPU texture source, and
 * read telemetry and error text. Calls that return text fill a caller-supplied byte buffer, so the
 * managed helpers allocate a fixed-size zeroed array and decode it up to the first zero byte via
 * Utf8. The handle returned by DL_Open is what DL_Reconfigure, DL_SetSource, DL_GetStats and
 * DL_Close take. The structs marshal sequentially, so their field order and sizes are the binary
 * layout the native side reads and writes.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SymeVex.UIToolkit.NativeWindow
{
    /// <summary>
    /// Managed P/Invoke binding for the SynapseDeckLink native plugin. Struct layouts mirror the
    /// native side and must be kept in lockstep with it. Strings come back as fixed utf8 buffers.
    /// </summary>
    public static class DeckLinkOutputPlugin
    {
        /// <summary>
        /// Library name shared by every DllImport here; the runtime adds the platform's prefix and
        /// extension when resolving it.
        /// </summary>
        private const string Lib = "SynapseDeckLink";

        // Pixel format FourCCs (big-endian 4CC as unsigned).
        public const uint PixelFormatBgra = 0x42475241; // 'BGRA' 8-bit
        public const uint PixelFormatYuv8 = 0x32767579; // '2vuy' 8-bit YUV 4:2:2

        // DL_DoesSupportVideoMode flag bits
        public const uint SupportedVideoModeKeying = 1u;

        // --- device / mode enumeration ------------------------------------------------------

        [DllImport(Lib)] public static extern int DL_GetApiVersion([Out] byte[] utf8Buf, int bufLen);
        [DllImport(Lib)] public static extern int DL_RefreshDevices();
        [DllImport(Lib)] public static extern int DL_GetDeviceCount();
        [DllImport(Lib)] public static extern int DL_GetDeviceInfo(int index, out DeviceInfo info);
        [DllImport(Lib)] public static extern void DL_GetDeviceName(int index, [Out] byte[] utf8Buf, int bufLen);
        [DllImport(Lib)] public static extern int DL_GetDisplayModeCount(int deviceIndex);
        [DllImport(Lib)] public static extern int DL_GetDisplayModeInfo(int deviceIndex, int modeIndex, out DisplayModeInfo info);
        [DllImport(Lib)] public static extern void DL_GetDisplayModeName(int deviceIndex, int modeIndex, [Out] byte[] utf8Buf, int bufLen);
        /// <summary>
        /// pixelFormat takes one of the FourCC constants above, and flags takes bits such as
        /// SupportedVideoModeKeying.
        /// </summary>
        [DllImport(Lib)] public static extern int DL_DoesSupportVideoMode(int deviceIndex, uint modeId, uint pixelFormat, uint connection, uint flags);

        // --- session lifecycle / per-frame ---------------------------------------------------

        [DllImport(Lib)] public static extern IntPtr DL_Open(long persistentId, ref OutputConfig cfg);
        [DllImport(Lib)] public static extern int DL_Reconfigure(IntPtr session, ref OutputConfig cfg);
        [DllImport(Lib)] public static extern void DL_Close(IntPtr session);
        // GPU path: source texture plus vertical flip flag, consumed by the render event.
        [DllImport(Lib)] public static extern int DL_SupportsGpuPath();
        [DllImport(Lib)] public static extern void DL_SetSource(IntPtr session, IntPtr srcTex, int flipY);
        /// <summary>
        /// Returns a native function pointer rather than data; the source set by DL_SetSource is
        /// consumed when that function is invoked as a render event.
        /// </summary>
        [DllImport(Lib)] public static extern IntPtr DL_GetRenderEventFunc();

        // Session telemetry.
        [DllImport(Lib)] public static extern int DL_GetStats(IntPtr session, out Stats stats);

        [DllImport(Lib)] public static extern int DL_GetLastError([Out] byte[] utf8Buf, int bufLen);

        /// <summary>
        /// Decodes up to the first zero byte, or the whole buffer if none is found. For example,
        /// {0x41, 0x42, 0, ...} yields "AB", and a buffer the native side never wrote stays all
        /// zero and yields "".
        /// </summary>
        private static string Utf8(byte[] buf)
        {
            int n = Array.IndexOf(buf, (byte)0);
            if (n < 0) n = buf.Length;
            return Encoding.UTF8.GetString(buf, 0, n);
        }

        public static string GetApiVersion()
        {
            var buf = new byte[64];
            // A zero return is treated as failure and mapped to null. The other helpers below
            // ignore the native return value and always decode whatever is in the buffer.
            return DL_GetApiVersion(buf, buf.Length) == 0 ? null : Utf8(buf);
        }

        public static string GetDeviceName(int index)
        {
            // Fixed 256-byte buffer; the name is at most what fits there, cut at the first zero
            // byte.
            var buf = new byte[256];
            DL_GetDeviceName(index, buf, buf.Length);
            return Utf8(buf);
        }

        public static string GetDisplayModeName(int deviceIndex, int modeIndex)
        {
            var buf = new byte[64];
            DL_GetDisplayModeName(deviceIndex, modeIndex, buf, buf.Length);
            return Utf8(buf);
        }

        public static string GetLastError()
        {
            // Return value is ignored, so when nothing was written the zero-initialised buffer
            // gives an empty string rather than null.
            var buf = new byte[512];
            DL_GetLastError(buf, buf.Length);
            return Utf8(buf);
        }

        // --- structs (field order MUST mirror the native layout) ----------------------------

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct DisplayModeInfo
        {
            public uint modeId;     // FourCC identifier
            public int width;
            public int height;
            public int fpsNum;      // frame rate = fpsNum / fpsDen
            public int fpsDen;
            public int fieldDominance;
            public int is4K;        // 0/1
            public int isDCI;       // 0/1

            // Frame rate, 0 when the denominator is not positive.
            public double Fps => fpsDen > 0 ? (double)fpsNum / fpsDen : 0.0;
        }

        /// <summary>
        /// Seventeen 4-byte fields with no padding, 68 bytes in all; inserting, removing or
        /// reordering a field shifts every later offset the native side reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct OutputConfig
        {
            public uint modeId;             // FourCC (required)
            public uint pixelFormat;        // 'BGRA' / '2vuy'
            public uint connection;
            public int keyer;
            public int keyLevel;            // 255 = opaque
            public int alphaIsPremultiplied;
            public int colorMatrix;
            public int videoRange;
            public int queueLength;
            public int lowLatency;          // 0 off / 1 on
            public int outputDelayFrames;
            public int smpteLevelA;        // -1 auto
            public int output1080pAsPsF;   // -1 auto
            public int linkConfig;          // -1 auto
            public int sdi444;              // -1 auto
            public int rec2020;             // -1 auto
            public int audioChannels;

            /// <summary>Defaults: full key level, auto (-1) for the SDI/colour options, all other fields zero.</summary>
            public static OutputConfig Default(uint modeId, int queueLength)
            {
                // Fields not named in the initializer stay zero, including pixelFormat,
                // connection, keyer, lowLatency and audioChannels, so callers must set those
                // themselves.
                return new OutputConfig
                {
                    modeId = modeId,
                    queueLength = queueLength,
                    keyLevel = 255,
                    smpteLevelA = -1,
                    output1080pAsPsF = -1,
                    linkConfig = -1,
                    sdi444 = -1,
                    rec2020 = -1,
                };
            }
        }

        /// <summary>
        /// Starts with the 8-byte id followed by ten ints, and is filled entirely by
        /// DL_GetDeviceInfo through its out parameter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DeviceInfo
        {
            public long persistentId; // stable device identifier
            public int supportsOutput;
            public int supportsInput;
            public int supportsInternalKeying;
            public int supportsExternalKeying;
            public int hasReferenceInput;
            public int maxAudioChannels;
            public int subDeviceIndex;
            public int subDeviceCount;
            public int profileId;
            public int minQueueLength;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Stats
        {
            public long scheduled;
            public long completed;
            public long repeated;
            public long dropped;
            public long displayedLate;
            public long skippedNoSlot;
            public int queueDepth;
            public int referenceLocked;
            public int playbackStopped;
            public int actualPixelFormat;
            public int hardwareTimeValid;
            /// <summary>
            /// With default packing this double is aligned to offset 72: six longs take 48 bytes
            /// and five ints end at 68, which leaves four bytes of padding that the native struct
            /// must match.
            /// </summary>
            public double hardwareTimeSec;
            public int playbackRunning;
            public int resynced;
            public int queueLength;
        }
    }
}
