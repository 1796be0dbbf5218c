/*
 * Contract for clickable elements: a read-only DisableClick flag, plus pointer-down and pointer-up
 * calls.
 */
namespace RendaRo
{
    public interface I_UIC3_Clickable
    {
        bool DisableClick { get; }
        void OnPointerDown();
        void OnPointerUp();
    }
}
