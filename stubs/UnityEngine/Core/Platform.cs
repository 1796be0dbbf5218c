// Stand-in for the Unity engine (Screen, SystemInfo's device part, QualitySettings, Physics): one plain 1920x1080
// display, this machine's identity, and a physics world without colliders.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public static partial class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
    }

    public enum BatteryStatus { Unknown, Charging, Discharging, NotCharging, Full }

    public static partial class SystemInfo
    {
        static string s_DeviceId;

        // Stable per machine: a hash of the machine id (or of the host name where there is none).
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (s_DeviceId != null) return s_DeviceId;
                string seed = Environment.MachineName;
                foreach (var f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                    if (File.Exists(f)) { seed = File.ReadAllText(f).Trim(); break; }
                using var sha = SHA1.Create();
                return s_DeviceId = Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(seed))).ToLowerInvariant();
            }
        }
        public static string deviceName => Environment.MachineName;
        public static string operatingSystem => RuntimeInformation.OSDescription + (Environment.Is64BitOperatingSystem ? " 64bit" : "");
        public static int processorCount => Environment.ProcessorCount;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        // A desktop without a battery, as Unity reports it.
        public static float batteryLevel => -1f;
        public static BatteryStatus batteryStatus => BatteryStatus.Unknown;
    }

    public static partial class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    // No colliders exist in the stand-in's world, so no ray hits anything.
    public static partial class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) { hitInfo = default; return false; }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
    }
}
