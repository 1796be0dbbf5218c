namespace SymeVex.ModularSystem
{
    /// <summary>
    /// Kind of a saved V1 module (stored as an int): built from a prefab of the ModuleDataBase, or
    /// an FX shader module built from a shader. Prefab modules save Normal; the commands name the
    /// same kind Basic or Layer.
    /// </summary>
    public enum ModuleType
    {
        Normal,
        FxShader,
        Basic = Normal,
        Layer = Normal
    }
}
