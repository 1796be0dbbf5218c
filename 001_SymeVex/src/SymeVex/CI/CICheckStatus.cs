namespace SymeVex.CI
{
    /// <summary>CI チェック 1 件の結果（Info は合否に数えない）。</summary>
    public enum CICheckStatus
    {
        Pass,
        Fail,
        Info
    }
}
