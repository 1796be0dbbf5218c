/*
 * Each frame fits targetRectTransform to the largest 16:9 box that fits inside rectTransform with
 * a 10-unit inset. Update shrinks the source size, AdjustmentRatio picks a width-based or
 * height-based box, and the two helpers scale one side by 9/16 or 16/9.
 */
using UnityEngine;

public class AspectRatioController : MonoBehaviour
{
    [SerializeField] private RectTransform rectTransform;
    [SerializeField] private RectTransform targetRectTransform;

    private Vector2 innerSize;
    private float x,y;

    // Update is called once per frame
    void Update()
    {
        x = rectTransform.sizeDelta.x - 10;
        y = rectTransform.sizeDelta.y - 10;
        innerSize = new Vector2(x,y);
        targetRectTransform.sizeDelta = AdjustmentRatio(innerSize);
    }

    private Vector2 AdjustmentRatio(Vector2 size)
    {
        
        Vector2 ratioSize = CreateRatioFromX(size.x);
        // This builds the box from the height, so for 800x450 it gives 800x450.
        Vector2 ratioSizeFromY = CreateRatioFromY(size.y);
        // The box is checked against the full rectTransform size, not the inset size. For example,
        // 1000x300 gives an inner 990x290. The width-based box is 990x556.875, and the retry at
        // 980 is 980x551.25. Both are too tall, so the height-based box of about 515.6x290 is
        // returned.
        if (ratioSize.x > rectTransform.sizeDelta.x || ratioSize.y > rectTransform.sizeDelta.y)
        {
            ratioSize = CreateRatioFromX(size.x - 10);
            if (ratioSize.x > rectTransform.sizeDelta.x || ratioSize.y > rectTransform.sizeDelta.y)
            {
                return ratioSizeFromY;
            }
        }
        
        if (ratioSizeFromY.x > rectTransform.sizeDelta.x || ratioSizeFromY.y > rectTransform.sizeDelta.y)
        {
            ratioSizeFromY = CreateRatioFromX(size.y - 10);
            if (ratioSizeFromY.x > rectTransform.sizeDelta.x || ratioSizeFromY.y > rectTransform.sizeDelta.y)
            {
                return ratioSize;
            }
            return ratioSize;
        }
        return ratioSize;
    }

    private Vector2 CreateRatioFromX(float xSize)
    {
        return new Vector2(xSize,xSize / 16 * 9);
    }

    private Vector2 CreateRatioFromY(float ySize)
    {
        return new Vector2(ySize / 9 * 16,ySize);
    }
}
