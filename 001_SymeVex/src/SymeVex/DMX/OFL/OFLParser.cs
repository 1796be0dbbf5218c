/*
 * Converts an Open Fixture Library JSON string into a ParsedFixture in two passes. The first pass
 * reads every availableChannels entry into an OFLChannel and records each fine alias against the
 * key of the channel that declares it. The second pass resolves each mode's ordered list of
 * channel names against those two tables into ParsedChannel entries. A channel's function comes
 * from its single capability, or from the first of several capabilities. A fine channel gets a
 * function derived from its coarse channel. Any exception is logged and turns into a null result
 * instead of a partial fixture.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SymeVex.DMX.OFL
{
    /// <summary>
    /// OFL JSON -> Parse済み構造に変換
    /// </summary>
    public static class OFLParser
    {
        /// <summary>
        /// Returns null after logging when the JSON is malformed or a value has an unexpected
        /// shape, so callers must check for null.
        /// </summary>
        public static ParsedFixture Parse(string json)
        {
            try
            {
                JObject root = JObject.Parse(json);
                ParsedFixture fixture = new ParsedFixture();

                // Only name has a fallback value; the other header fields stay null when their
                // keys are absent.
                fixture.name = root["name"]?.ToString() ?? "Unknown";
                fixture.shortName = root["shortName"]?.ToString();
                fixture.fixtureKey = root["fixtureKey"]?.ToString();
                fixture.manufacturer = root["manufacturerKey"]?.ToString();
                fixture.oflURL = root["oflURL"]?.ToString();
                fixture.categories = root["categories"]?.ToObject<string[]>();

                // availableChannels 解析
                var availableChannels = new Dictionary<string, OFLChannel>();
                // Maps each fine alias name to the key of its coarse channel; if two channels
                // declare the same alias, the later one overwrites the mapping.
                var fineToCoarseMap = new Dictionary<string, string>();

                // The 'as' cast yields null when the key is missing or is not an object; the
                // fixture then has no channel definitions, and every mode channel keeps
                // ParsedChannel's default function.
                JObject channelsObj = root["availableChannels"] as JObject;
                if (channelsObj != null)
                {
                    foreach (var prop in channelsObj)
                    {
                        // A channel value that is not an object reaches ParseOFLChannel as null;
                        // indexing it there throws, and the whole parse ends in the catch block.
                        OFLChannel ch = ParseOFLChannel(prop.Value as JObject);
                        availableChannels[prop.Key] = ch;

                        // Fine Channel Alias Map
                        if (ch.fineChannelAliases != null)
                        {
                            foreach (string alias in ch.fineChannelAliases)
                            {
                                fineToCoarseMap[alias] = prop.Key;
                            }
                        }
                    }
                }

                // modes 解析
                JArray modesArr = root["modes"] as JArray;
                // Modes are parsed only after the channel tables are complete, because ParseMode
                // looks up both tables by name.
                if (modesArr != null)
                {
                    foreach (JToken modeToken in modesArr)
                    {
                        ParsedMode mode = ParseMode(modeToken as JObject, availableChannels, fineToCoarseMap);
                        fixture.modes.Add(mode);
                    }
                }

                UnityEngine.Debug.Log($"[OFL] Parsed: {fixture.name}, {fixture.modes.Count} modes");
                return fixture;
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogError($"[OFL] Parse error: {e.Message}\n{e.StackTrace}");
                return null;
            }
        }

        /// <summary>
        /// Copies one channel definition. If both a single capability and a capability list are
        /// present, both are kept; GetChannelFunction later prefers the single one.
        /// </summary>
        private static OFLChannel ParseOFLChannel(JObject jCh)
        {
            OFLChannel ch = new OFLChannel();

            ch.fineChannelAliases = jCh["fineChannelAliases"]?.ToObject<string[]>();
            ch.defaultValue = jCh["defaultValue"]?.ToString();

            if (jCh["capability"] != null)
            {
                ch.capability = ParseCapability(jCh["capability"] as JObject);
            }

            if (jCh["capabilities"] != null)
            {
                ch.capabilities = new List<OFLCapability>();
                // Entries that are not objects are added as null elements, because ParseCapability
                // returns null for them.
                foreach (JToken cap in jCh["capabilities"])
                {
                    ch.capabilities.Add(ParseCapability(cap as JObject));
                }
            }

            return ch;
        }

        /// <summary>
        /// Missing keys leave the matching field null; a dmxRange or colors value that cannot
        /// convert to an array throws and aborts the parse.
        /// </summary>
        private static OFLCapability ParseCapability(JObject jCap)
        {
            if (jCap == null) return null;

            return new OFLCapability
            {
                type = jCap["type"]?.ToString(),
                dmxRange = jCap["dmxRange"]?.ToObject<int[]>(),
                color = jCap["color"]?.ToString(),
                colors = jCap["colors"]?.ToObject<string[]>(),
                angleStart = jCap["angleStart"]?.ToString(),
                angleEnd = jCap["angleEnd"]?.ToString(),
                speedStart = jCap["speedStart"]?.ToString(),
                speedEnd = jCap["speedEnd"]?.ToString(),
                shutterEffect = jCap["shutterEffect"]?.ToString(),
                effectName = jCap["effectName"]?.ToString(),
                comment = jCap["comment"]?.ToString()
            };
        }

        /// <summary>
        /// Builds one ParsedChannel per entry of the mode's channel list, in list order, so each
        /// channel's index equals its position in the mode.
        /// </summary>
        private static ParsedMode ParseMode(JObject jMode,
            Dictionary<string, OFLChannel> availableChannels,
            Dictionary<string, string> fineToCoarseMap)
        {
            ParsedMode mode = new ParsedMode();

            mode.name = jMode["name"]?.ToString() ?? "Default";
            // A mode without a channels array becomes an empty mode with channelCount 0.
            string[] channelNames = jMode["channels"]?.ToObject<string[]>()
                                    ?? new string[0];
            mode.channelCount = channelNames.Length;

            // Fine를 Coarse 인덱스에 매핑하기 위한 딕셔너리
            var nameToIndex = new Dictionary<string, int>();
            // This pre-pass lets a fine channel find its coarse channel even when the coarse one
            // comes later in the list; if a name repeats, the last position wins.
            for (int i = 0; i < channelNames.Length; i++)
            {
                if (channelNames[i] != null) nameToIndex[channelNames[i]] = i;
            }

            for (int i = 0; i < channelNames.Length; i++)
            {
                string chName = channelNames[i];
                ParsedChannel parsed = new ParsedChannel();
                parsed.index = i;
                parsed.name = chName;

                // Fine ChannelからCoarse参照か判定
                if (chName != null && fineToCoarseMap.TryGetValue(chName, out string coarseKey))
                {
                    // A name listed as a fine alias is treated as fine even if it also has its own
                    // availableChannels entry, so it never gets a colour-wheel or strobe table.
                    parsed.isFine = true;
                    // coarseIndex stays at -1 when this mode does not include the coarse channel.
                    if (nameToIndex.TryGetValue(coarseKey, out int coarseIdx))
                    {
                        parsed.coarseIndex = coarseIdx;
                    }

                    // Fine機能を決定（Coarse機能を含む機能に、_fine을 부여する）
                    if (availableChannels.TryGetValue(coarseKey, out OFLChannel coarseCh))
                    {
                        // For example, an alias of a channel whose single capability is Pan
                        // becomes PanFine; any coarse function other than Pan or Tilt gives
                        // Unknown.
                        ChannelFunction coarseFunc = GetChannelFunction(coarseKey, coarseCh);
                        parsed.function = GetFineFunction(coarseFunc);
                    }
                }
                else
                {
                    // 通常のチャンネル
                    if (chName != null && availableChannels.TryGetValue(chName, out OFLChannel chDef))
                    {
                        // Names without a definition, null entries included, keep the default
                        // function and get no tables.
                        parsed.function = GetChannelFunction(chName, chDef);

                        // ColorWheel용 색상 테이블 파싱
                        if (parsed.function == ChannelFunction.ColorWheel && chDef.capabilities != null)
                        {
                            // MapCapabilityType never returns ColorWheel or Strobe, so these
                            // functions, and therefore these tables, only arise from a capability
                            // list.
                            parsed.colorWheel = ParseColorWheel(chDef.capabilities);
                        }

                        // Strobe용 속도 테이블 파싱
                        if (parsed.function == ChannelFunction.Strobe && chDef.capabilities != null)
                        {
                            parsed.strobeRanges = ParseStrobeRanges(chDef.capabilities);
                        }
                    }
                }

                mode.channels.Add(parsed);
            }

            return mode;
        }

        /// <summary>
        /// OFL capability의 OFLチャンネル定義からChannelFunction割り当て
        /// </summary>
        private static ChannelFunction GetChannelFunction(string name, OFLChannel ch)
        {
            // single capability
            if (ch.capability != null)
            {
                // The single capability takes precedence over any capability list.
                return MapCapabilityType(ch.capability);
            }

            // 複数 capabilities 例：Shutter/Strobe（Color Wheel）
            if (ch.capabilities != null && ch.capabilities.Count > 0)
            {
                // Only the first capability decides, so a list that starts with ShutterStrobe
                // makes the channel Strobe even if later ranges have other types; a first entry of
                // any unlisted type gives Unknown.
                var first = ch.capabilities[0];

                if (first.type == "ColorWheelIndex" || first.type == "ColorWheelRotation")
                    return ChannelFunction.ColorWheel;
                if (first.type == "ShutterStrobe")
                    return ChannelFunction.Strobe;
                if (first.type == "GoboIndex" || first.type == "GoboWheelIndex")
                    return ChannelFunction.Gobo;
            }

            return ChannelFunction.Unknown;
        }

        private static ChannelFunction MapCapabilityType(OFLCapability cap)
        {
            // Type strings match exactly and case-sensitively; a null type falls through to the
            // default case.
            switch (cap.type)
            {
                case "Pan": return ChannelFunction.Pan;
                case "Tilt": return ChannelFunction.Tilt;
                case "Intensity": return ChannelFunction.Dimmer;
                case "Zoom": return ChannelFunction.Zoom;
                case "Focus": return ChannelFunction.Focus;
                case "Frost": return ChannelFunction.Frost;
                case "Prism": return ChannelFunction.Prism;
                case "ColorIntensity": return MapColorIntensity(cap.color);
                default: return ChannelFunction.Unknown;
            }
        }

        /// <summary>
        /// The same exact matching applies: a missing or unlisted colour name gives Unknown, not a
        /// colour function.
        /// </summary>
        private static ChannelFunction MapColorIntensity(string color)
        {
            switch (color)
            {
                case "Red": return ChannelFunction.Red;
                case "Green": return ChannelFunction.Green;
                case "Blue": return ChannelFunction.Blue;
                case "White": return ChannelFunction.White;
                case "Amber": return ChannelFunction.Amber;
                case "UV": return ChannelFunction.UV;
                case "Cyan": return ChannelFunction.Cyan;
                case "Magenta": return ChannelFunction.Magenta;
                case "Yellow": return ChannelFunction.Yellow;
                default: return ChannelFunction.Unknown;
            }
        }

        private static ChannelFunction GetFineFunction(ChannelFunction coarse)
        {
            switch (coarse)
            {
                case ChannelFunction.Pan: return ChannelFunction.PanFine;
                case ChannelFunction.Tilt: return ChannelFunction.TiltFine;
                default: return ChannelFunction.Unknown; // Other Fine types
            }
        }

        private static List<ColorWheelEntry> ParseColorWheel(List<OFLCapability> caps)
        {
            List<ColorWheelEntry> entries = new List<ColorWheelEntry>();
            foreach (var cap in caps)
            {
                if (cap.type != "ColorWheelIndex") continue;
                // Capabilities of other types, or with fewer than two range values, are skipped
                // rather than kept as placeholders, so the list holds only qualifying slots, in
                // their listed order.
                if (cap.dmxRange == null || cap.dmxRange.Length < 2) continue;

                int center = (cap.dmxRange[0] + cap.dmxRange[1]) / 2;
                ColorWheelEntry entry = new ColorWheelEntry
                {
                    dmxValue = center,
                    name = cap.comment ?? ""
                };

                if (cap.colors != null && cap.colors.Length > 0)
                {
                    // Only the first listed colour is used, and the entry is added whether or not
                    // the string parses.
                    UnityEngine.ColorUtility.TryParseHtmlString(cap.colors[0], out entry.color);
                }

                entries.Add(entry);
            }
            return entries;
        }

        private static List<StrobeRange> ParseStrobeRanges(List<OFLCapability> caps)
        {
            List<StrobeRange> ranges = new List<StrobeRange>();
            foreach (var cap in caps)
            {
                // Each ShutterStrobe capability with a full range becomes one range, in listed
                // order; a missing shutterEffect is stored as "Unknown".
                if (cap.type != "ShutterStrobe") continue;
                if (cap.dmxRange == null || cap.dmxRange.Length < 2) continue;

                ranges.Add(new StrobeRange
                {
                    min = cap.dmxRange[0],
                    max = cap.dmxRange[1],
                    effect = cap.shutterEffect ?? "Unknown"
                });
            }
            return ranges;
        }
    }
}
