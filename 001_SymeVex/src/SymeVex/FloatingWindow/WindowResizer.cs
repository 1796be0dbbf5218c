/*
 * Resizes a FloatingWindow from a drag handle. OnPointerDown records the pointer position in the
 * parent's local space together with the starting size and anchored position. Each OnDrag then
 * measures the pointer's offset from that start, turns it into a new size, optionally forces an
 * aspect ratio, and clamps to minSize and maxSize. It then shifts the window so its top-left
 * corner stays put.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace SymeVex.FloatingWindow
{
    public class WindowResizer : MonoBehaviour, IDragHandler, IPointerDownHandler
    {
        [SerializeField]
        private Vector2 minSize = new Vector2(100, 100);
        [SerializeField]
        private Vector2 maxSize = new Vector2(1920, 1080);


        /// <summary>
        /// Despite the name, this holds the FloatingWindow's rect (set in Start), not this handle's
        /// own transform.
        /// </summary>
        private RectTransform rectTransform;

        [SerializeField]
        private FloatingWindow floatingWindow;

        private Canvas canvas;

        [Header("Aspect ratio")]
        [SerializeField]
        private bool keepAspectratio;
        [SerializeField]
        private Vector2 aspectRatio = new(16, 9);

        /// <summary>
        /// Baselines taken on pointer down; every OnDrag measures from them rather than adding up
        /// per-frame deltas.
        /// </summary>
        private Vector2 startMousePos;
        private Vector2 startWindowSize;
        private Vector2 startWindowPos;

        void Start()
        {
            rectTransform = floatingWindow.rectTransform;
            canvas = floatingWindow.canvas;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // ドラッグ開始時の座標とサイズを記録
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                this.rectTransform.parent as RectTransform,
                eventData.position,
                eventData.pressEventCamera,
                out startMousePos
            );

            startWindowSize = this.rectTransform.sizeDelta;
            startWindowPos = this.rectTransform.anchoredPosition;
        }

        public void OnDrag(PointerEventData eventData)
        {
            // ローカル座標系でのマウス位置を取得
            Vector2 currentMousePos;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                this.rectTransform.parent as RectTransform,
                eventData.position,
                eventData.pressEventCamera,
                out currentMousePos
            );

            // ドラッグ量を計算（Y軸は反転）
            Vector2 delta = currentMousePos - startMousePos;
            // UI y grows upward, so dragging down gives a negative delta.y, which the minus sign
            // turns into extra height.
            Vector2 newSize = startWindowSize + new Vector2(delta.x, -delta.y);

            // アスペクト比を保持する場合
            if (keepAspectratio)
            {
                // Height follows width: with aspectRatio 16:9 and width 320, height becomes 180.
                float newHeight = newSize.x * (aspectRatio.y / aspectRatio.x);
                newSize.y = newHeight;
            }

            // サイズを制限内にクランプ
            newSize.x = Mathf.Clamp(newSize.x, minSize.x, maxSize.x);
            newSize.y = Mathf.Clamp(newSize.y, minSize.y, maxSize.y);

            // クランプ後にアスペクト比を再計算（クランプで崩れるため）
            if (keepAspectratio)
            {
                // When width hit a limit, height is recomputed from it and clamped, then width is
                // recomputed from that height. When only height hit a limit, width is derived from
                // it without a further clamp.
                if (newSize.x == maxSize.x || newSize.x == minSize.x)
                {
                    newSize.y = Mathf.Clamp(newSize.x * (aspectRatio.y / aspectRatio.x), minSize.y, maxSize.y);
                    newSize.x = Mathf.Clamp(newSize.y * (aspectRatio.x / aspectRatio.y), minSize.x, maxSize.x);
                }
                else if (newSize.y == maxSize.y || newSize.y == minSize.y)
                {
                    newSize.x = newSize.y * (aspectRatio.x / aspectRatio.y);
                }
            }

            // 新しいサイズを適用
            rectTransform.sizeDelta = newSize;

            // 左上を固定するため、位置を調整
            Vector2 sizeDelta = newSize - startWindowSize;
            // Shifting by half the size change keeps the top-left corner fixed on a centered
            // pivot: growing by (100, 40) moves the center by (50, -20).
            rectTransform.anchoredPosition = startWindowPos + new Vector2(sizeDelta.x * 0.5f, -sizeDelta.y * 0.5f);
        }
    }
}
