namespace SymeVex.UIToolkit
{
    /// <summary>An undoable node-editor edit run through CommandManager.</summary>
    public interface ICommand
    {
        void Execute();
        void Undo();
    }
}
