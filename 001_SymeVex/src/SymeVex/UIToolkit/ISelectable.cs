namespace SymeVex.UIToolkit
{
    /// <summary>Anything SelectionManager can select: nodes and edges.</summary>
    public interface ISelectable
    {
        bool IsSelected { get; set; }
        void OnSelected();
        void OnDeselected();
    }
}
