namespace SymeVex.Render3D
{
    /// <summary>
    /// ライトの種類（ノードデータに int で保存、0..2）。
    /// </summary>
    public enum LightKind
    {
        Directional,
        Point,
        Spot,
    }
}
