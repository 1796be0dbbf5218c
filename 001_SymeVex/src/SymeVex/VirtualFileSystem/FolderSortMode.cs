namespace SymeVex.VirtualFileSystem
{
    /// <summary>
    /// フォルダ単位の並び順（VFS JSON に int で保存）。既定値 (0) はブラウザ全体のソート設定に従う「ファイル名」。
    /// </summary>
    public enum FolderSortMode
    {
        OsName,
        Manual,
        Name,
    }

    /// <summary>
    /// メディアブラウザ全体のソート（Default は並べ替えない）。
    /// </summary>
    public enum SortMode
    {
        Default,
        Name,
        Date,
        Type,
    }
}
