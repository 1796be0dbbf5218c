/*
 * Drags a RectTransform by adding each pointer delta, in raw screen pixels, to its
 * anchoredPosition. It also logs the pointer position converted into the rect's local space.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace SymeVex.FloatingWindow
{
    public class TestWindow : MonoBehaviour, IDragHandler, IEventSystemHandler, IBeginDragHandler, IEndDragHandler
    {
        [SerializeField]
        private Camera camera;
        [SerializeField]
        private RectTransform rectTransform;

        public void OnBeginDrag(PointerEventData eventData)
        {
        }

        public void OnDrag(PointerEventData eventData)
        {
            var mousePos = eventData.position;
            var localPos = Vector2.zero;

            // マウスの位置をローカル座標に変換
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                rectTransform,
                mousePos,
                camera,
                out localPos
            );

            Debug.Log(localPos);

            // Unlike WindowHeader, the delta is not divided by the canvas scale factor, so on a
            // scaled canvas the rect moves faster or slower than the pointer.
            var currentPos = rectTransform.anchoredPosition;
            currentPos.x += eventData.delta.x;
            currentPos.y += eventData.delta.y;
            rectTransform.anchoredPosition = currentPos;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
        }
    }
}
