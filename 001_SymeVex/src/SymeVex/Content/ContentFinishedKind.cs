namespace SymeVex.Content
{
    /// <summary>
    /// 再生が末尾に達したときの種類（ループして先頭へ戻った / 停止した）。
    /// </summary>
    public enum ContentFinishedKind
    {
        Loop,
        Ended,
    }
}
