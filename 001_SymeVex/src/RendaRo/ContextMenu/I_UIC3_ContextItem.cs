namespace RendaRo.ContextMenu
{
    /// <summary>
    /// An entry of UIC3_ContextMenu: it runs Action when used and shows or hides itself when the
    /// selection changes.
    /// </summary>
    public interface I_UIC3_ContextItem : I_UIC3_Object
    {
        void Action();
        void OnChangeSelection();
    }
}
