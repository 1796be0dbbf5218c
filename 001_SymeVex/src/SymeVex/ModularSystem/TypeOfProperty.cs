namespace SymeVex.ModularSystem
{
    /// <summary>
    /// Type of a node project property (ModuleProperty.TypeOfProperty); no kinds are named yet.
    /// </summary>
    public enum TypeOfProperty
    {
    }
}
