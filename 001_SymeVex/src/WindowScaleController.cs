/*
 * Dragging the handle scales the window uniformly. Horizontal movement adds
 * delta/(scaleFactor*250) and vertical movement subtracts delta/(scaleFactor*150). At scaleFactor
 * 1, a drag 25 px right adds 0.1 and a drag 15 px up removes 0.1. Shrinking is allowed only while
 * the axis scale is still at least its minimum, and the check comes before the step, so one step
 * can end below the minimum.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class WindowScaleController : MonoBehaviour, IDragHandler
{
    [SerializeField] Canvas uiCanvas;

    [SerializeField] RectTransform window;
    
    [SerializeField] float minScaleX;
    [SerializeField] float minScaleY;

    [SerializeField] float maxScaleX;
    [SerializeField] float maxScaleY;

    private bool isPointerEnter = false;

    // Start is called before the first frame update
    void Start()
    {
        // The canvas is looked up by name here, replacing any serialized reference. Its
        // scaleFactor divides every drag delta.
        uiCanvas =  GameObject.Find("UICanvas").GetComponent<Canvas>();

    }

    public void OnDrag(PointerEventData eventData)
    {
        if (eventData.delta.x < 0)
        {
            if(window.localScale.x >= minScaleX)
            {
                float xScale = eventData.delta.x / (uiCanvas.scaleFactor * 250);
                window.localScale = new Vector3(window.localScale.x + xScale, window.localScale.y + xScale, 1f);
            }
        }
        else
        {
                float xScale = eventData.delta.x / (uiCanvas.scaleFactor * 250);
                window.localScale = new Vector3(window.localScale.x + xScale, window.localScale.y + xScale, 1f);
        }
        
        if (eventData.delta.y > 0)
        {
            if(window.localScale.y >= minScaleY)
            {
                float yScale = eventData.delta.y / (uiCanvas.scaleFactor * 150);
                window.localScale = new Vector3(window.localScale.x - yScale, window.localScale.y - yScale, 1f);
            }
            
        }
        else
        {
                float yScale = eventData.delta.y / (uiCanvas.scaleFactor * 150);
                window.localScale = new Vector3(window.localScale.x - yScale, window.localScale.y - yScale, 1f);
            
        }
    }
}
