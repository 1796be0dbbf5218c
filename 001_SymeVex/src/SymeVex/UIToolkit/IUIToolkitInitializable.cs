namespace SymeVex.UIToolkit
{
    /// <summary>A view or presenter that UIToolkitInitializer starts in its given order.</summary>
    public interface IUIToolkitInitializable
    {
        void Init();
    }
}
