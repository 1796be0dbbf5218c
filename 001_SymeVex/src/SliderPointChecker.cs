/*
 * While the seek slider is pressed, both video controllers have isSeekBarUsed set, whatever source
 * the layer plays; releasing it clears the flag on both.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace VJUI
{
public class SliderPointChecker : MonoBehaviour,IPointerDownHandler,IPointerUpHandler
{
   [SerializeField] private UnityVideoController unityVideoController;
   [SerializeField] private KlakHapController klakHapController;
   
   public void OnPointerDown(PointerEventData eventData)
   {
	   unityVideoController.isSeekBarUsed = true;
	   klakHapController.isSeekBarUsed = true;
   }

   public void OnPointerUp(PointerEventData eventData)
   {
	   unityVideoController.isSeekBarUsed = false;
	   klakHapController.isSeekBarUsed = false;
   }
}
}
