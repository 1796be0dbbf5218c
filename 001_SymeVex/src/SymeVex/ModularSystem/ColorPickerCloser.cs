/*
 * Hides a CanvasGroup panel when the left mouse button is pressed while the pointer is outside
 * this object. Pointer enter and exit events keep isOn current, so clicks over the object leave
 * the panel open.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SymeVex.ModularSystem
{
    public class ColorPickerCloser : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private bool isOn = false;
        [SerializeField] private CanvasGroup canvasGroup;
        private void Update()
        {
            if(!isOn)
                if(Input.GetMouseButtonDown(0))
                {
                    canvasGroup.alpha = 0;
                    canvasGroup.interactable = false;
                    canvasGroup.blocksRaycasts = false;
                }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            isOn = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            isOn = false;
        }
    }
}
