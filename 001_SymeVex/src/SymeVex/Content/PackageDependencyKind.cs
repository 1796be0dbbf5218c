/*
 * Five dependency kinds; member order fixes their underlying int values, 0 for File through 4 for
 * LocalOnly.
 */
namespace SymeVex.Content
{
    /// <summary>
    /// [PackageDependency] が付いたフィールドの値の種類。パッケージ書き出しで収集先が決まる。
    /// </summary>
    public enum PackageDependencyKind
    {
        File,
        Folder,
        Font,
        Library,
        LocalOnly,
    }
}
