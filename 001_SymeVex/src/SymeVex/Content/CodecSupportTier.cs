/*
 * Values run 0 to 3 in declared order, Ok first, Unknown last.
 */
namespace SymeVex.Content
{
    /// <summary>
    /// コーデック対応の段階（バッジ表示用）
    /// </summary>
    public enum CodecSupportTier
    {
        Ok,
        Caution,
        Unsupported,
        Unknown,
    }
}
