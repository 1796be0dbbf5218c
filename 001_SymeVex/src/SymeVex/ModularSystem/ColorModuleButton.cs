/*
 * Shows a color picker panel when the button is clicked, by making its CanvasGroup fully opaque,
 * interactable and able to block raycasts.
 */
using UnityEngine;
using UnityEngine.UI;
namespace SymeVex.ModularSystem
{
    public class ColorModuleButton : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private CanvasGroup canvasGroup;

        private void Start()
        {
            button.onClick.AddListener(() =>
            {
                OpenColorPicker();
            });
            
        }
        private void OpenColorPicker()
        {
            canvasGroup.alpha = 1;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
        }
    }
}
