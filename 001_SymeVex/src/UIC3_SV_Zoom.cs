/*
 * Zooms a scroll view's content with the mouse wheel, but only while the pointer is over this
 * object.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class UIC3_SV_Zoom : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    bool _mouseIsOver;
    public RectTransform contentRectTransform;

    // Update is called once per frame
    void Update()
    {
        if (_mouseIsOver)
        {
            if (Input.mouseScrollDelta.y != 0)
            {
                // A scroll delta of 1 adds 0.2 to every axis, so a scale of 1 becomes 1.2. No
                // limit is applied.
                contentRectTransform.localScale += Vector3.one * Input.mouseScrollDelta.y * 0.2f;
            }
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        _mouseIsOver = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _mouseIsOver = false;
    }
}
