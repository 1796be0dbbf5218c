namespace SymeVex.Content.FFmpeg
{
    /// <summary>
    /// 解析エラー情報
    /// </summary>
    public class AnalysisError
    {
        // エラーが発生したファイルパス
        public string FilePath { get; set; }

        // エラーメッセージ
        public string ErrorMessage { get; set; }
    }
}
