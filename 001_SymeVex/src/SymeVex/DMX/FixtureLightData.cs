/*
 * Plain settings read by SimulatedFixtureLight: Apply uses the JSON, mode and transform fields,
 * and ReadFrame the address and pan/tilt fields. Defaults give address 1, unit scale, and 540 and
 * 180 degree ranges.
 */
using UnityEngine;

namespace SymeVex.DMX
{
    /// <summary>
    /// 3D シミュレーターに置く 1 台の灯体の設定（OFL フィクスチャ JSON、開始アドレス、配置、パン・チルトの可動域）。
    /// </summary>
    public class FixtureLightData
    {
        public string fixtureJson;
        public int startAddress = 1;
        public int modeIndex;
        public Vector3 position = Vector3.zero;
        public Vector3 rotation = Vector3.zero;
        public Vector3 scale = Vector3.one;
        public float panRange = 540f;
        public float tiltRange = 180f;
        public float panOffset;
        public float tiltOffset;
        public bool invertPan;
        public bool invertTilt;
    }
}
