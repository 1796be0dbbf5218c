namespace SymeVex.ModularSystemV2
{
    /// <summary>A module that reports the outcome of its own processing (e.g. a script error).</summary>
    public interface IModuleStatus
    {
        bool HasError { get; }
        string StatusMessage { get; }
    }
}
