/*
 * Handles zooming and panning of the node editor view. Pointer enter and exit set isOnImage; while
 * it is set and canScroll allows, Update turns the mouse wheel into scale steps on
 * nodeProjectRect. Dragging with Left Control or the middle button pans the rect. Holding Left
 * Shift shows extensionsObj, and pointerObj is hidden while a pan press is held.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class NodesViewManager : MonoBehaviour, IPointerEnterHandler ,IPointerExitHandler , IDragHandler , IEndDragHandler  , IPointerUpHandler, IPointerDownHandler
{
    #region SerializeField
    [SerializeField] private Canvas uiCanvas;
    [SerializeField] public RectTransform nodeProjectRect;
    [SerializeField] private GameObject pointerObj;
    [SerializeField] private GameObject extensionsObj;
    #endregion

    private RectTransform rectTransform;
    public bool canScroll = true;

    private bool isOnImage = false;
    public bool IsOnImage { get{ return isOnImage; }}

    void Start()
    {
        rectTransform = GetComponent<RectTransform>();
    }

    void Update()
    {
        // Without a target rect nothing runs, including the Left Shift check.
        if(nodeProjectRect == null) return;

        if(Input.GetKey(KeyCode.LeftShift))
            extensionsObj.SetActive(true);
        else
            extensionsObj.SetActive(false);

        if (isOnImage)
        {
            if(!canScroll) return;

            float mouseWheelDelta = Input.mouseScrollDelta.y;
            Vector3 scale = nodeProjectRect.localScale;

            // Only the sign of the wheel delta matters: in any frame with upward scroll x and y
            // grow by 0.05, and with downward scroll they shrink by 0.05; z is unchanged.
            Vector3 scaleDelta = new Vector3(0.05f, 0.05f, 0);

            Vector3 mousePosition = Input.mousePosition;

            Vector2 localPoint;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                rectTransform,
                mousePosition,
                Camera.main,
                out localPoint
            );

            Vector3 minScale = new Vector3(0.3f, 0.3f, 0.3f);
            Vector3 maxScale = new Vector3(5f, 5f, 0.3f);

            if (mouseWheelDelta > 0)
            {
                if (scale.x > minScale.x - 0.001f)
                {
                    nodeProjectRect.localScale = scale + scaleDelta;
                }
            }
            else if (mouseWheelDelta < 0)
            {
                if (scale.x < maxScale.x + 0.001f)
                {
                    nodeProjectRect.localScale = scale - scaleDelta;
                }
            }

            // Out-of-range results snap to the limit, z included: from 4.98, scrolling up gives
            // 5.03, which is above 5.001, so the scale becomes (5, 5, 0.3).
            if (nodeProjectRect.localScale.x < minScale.x - 0.001f)
            {
                nodeProjectRect.localScale = minScale;
            }

            if (nodeProjectRect.localScale.x > maxScale.x + 0.001f)
            {
                nodeProjectRect.localScale = maxScale;
            }
        }
        else
        {
            return;
        }

    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        isOnImage = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        isOnImage = false;
    }

    
    public void OnDrag(PointerEventData eventData)
    {
        if(nodeProjectRect == null) return;

        if (Input.GetKey(KeyCode.LeftControl) || Input.GetMouseButton(2))
        {
            // Dividing by the canvas scale factor turns the screen-pixel delta into canvas units:
            // with scaleFactor 2, a 10 pixel drag moves the rect 5 units.
            nodeProjectRect.anchoredPosition += eventData.delta / uiCanvas.scaleFactor;
            Debug.Log("Control");
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // pointerObj stays visible for ordinary presses and is hidden only when the press starts a
        // pan; releasing any press shows it again.
        pointerObj.SetActive(true);
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetMouseButton(2))
        {
            pointerObj.SetActive(false);
        }
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        pointerObj.SetActive(true);
    }

    
}
