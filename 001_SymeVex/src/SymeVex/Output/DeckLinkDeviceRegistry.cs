/*
 * Lists the DeckLink devices that can output video and records each one's display modes, with
 * flags saying which pixel formats and keying each mode supports. Refresh is the entry point. It
 * first checks the API version, so a missing plugin or driver leaves the list empty. Otherwise it
 * asks the plugin for devices and modes, then replaces the stored list. A change is reported by
 * comparing a signature built from device ids and names with the previous one. OkFor and
 * DefaultMode let callers pick a mode that fits a device's saved settings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SymeVex.UIToolkit.NativeWindow;
using UnityEngine;

namespace SymeVex.Output
{
    /// <summary>解決済みの DeckLink 機器一覧。Refresh で差分を検知</summary>
    public sealed class DeckLinkDeviceRegistry
    {
        public sealed class ModeEntry
        {
            public uint modeId;
            public string name;
            public int width;
            public int height;
            public double fps;
            public bool bgraOk;
            public bool yuvOk;
            public bool keyingOk;

            public string Label => $"{name} ({width}×{height})";

            /// <summary>指定のフォーマット設定で使えるか (null はいずれか使えれば可)</summary>
            public bool OkFor(Serialize.SystemSettings.DeckLinkDeviceSettings s)
            {
                // With no settings, a mode qualifies if either probed pixel format works.
                if (s == null) return bgraOk || yuvOk;
                // A non-zero keyer wins over pixelFormat, so the format setting is ignored while
                // keying is on.
                if (s.keyer != 0) return keyingOk;
                // These two values match the ones passed to DL_DoesSupportVideoMode when filling
                // yuvOk and bgraOk, so they must stay in step; any other value falls back to
                // accepting either format.
                if (s.pixelFormat == 846624121u) return yuvOk;
                if (s.pixelFormat == 1111970369u) return bgraOk;
                return bgraOk || yuvOk;
            }
        }

        public sealed class DeviceEntry
        {
            public int index;
            public long persistentId;
            public string name;
            public bool supportsOutput, supportsExternalKeying, supportsInternalKeying, hasReferenceInput;
            public int minQueueLength;
            public readonly List<ModeEntry> modes = new();

            public string Label => "DeckLink: " + name;

            public ModeEntry FindMode(uint modeId) => modes.Find(m => m.modeId == modeId);

            /// <summary>
            /// Prefers 1920×1080 within 0.01 of 60 fps, so 60.0 matches but 59.94 does not;
            /// otherwise the first compatible mode in plugin order is used, and null comes back
            /// when none fits.
            /// </summary>
            public ModeEntry DefaultMode(Serialize.SystemSettings.DeckLinkDeviceSettings s) =>
                modes.Find(m => m.OkFor(s) && m.width == 1920 && m.height == 1080 && Math.Abs(m.fps - 60) < 0.01) ??
                modes.Find(m => m.OkFor(s));
        }

        public IReadOnlyList<DeviceEntry> Devices => devices;
        public bool Available { get; private set; }
        public string ApiVersion { get; private set; }

        readonly List<DeviceEntry> devices = new();
        /// <summary>
        /// Because the signature starts empty, a first Refresh that finds no devices returns false.
        /// </summary>
        string lastSignature = "";
        /// <summary>
        /// Once set, every later Refresh returns false at once without calling the plugin again.
        /// </summary>
        bool pluginMissing;
        bool desktopVideoMissingLogged;

        public DeviceEntry FindDevice(long persistentId) =>
            devices.Find(d => d.persistentId == persistentId);

        /// <summary>機器一覧を再取得する。一覧が変わっていたら true</summary>
        public bool Refresh()
        {
            if (pluginMissing) return false;
            string api;
            try
            {
                api = DeckLinkOutputPlugin.GetApiVersion();
            }
            catch (DllNotFoundException e)
            {
                Debug.LogWarning("[DeckLink] SynapseDeckLink プラグインが見つからないため DeckLink 出力は無効です: " + e.Message);
                pluginMissing = true;
                // Clearing reports true only if devices were listed before, since the empty
                // signature is compared with the last one.
                return ClearAndReport();
            }
            // A null version means the driver is absent. It is logged only once, and pluginMissing
            // stays false so a later Refresh can detect a driver installed afterwards.
            if (api == null)
            {
                if (!desktopVideoMissingLogged)
                {
                    Debug.Log("[DeckLink] Desktop Video が未導入のため DeckLink デバイスは列挙されません");
                    desktopVideoMissingLogged = true;
                }
                Available = false;
                return ClearAndReport();
            }
            Available = true;
            ApiVersion = api;

            int count = DeckLinkOutputPlugin.DL_RefreshDevices();
            // Math.Max keeps a negative count from becoming a bad capacity; the loop then does not
            // run.
            var fresh = new List<DeviceEntry>(Math.Max(0, count));
            for (int i = 0; i < count; i++)
            {
                // A zero result marks a failed query and skips that index, so stored index values
                // can have gaps.
                if (DeckLinkOutputPlugin.DL_GetDeviceInfo(i, out var info) == 0) continue;
                var entry = new DeviceEntry
                {
                    index = i,
                    persistentId = info.persistentId,
                    name = DeckLinkOutputPlugin.GetDeviceName(i),
                    supportsOutput = info.supportsOutput != 0,
                    supportsExternalKeying = info.supportsExternalKeying != 0,
                    supportsInternalKeying = info.supportsInternalKeying != 0,
                    hasReferenceInput = info.hasReferenceInput != 0,
                    minQueueLength = info.minQueueLength,
                };
                // Devices without output support are dropped before their modes are queried.
                if (!entry.supportsOutput) continue;

                int modeCount = DeckLinkOutputPlugin.DL_GetDisplayModeCount(i);
                for (int m = 0; m < modeCount; m++)
                {
                    if (DeckLinkOutputPlugin.DL_GetDisplayModeInfo(i, m, out var mode) == 0) continue;
                    entry.modes.Add(new ModeEntry
                    {
                        modeId = mode.modeId,
                        name = DeckLinkOutputPlugin.GetDisplayModeName(i, m),
                        width = mode.width,
                        height = mode.height,
                        fps = mode.Fps,
                        bgraOk = DeckLinkOutputPlugin.DL_DoesSupportVideoMode(i, mode.modeId, 1111970369u, 0, 0) != 0,
                        yuvOk = DeckLinkOutputPlugin.DL_DoesSupportVideoMode(i, mode.modeId, 846624121u, 0, 0) != 0,
                        keyingOk = DeckLinkOutputPlugin.DL_DoesSupportVideoMode(i, mode.modeId, 1111970369u,
                            0, 1u) != 0,
                    });
                }
                fresh.Add(entry);
            }

            // The old list stays intact until enumeration finishes, then is swapped in as a whole.
            devices.Clear();
            devices.AddRange(fresh);
            return ReportChange();
        }

        bool ClearAndReport()
        {
            devices.Clear();
            return ReportChange();
        }

        bool ReportChange()
        {
            var sb = new StringBuilder();
            // Two devices give a signature such as "12:A|34:B|". Changes to modes or queue length
            // alone are not reported.
            foreach (var d in devices) sb.Append(d.persistentId).Append(':').Append(d.name).Append('|');
            string sig = sb.ToString();
            if (sig == lastSignature) return false;
            lastSignature = sig;
            // Details are logged only when the signature changed.
            foreach (var d in devices)
                Debug.Log($"[DeckLink] {d.name} (id={d.persistentId}) 最小 Queue={d.minQueueLength} モード {d.modes.Count} 件");
            return true;
        }
    }
}
