/*
 * Implementers expose an id and a name, keep a preview-selection flag that callers may set, and
 * receive PolymorphicContentData through AssignContent.
 */
namespace SymeVex.Content
{
    /// <summary>
    /// メディアブラウザから素材を割り当てられる先（レイヤー、Content Player ノード）。ContentTargetRegistry に登録される。
    /// </summary>
    public interface IContentAssignTarget
    {
        string ContentTargetId { get; }
        string ContentTargetName { get; }
        bool IsPreviewSelected { get; set; }
        void AssignContent(PolymorphicContentData content);
    }
}
