/*
 * DMXSimulatorManager keeps one SimulatedFixtureLight per id under its own transform, plus the
 * last received 512-byte frame. CreateLight or UpdateLight places or updates a light through
 * Apply, then feeds it the stored frame, so a new light shows current values at once. BroadcastDMX
 * copies each incoming frame and pushes it to every light. SimulatedFixtureLight parses the
 * fixture JSON into a mode only when the text changes. ReadFrame reads that mode's channels from
 * the light's start address and sets pan, tilt, dimmer, color, zoom and strobe, rotating the head
 * child.
 */
using System.Collections.Generic;
using SymeVex.DMX.OFL;
using UnityEngine;

namespace SymeVex.DMX
{
    /// <summary>
    /// DMX の 3D シミュレーター。OFLFixture ノードが置いた灯体ごとに GameObject を持ち、
    /// 受け取った 512ch のフレームを各灯体のチャンネルとして読み、首振り（パン・チルト）、明るさ、色、ズーム、ストロボに反映する。
    /// </summary>
    public class DMXSimulatorManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake by the latest instance and cleared in OnDestroy only if it still points to
        /// this one.
        /// </summary>
        public static DMXSimulatorManager Instance { get; private set; }

        /// <summary>
        /// Keyed by the caller's id; a destroyed light may remain as a Unity-null value until
        /// replaced or removed.
        /// </summary>
        private readonly Dictionary<string, SimulatedFixtureLight> lights = new Dictionary<string, SimulatedFixtureLight>();
        /// <summary>
        /// Starts all zero, so lights created before any broadcast read zero on every channel.
        /// </summary>
        private byte[] lastFrame = new byte[512];

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void CreateLight(string id, FixtureLightData data)
        {
            // A null id or null data is ignored silently.
            if (id == null || data == null) return;
            // A missing or destroyed light under this id gets a new GameObject; an existing one is
            // reused.
            if (!lights.TryGetValue(id, out var light) || light == null)
            {
                var go = new GameObject("FixtureLight_" + id);
                // worldPositionStays is false, so the data's position and rotation are local to
                // the manager.
                go.transform.SetParent(transform, false);
                light = go.AddComponent<SimulatedFixtureLight>();
                lights[id] = light;
            }
            // Apply must run before ReadFrame: it sets data and mode, and without them ReadFrame
            // returns early.
            light.Apply(data);
            light.ReadFrame(lastFrame);
        }

        /// <summary>未登録の id は新しく置く。</summary>
        public void UpdateLight(string id, FixtureLightData data) => CreateLight(id, data);

        public void RemoveLight(string id)
        {
            if (id == null || !lights.TryGetValue(id, out var light)) return;
            lights.Remove(id);
            // Removed from the dictionary first, so the id is free even if the object was already
            // destroyed.
            if (light != null) Destroy(light.gameObject);
        }

