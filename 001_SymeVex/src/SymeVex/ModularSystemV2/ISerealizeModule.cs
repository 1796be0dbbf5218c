namespace SymeVex
{
    /// <summary>A node module whose state is saved with the project (both node systems implement it).</summary>
    public interface ISerealizeModule
    {
    }
}
