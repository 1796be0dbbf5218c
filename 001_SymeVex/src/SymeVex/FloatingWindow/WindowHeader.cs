/*
 * Lets a window be dragged by its header. It borrows the FloatingWindow's canvas, rect and image,
 * dims the image to half alpha while dragging, and selects the window on pointer down.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SymeVex.FloatingWindow
{
    /// <summary>
    /// フロートウインドウのヘッダー
    /// ここをドラッグするとウィンドウを移動できる
    /// </summary>
    public class WindowHeader : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler, IPointerDownHandler
    {
        [SerializeField]
        private FloatingWindow floatingWindow;

        private Canvas canvas;
        private RectTransform rectTransform;
        private Image image;

        private Color initCol;
        private Color movingCol;

        /// <summary>
        /// Runs in Start, after FloatingWindow.Awake has filled the properties read here.
        /// </summary>
        private void Start()
        {
            canvas = floatingWindow.canvas;
            rectTransform = floatingWindow.rectTransform;
            image = floatingWindow.image;

            initCol = image.color;
            movingCol = new Color(initCol.r, initCol.g, initCol.b, 0.5f);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            image.color = movingCol;
        }

        public void OnDrag(PointerEventData eventData)
        {
            Move(eventData);
        }

        private void Move(PointerEventData eventData)
        {
            Vector2 anchoredPosition = rectTransform.anchoredPosition;
            // Pointer deltas are in screen pixels. Dividing by the scale factor turns them into
            // canvas units: with scaleFactor 2, a 20 px move shifts the window by 10.
            anchoredPosition += eventData.delta / canvas.scaleFactor;
            rectTransform.anchoredPosition = anchoredPosition;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            image.color = initCol;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Pointer down fires before any drag begins, so the window comes to the front and
            // takes the command manager even on a plain click.
            floatingWindow.Select();
        }
    }
}
