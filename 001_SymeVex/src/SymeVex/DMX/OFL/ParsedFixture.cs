/*
 * Runtime result of parsing a fixture: identity fields plus a modes list that starts empty.
 * ChannelFunction tags each mode channel; the simulator reacts to Pan, Tilt, their Fine parts,
 * Dimmer, RGBW, CMY, Zoom, Strobe and ColorWheel, and ignores Amber, UV, Gobo, Focus, Frost, Prism
 * and Unknown.
 */
using System.Collections.Generic;

namespace SymeVex.DMX.OFL
{
    /// <summary>
    /// OFL フィクスチャを Parse した結果（Runtime用）
    /// </summary>
    [System.Serializable]
    public class ParsedFixture
    {
        public string name;
        public string shortName;
        public string fixtureKey;
        public string manufacturer;
        public string oflURL;
        public string[] categories;
        public List<ParsedMode> modes = new List<ParsedMode>();
    }

    /// <summary>
    /// チャンネルの役割。Fine は粗チャンネルの下位 8bit。
    /// </summary>
    public enum ChannelFunction
    {
        Unknown,
        Pan,
        PanFine,
        Tilt,
        TiltFine,
        Dimmer,
        Red,
        Green,
        Blue,
        White,
        Amber,
        UV,
        Cyan,
        Magenta,
        Yellow,
        Zoom,
        Strobe,
        ColorWheel,
        Gobo,
        Focus,
        Frost,
        Prism,
    }
}
