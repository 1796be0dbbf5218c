namespace SymeVex.Content
{
    /// <summary>
    /// 素材の種類。キャッシュ JSON には int で保存される（順序を変えないこと）。
    /// </summary>
    public enum ContentType
    {
        Null,
        Hap,
        Video,
        VLC,
        Image,
        Spout,
        NDI,
        Custom,
        Shader,
        Node,
        Temp,
    }
}
