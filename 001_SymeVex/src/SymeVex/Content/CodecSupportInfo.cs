/*
 * Immutable value describing how one codec is shown to the user: a display name, a support tier,
 * an optional explanation sentence and whether a warning badge appears next to it.
 */
namespace SymeVex.Content
{
    /// <summary>
    /// コーデック対応状況の表示情報
    /// </summary>
    public readonly struct CodecSupportInfo
    {
        public readonly string DisplayName;
        public readonly CodecSupportTier Tier;
        public readonly string Reason;
        public readonly bool HasBadge;

        public CodecSupportInfo(string displayName, CodecSupportTier tier, string reason, bool hasBadge)
        {
            DisplayName = displayName;
            Tier = tier;
            Reason = reason;
            HasBadge = hasBadge;
        }
    }
}
