namespace SymeVex.Layer
{
    /// <summary>
    /// レイヤーの種類（レイヤー JSON に int で保存される）。
    /// </summary>
    public enum LayerType
    {
        Layer,
        GroupLayer,
        Feedback,
    }
}
