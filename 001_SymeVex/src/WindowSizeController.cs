/*
 * Resizes a UI window while a handle is dragged. Each drag step changes the size by twice the
 * pointer movement and the position by the movement itself, both divided by the canvas scale
 * factor to turn screen pixels into canvas units.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class WindowSizeController : MonoBehaviour, IDragHandler
{
    [SerializeField] Canvas uiCanvas;
    [SerializeField] RectTransform window;
    [SerializeField] float minWidth;
    [SerializeField] float minHeigth;
    [SerializeField] bool canResizeWidth;
    [SerializeField] bool canResizeHeigth;
    bool isPointerEnter;
    // Start is called before the first frame update
    void Start()
    {
        // Replaces any Inspector value with the canvas on the object named "UICanvas"; every scale
        // conversion uses this canvas.
        uiCanvas = GameObject.Find("UICanvas").GetComponent<Canvas>();
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (canResizeWidth)
        {
            // Dragging left shrinks the width and is allowed only while the width is still at
            // least minWidth. Dragging right always grows it.
            if (eventData.delta.x < 0)
            {
                if (window.sizeDelta.x >= minWidth)
                {
                    // Example: delta.x of -6 with scale factor 2 changes width by -6 and x by -3.
                    window.sizeDelta += new Vector2(eventData.delta.x * 2, 0) / uiCanvas.scaleFactor;
                    Vector3 localPosition = window.localPosition;
                    localPosition.x += eventData.delta.x / uiCanvas.scaleFactor;
                    window.localPosition = localPosition;
                }
            }
            else
            {
                window.sizeDelta += new Vector2(eventData.delta.x * 2, 0) / uiCanvas.scaleFactor;
                Vector3 localPosition = window.localPosition;
                localPosition.x += eventData.delta.x / uiCanvas.scaleFactor;
                window.localPosition = localPosition;
            }
        }
        if (canResizeHeigth)
        {
            // The sign flips vertically: dragging up (positive delta.y) shrinks the height and is
            // limited by minHeigth, while dragging down grows it.
            if (eventData.delta.y > 0)
            {
                if (window.sizeDelta.y >= minHeigth)
                {
                    window.sizeDelta += new Vector2(0, -eventData.delta.y * 2) / uiCanvas.scaleFactor;
                    Vector3 localPosition = window.localPosition;
                    localPosition.y += eventData.delta.y / uiCanvas.scaleFactor;
                    window.localPosition = localPosition;
                }
            }
            else
            {
                window.sizeDelta += new Vector2(0, -eventData.delta.y * 2) / uiCanvas.scaleFactor;
                Vector3 localPosition = window.localPosition;
                localPosition.y += eventData.delta.y / uiCanvas.scaleFactor;
                window.localPosition = localPosition;
            }
        }


    }
}
