/*
 * Value type naming where one screen is sent: nowhere, a display by id, or a DeckLink device by
 * persistent id together with its settings. Factory members build each kind, and SameTarget tells
 * transports whether a change keeps the same device.
 */
using SymeVex.Mapper;
using static SymeVex.Serialize.SystemSettings;

namespace SymeVex.Output
{
    /// <summary>
    /// スクリーンの転送先。1スクリーンにつき1つ持つ。
    /// </summary>
    public struct ScreenDestination
    {
        public ScreenDestinationType type;

        /// <summary>Displayの出力先ディスプレイid。</summary>
        public int displayId;

        /// <summary>DeckLinkデバイスid（IPersistentID）。</summary>
        public long deckLinkId;

        /// <summary>DeckLinkのモード・設定（値コピー）。</summary>
        public DeckLinkDeviceSettings deckLink;

        /// <summary>
        /// displayId is -1 here and in DeckLink destinations, so only Display destinations carry a
        /// real display id.
        /// </summary>
        public static ScreenDestination None => new ScreenDestination { type = ScreenDestinationType.None, displayId = -1 };

        public static ScreenDestination Display(int displayId) => new ScreenDestination
        {
            type = ScreenDestinationType.Display,
            displayId = displayId,
        };

        /// <summary>
        /// Settings are stored through Clone(), or as null when none are given.
        /// </summary>
        public static ScreenDestination DeckLink(long persistentId, DeckLinkDeviceSettings settings) => new ScreenDestination
        {
            type = ScreenDestinationType.DeckLink,
            displayId = -1,
            deckLinkId = persistentId,
            deckLink = settings?.Clone(),
        };

        /// <summary>
        /// Both read 0 when no DeckLink settings are present, as for Display and None destinations.
        /// </summary>
        public uint deckLinkModeId => deckLink == null ? 0 : deckLink.modeId;
        public int queueLength => deckLink == null ? 0 : deckLink.queueLength;

        public bool IsNone => type == ScreenDestinationType.None;
        public bool IsDisplay => type == ScreenDestinationType.Display;
        public bool IsDeckLink => type == ScreenDestinationType.DeckLink;

        /// <summary>同じ系の転送先か。同じならウィンドウの付け替えやSDK再オープンで済む。</summary>
        public bool SameTarget(ScreenDestination other)
        {
            // Types must match first. Display compares display ids, DeckLink compares device ids
            // only, so the same device in another mode still counts as the same target. None
            // matches None.
            if (type != other.type) return false;
            return type switch
            {
                ScreenDestinationType.Display => displayId == other.displayId,
                ScreenDestinationType.DeckLink => deckLinkId == other.deckLinkId,
                _ => true,
            };
        }
    }
}
