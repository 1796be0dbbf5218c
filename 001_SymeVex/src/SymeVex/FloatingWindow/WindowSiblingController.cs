/*
 * On each left mouse press, raycasts every UI element under the pointer and selects the linked
 * FloatingWindow if one of the hit objects carries this same controller.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;

namespace SymeVex.FloatingWindow
{
    ///<summary>
    ///子UI要素のメッセージを受け取って、フォーカスイベントを起こす
    ///</summary>
    public class WindowSiblingController : MonoBehaviour
    {
        [SerializeField] private FloatingWindow floatingWindow;
        private void Update()
        {
            if (Input.GetMouseButtonDown(0))
            {
                if (IsPointerOverUIObject())
                {
                    floatingWindow.Select();
                }
            }
        }

        private bool IsPointerOverUIObject()
        {
            PointerEventData eventDataCurrentPosition = new PointerEventData(EventSystem.current);
            eventDataCurrentPosition.position = Input.mousePosition;
            List<RaycastResult> results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(eventDataCurrentPosition, results);
            foreach (var result in results)
            {
                // Compares against this instance, so a hit on another window's controller does not
                // count. The component must be on the hit object itself; being on a parent is not
                // enough.
                if (result.gameObject.GetComponent<WindowSiblingController>() == this)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