        public void BroadcastDMX(byte[] data)
        {
            if (data == null) return;
            // A fresh array on every call, so a short input leaves the rest zero: a 100-byte frame
            // fills channels 1 to 100 and zeros the others.
            lastFrame = new byte[512];
            // Longer input is cut at 512 bytes.
            System.Array.Copy(data, lastFrame, Mathf.Min(data.Length, 512));
            foreach (var light in lights.Values)
            {
                if (light != null) light.ReadFrame(lastFrame);
            }
        }
    }

    /// <summary>
    /// シミュレーター上の灯体 1 台。transform は配置、head の回転がパン（Y）・チルト（X）。
    /// </summary>
    public class SimulatedFixtureLight : MonoBehaviour
    {
        /// <summary>
        /// Created on the first Apply if not assigned in the inspector; ReadFrame writes its local
        /// rotation.
        /// </summary>
        public Transform head;
        public float pan;      // 度
        public float tilt;     // 度
        /// <summary>
        /// Stays at 1 when the mode has no dimmer channel.
        /// </summary>
        public float dimmer = 1f;
        public Color color = Color.white;
        /// <summary>
        /// Zoom and strobe hold the raw channel value as 0 to 1 and keep their last value when the
        /// mode lacks the channel.
        /// </summary>
        public float zoom;
        public float strobe;

        private FixtureLightData data;
        /// <summary>
        /// Last parsed JSON text, used to skip reparsing when Apply receives the same text again.
        /// </summary>
        private string parsedJson;
        /// <summary>
        /// Null when the JSON is empty or has no modes, which makes ReadFrame a no-op.
        /// </summary>
        private ParsedMode mode;

        public void Apply(FixtureLightData d)
        {
            data = d;
            transform.localPosition = d.position;
            transform.localEulerAngles = d.rotation;
            transform.localScale = d.scale;
            if (head == null)
            {
                head = new GameObject("Head").transform;
                head.SetParent(transform, false);
            }
            if (parsedJson != d.fixtureJson)
            {
                parsedJson = d.fixtureJson;
                ParsedFixture fixture = string.IsNullOrEmpty(d.fixtureJson) ? null : OFLParser.Parse(d.fixtureJson);
                // modeIndex is clamped: with 3 modes, -1 selects mode 0 and 7 selects mode 2.
                mode = fixture == null || fixture.modes.Count == 0
                    ? null
                    : fixture.modes[Mathf.Clamp(d.modeIndex, 0, fixture.modes.Count - 1)];
            }
        }

        /// <summary>
        /// 開始アドレス（1 始まり）からモードのチャンネルを読む。パン・チルトは Fine があれば 16bit。
        /// </summary>
        public void ReadFrame(byte[] frame)
        {
            if (data == null || mode == null) return;
            // startAddress is 1-based and clamped to 1 to 512, then made 0-based, so address 1
            // reads frame[0].
            int baseAddr = Mathf.Clamp(data.startAddress, 1, 512) - 1;
            // -1 marks a channel as absent, since real DMX values are 0 to 255.
            int panCoarse = -1, panFine = -1, tiltCoarse = -1, tiltFine = -1;
            bool hasDimmer = false, hasRgb = false, hasCmy = false;
            float r = 0f, g = 0f, b = 0f, w = 0f, c = 0f, m = 0f, y = 0f;
            Color wheel = Color.white;
            bool hasWheel = false;

            foreach (var ch in mode.channels)
            {
                // ch.index is the offset within the mode; channels falling past channel 512 are
                // skipped.
                int addr = baseAddr + ch.index;
                if (addr < 0 || addr >= 512) continue;
                byte v = frame[addr];
                float f = v / 255f;
                switch (ch.function)
                {
                    case ChannelFunction.Pan: panCoarse = v; break;
                    case ChannelFunction.PanFine: panFine = v; break;
                    case ChannelFunction.Tilt: tiltCoarse = v; break;
                    case ChannelFunction.TiltFine: tiltFine = v; break;
                    case ChannelFunction.Dimmer: dimmer = f; hasDimmer = true; break;
                    case ChannelFunction.Red: r = f; hasRgb = true; break;
                    case ChannelFunction.Green: g = f; hasRgb = true; break;
                    case ChannelFunction.Blue: b = f; hasRgb = true; break;
                    case ChannelFunction.White: w = f; hasRgb = true; break;
                    case ChannelFunction.Cyan: c = f; hasCmy = true; break;
                    case ChannelFunction.Magenta: m = f; hasCmy = true; break;
                    case ChannelFunction.Yellow: y = f; hasCmy = true; break;
                    case ChannelFunction.Zoom: zoom = f; break;
                    case ChannelFunction.Strobe: strobe = f; break;
                    case ChannelFunction.ColorWheel:
                        wheel = WheelColor(ch.colorWheel, v);
                        hasWheel = true;
                        break;
                }
            }

            // Without a dimmer channel the light runs at full brightness.
            if (!hasDimmer) dimmer = 1f;
            // Priority is RGB(W), then CMY, then wheel, then white; white adds to each component,
            // e.g. R 200 and W 100 give 0.78 + 0.39, clamped to 1.
            if (hasRgb) color = new Color(Mathf.Clamp01(r + w), Mathf.Clamp01(g + w), Mathf.Clamp01(b + w), 1f);
            else if (hasCmy) color = new Color(1f - c, 1f - m, 1f - y, 1f);
            else if (hasWheel) color = wheel;
            else color = Color.white;

            // Pan and tilt keep their previous angles when the mode has no coarse channel for
            // them.
            if (panCoarse >= 0) pan = Angle(panCoarse, panFine, data.panRange, data.panOffset, data.invertPan);
            if (tiltCoarse >= 0) tilt = Angle(tiltCoarse, tiltFine, data.tiltRange, data.tiltOffset, data.invertTilt);
            // Tilt drives the head's X axis and pan its Y axis.
            head.localEulerAngles = new Vector3(tilt, pan, 0f);
        }

        // 0..max を可動域の -range/2..+range/2 に割り当てる（中央 = 正面）。
        private static float Angle(int coarse, int fine, float range, float offset, bool invert)
        {
            // With a fine channel the 16-bit value is divided by 65535: coarse 128 and fine 0 give
            // 32768/65535, about 0.5.
            float t = fine >= 0 ? (coarse * 256 + fine) / 65535f : coarse / 255f;
            if (invert) t = 1f - t;
            // With range 540 and offset 0: t 0 gives -270, t 0.5 gives 0, and t 1 gives 270
            // degrees.
            return (t - 0.5f) * range + offset;
        }

        // DMX 値を含むスロットの色（スロットの dmxValue は範囲の中央なので、最も近いものを選ぶ）。
        private static Color WheelColor(List<ColorWheelEntry> wheel, int value)
        {
            // A missing or empty wheel gives white.
            if (wheel == null || wheel.Count == 0) return Color.white;
            ColorWheelEntry best = wheel[0];
            foreach (var e in wheel)
            {
                // Strict less-than keeps the earlier entry on ties: entries at 10 and 30 with
                // value 20 pick the one at 10.
                if (Mathf.Abs(e.dmxValue - value) < Mathf.Abs(best.dmxValue - value)) best = e;
            }
            return best.color;
        }
    }
}
