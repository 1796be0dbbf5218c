/*
 * Lets a ScrollRect be dragged with the middle mouse button or with two or more fingers. The
 * middle button is relabelled as left before the event reaches the base ScrollRect, which only
 * drags with the left button. With several touches, the event position is replaced by the average
 * touch position. Left-button drags with fewer than two touches are never passed to the base
 * class, so they do not scroll.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class CustomScrollRect : ScrollRect
{
    /// <summary>
    /// Caps how many touches are averaged.
    /// </summary>
    int maximumTouchCount = 2;

    public Vector2 MultiTouchPosition
    {
        get
        {
            // Averages at most the first two touches. For example, touches at (0,0) and (100,50)
            // give (50,25).
            var position = Vector2.zero;
            for (int i = 0; i < Input.touchCount && i < maximumTouchCount; ++i)
            {
                position += Input.touches[i].position;
            }
            position /= ((Input.touchCount <= maximumTouchCount) ? Input.touchCount : maximumTouchCount);
            return position;
        }
    }

    public override void OnBeginDrag(PointerEventData eventData)
    {
        // The same event can reach the base class twice if it is a middle-button drag while two or
        // more touches are active.
        if (eventData.button == PointerEventData.InputButton.Middle)
        {
            eventData.button = PointerEventData.InputButton.Left;
            base.OnBeginDrag(eventData);
        }

        if (Input.touchCount >= maximumTouchCount)
        {
            eventData.position = MultiTouchPosition;
            base.OnBeginDrag(eventData);
        }
    }

    public override void OnEndDrag(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Middle)
        {
            eventData.button = PointerEventData.InputButton.Left;
            base.OnEndDrag(eventData);
        }

        if (Input.touchCount >= maximumTouchCount)
        {
            eventData.position = MultiTouchPosition;
            base.OnEndDrag(eventData);
        }
    }

    public override void OnDrag(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Middle)
        {
            eventData.button = PointerEventData.InputButton.Left;
            base.OnDrag(eventData);
        }

        if (Input.touchCount >= maximumTouchCount)
        {
            eventData.position = MultiTouchPosition;
            base.OnDrag(eventData);
        }
    }
}
