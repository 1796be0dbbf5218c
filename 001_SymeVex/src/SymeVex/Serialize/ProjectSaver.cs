/*
 * Holds only the two project file extensions as constants; the class contains no saving logic.
 */
namespace SymeVex.Serialize
{
    /// <summary>
    /// プロジェクトファイルの拡張子（ノードを含む / 含まない）。SaveProject の保存ダイアログと同じ。
    /// </summary>
    public static class ProjectSaver
    {
        public const string Extension = ".synapse";
        public const string ExtensionWithoutNode = ".synapseWithoutNode";
    }
}
