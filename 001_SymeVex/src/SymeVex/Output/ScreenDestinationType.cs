namespace SymeVex.Output
{
    /// <summary>
    /// 転送先の種類（SystemSettings には int で保存、既定は 1 = Display）。
    /// </summary>
    public enum ScreenDestinationType
    {
        None,
        Display,
        DeckLink,
    }
}
