namespace SymeVex.ModularSystemV2
{
    /// <summary>Reach of a Send/Receive channel: the whole app ("g:" keys) or the sender's own graph ("p:&lt;guid&gt;:" keys).</summary>
    public enum ChannelScope
    {
        Global,
        Group
    }
}
