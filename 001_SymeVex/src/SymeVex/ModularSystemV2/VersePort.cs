namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Menu order slots in the "Field" category for the nodes that turn outside signals (video
    /// motion, audio over time) into flow fields; they sit in slots no other Field node uses.
    /// </summary>
    public static class VersePort
    {
        public const int Session = 2;
        public const int Time = 11;
    }
}
