/*
 * Turns pointer press and release on this object into two UnityEvents: a press invokes
 * onButtonAction and a release invokes leaveButtonAction. OnButton and LeaveButton are public, so
 * other callers can fire the same events without a pointer.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;

namespace SymeVex.ModularSystem
{
    [RequireComponent(typeof(Button))]
    public class OreOreButton : MonoBehaviour, IButtonCanMidiMapping, IPointerDownHandler, IPointerUpHandler
    {
        [SerializeField] public UnityEvent onButtonAction;

        [SerializeField] public UnityEvent leaveButtonAction;

        public void OnButton()
        {
            onButtonAction.Invoke();
        }

        public void LeaveButton()
        {
            leaveButtonAction.Invoke();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            OnButton();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            LeaveButton();
        }
    }
}
