/*
 * Contract for draggable elements: a settable EnableDrag flag and an OnDrag call.
 */
namespace RendaRo
{
    public interface I_UIC3_Draggable
    {
        bool EnableDrag { get; set; }
        void OnDrag();
    }
}
