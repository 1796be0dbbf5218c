/*
 * Serializable data classes for lighting fixture definitions. OFLFixture, OFLMode, OFLChannel and
 * OFLCapability mirror field names of the Open Fixture Library JSON format. OFLParser fills
 * OFLChannel and OFLCapability objects and turns them into ParsedMode and ParsedChannel, which may
 * carry ColorWheelEntry and StrobeRange tables. A fine ParsedChannel points to its coarse partner
 * only by position inside the same mode.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.DMX.OFL
{
    /// <summary>
    /// Parse済みの固定データ構造（Runtime用）
    /// </summary>
    [System.Serializable]
    public class ParsedMode
    {
        public string name;
        /// <summary>
        /// Set to the length of the mode's channel-name list, null entries included, so after
        /// parsing it matches channels.Count.
        /// </summary>
        public int channelCount;
        public List<ParsedChannel> channels = new List<ParsedChannel>();
    }

    [System.Serializable]
    public class ParsedChannel
    {
        /// <summary>
        /// Zero-based position in the mode's channel list; the coarseIndex of a fine channel refers
        /// to this value.
        /// </summary>
        public int index;
        public string name;
        public ChannelFunction function;
        public bool isFine;
        public int coarseIndex = -1;  // isFine == true の場合、どの粗チャンネルか

        // ColorWheel용 색상 테이블
        public List<ColorWheelEntry> colorWheel;

        // Strobe용 속도 테이블
        public List<StrobeRange> strobeRanges;
    }

    [System.Serializable]
    public class ColorWheelEntry
    {
        /// <summary>
        /// Midpoint of the capability's DMX range by integer division, e.g. a range of 10 to 19
        /// stores 14.
        /// </summary>
        public int dmxValue;
        /// <summary>
        /// Stays at its default when the capability lists no colour or the colour string does not
        /// parse.
        /// </summary>
        public Color color;
        public string name;
    }

    [System.Serializable]
    public class StrobeRange
    {
        /// <summary>
        /// Both bounds are copied from the capability's dmxRange as given, without reordering or
        /// clamping.
        /// </summary>
        public int min;
        public int max;
        public string effect; // "Stop", "Slow to Fast", "Fast to Slow", "Random"
    }

    /// <summary>
    /// OFL JSON構文によるデシリアライズ용 데이터
    /// </summary>
    [System.Serializable]
    public class OFLFixture
    {
        public string name;
        public string shortName;
        public string[] categories;
        public string fixtureKey;
        public string manufacturerKey;
        public string oflURL;
        public List<OFLMode> modes;
        public Dictionary<string, OFLChannel> availableChannels;
    }

    [System.Serializable]
    public class OFLMode
    {
        public string name;
        public string[] channels;
    }

    [System.Serializable]
    public class OFLChannel
    {
        public string[] fineChannelAliases;
        public string defaultValue;
        public OFLCapability capability;
        public List<OFLCapability> capabilities;
    }

    [System.Serializable]
    public class OFLCapability
    {
        public string type;          // "ColorIntensity", "ColorWheelIndex", etc.
        public int[] dmxRange;       // [min, max]
        public string color;         // "Red", "Green", etc.
        public string[] colors;      // "#FF0000"형식 (ColorWheelIndex)
        public string angleStart;    // "0deg", "-340deg"
        public string angleEnd;
        public string speedStart;    // "slow"
        public string speedEnd;      // "fast"
        public string shutterEffect; // "Stop", "Strobe"
        public string effectName;    // "Auto program"
        public string comment;
    }
}
