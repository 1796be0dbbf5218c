namespace SymeVex.ModularSystemV2
{
    /// <summary>Kind written into every module's saved data (as an int); node-graph modules are Normal.</summary>
    public enum ModuleType
    {
        Normal
    }
}
