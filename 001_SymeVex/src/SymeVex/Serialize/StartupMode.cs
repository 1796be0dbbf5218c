namespace SymeVex.Serialize
{
    /// <summary>
    /// 起動時に開くもの（PlayerPrefs "Startup_Mode" に int で保存）。
    /// </summary>
    public enum StartupMode
    {
        Empty,
        LastOpened,
        SpecificFile,
        AutosaveLatest,
        Template,
    }
}
