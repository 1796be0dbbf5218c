namespace SymeVex.Content.FFmpeg
{
    /// <summary>
    /// 解析進捗情報
    /// </summary>
    public class AnalysisProgress
    {
        // 総ファイル数
        public int TotalFiles { get; set; }

        // 処理済みファイル数
        public int ProcessedFiles { get; set; }

        // 成功数
        public int SuccessCount { get; set; }

        // 失敗数
        public int FailedCount { get; set; }

        // 現在処理中のファイル名
        public string CurrentFile { get; set; }
    }
}
