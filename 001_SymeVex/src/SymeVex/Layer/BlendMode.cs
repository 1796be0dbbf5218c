namespace SymeVex.Layer
{
    /// <summary>
    /// レイヤーの合成モード。値は LayerOutputRawImage.mixShaders（とマッパーのマテリアル）の添字で、
    /// 名前は UIToolkit の LayerDropdown の選択肢から Enum.Parse される。レイヤー JSON には int で保存される。
    /// </summary>
    public enum BlendMode
    {
        Add,
        AlphaAdd,
        AlphaBlend,
        Inversion,
        Multiply,
        Screen,
        Substract,
        Cutout,
    }
}
