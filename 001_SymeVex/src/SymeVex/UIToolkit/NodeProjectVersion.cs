namespace SymeVex
{
    /// <summary>Format version written into node graph files (saved as an int).</summary>
    public enum NodeProjectVersion
    {
        n_b0_1_0
    }
}
