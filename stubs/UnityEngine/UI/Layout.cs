// Stand-in for Unity's uGUI layout and canvas components (UnityEngine.UI.ScrollRect, AspectRatioFitter, CanvasScaler,
// GraphicRaycaster, RectMask2D): settings as data; ScrollRect moves its content by drags, GraphicRaycaster hit-tests rects.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        [SerializeField] private RectTransform m_Content;
        private Vector2 m_PointerStartLocalCursor;
        private Vector2 m_ContentStartPosition;
        private bool m_Dragging;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        private RectTransform viewRect => (RectTransform)transform;

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out m_PointerStartLocalCursor)) return;
            m_ContentStartPosition = m_Content.anchoredPosition;
            m_Dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive()) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out var localCursor)) return;
            // The content follows the cursor without limits. Unity's ScrollRect also bounds it by
            // its movement type, honors its horizontal and vertical switches, and keeps scrolling
            // by inertia after release.
            m_Content.anchoredPosition = m_ContentStartPosition + (localCursor - m_PointerStartLocalCursor);
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) m_Dragging = false;
        }
    }

    public partial class AspectRatioFitter : UIBehaviour
    {
        [SerializeField] private float m_AspectRatio = 1f;
        public float aspectRatio { get => m_AspectRatio; set => m_AspectRatio = value; }
    }

    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        [SerializeField] private ScaleMode m_UiScaleMode;
        [SerializeField] private Vector2 m_ReferenceResolution = new Vector2(800, 600);
        [SerializeField] private float m_MatchWidthOrHeight;

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set => m_UiScaleMode = value; }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set => m_ReferenceResolution = value; }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set => m_MatchWidthOrHeight = value; }
    }

    [RequireComponent(typeof(Canvas))]
    public partial class GraphicRaycaster : BaseRaycaster
    {
        private Canvas canvas => GetComponent<Canvas>();

        /// <summary>
        /// A world-space canvas without a camera gives null here. Unity falls back to Camera.main.
        /// </summary>
        public override Camera eventCamera
            => canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;

        // Graphics later in the hierarchy are drawn over earlier ones, so they are hit first (higher depth).
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var c = canvas;
            if (c == null) return;
            var graphics = GetComponentsInChildren<Graphic>();
            for (int i = graphics.Length - 1; i >= 0; i--)
            {
                var graphic = graphics[i];
                if (!graphic.raycastTarget || !graphic.IsActive()) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(graphic.rectTransform, eventData.position, eventCamera)) continue;
                // Depth is the graphic's index among the canvas's graphics in hierarchy order, so
                // the third of five gets 2. Unity uses the depth the canvas assigns when drawing
                // and also sorts the hits by it.
                resultAppendList.Add(new RaycastResult { gameObject = graphic.gameObject, module = this, depth = i, sortingOrder = c.sortingOrder });
            }
        }
    }

    public partial class RectMask2D : UIBehaviour
    {
        [SerializeField] private Vector4 m_Padding;
        [SerializeField] private Vector2Int m_Softness;

        public Vector4 padding { get => m_Padding; set => m_Padding = value; }
        public Vector2Int softness { get => m_Softness; set => m_Softness = value; }
    }
}
