/*
 * Three-step command contract: Invoke performs an edit, Undo reverses it, and Redo reapplies it.
 */
namespace SymeVex.Command
{
    public interface ICommand
    {
        void Invoke();
        void Undo();
        void Redo();
    }
}
