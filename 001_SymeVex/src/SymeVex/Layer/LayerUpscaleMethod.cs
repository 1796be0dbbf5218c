namespace SymeVex.Layer
{
    /// <summary>
    /// レイヤー捕捉テクスチャの拡大方法（SystemSettings.layerUpscaleMethod に int で保存、0 = 拡大なし）。
    /// </summary>
    public enum LayerUpscaleMethod
    {
        Bilinear,
        Lanczos,
        Fsr,
    }
}
