namespace SymeVex.SynapseApps
{
    /// <summary>Lifecycle state of a running app instance.</summary>
    public enum SynapseAppState
    {
        Stopped,
        Starting,
        Running,
        Reloading,
        Failed
    }
}
