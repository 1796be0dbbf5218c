/*
 * Makes a UI window draggable, brings it and an optional ancestor to the front on press, dims its
 * background during a drag, and minimizes or restores it with DOTween. Start caches the background
 * color, looks up the canvas named UICanvas, and for layer and explorer windows stores the
 * grandparent as parentObj. Update records the scale every frame while the window is not
 * minimized, so ShowWindow can restore it.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class WindowController : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler, IPointerDownHandler
{
    /// <summary>
    /// ShowWindow always animates back to this position, not to where the window was before it was
    /// minimized.
    /// </summary>
    [SerializeField] private Vector2 defaultPos;

    [SerializeField] private Vector2 oldScale;

    [SerializeField] private bool isSelectOriginalCanvas = false;
    [SerializeField] private RectTransform dragRectTransform;

    [SerializeField] private Canvas originalCanvas;
    [SerializeField] private Canvas uiCanvas;

    [SerializeField] private Image backgroundImage;
    [SerializeField] private GameObject parentObj;

    private Color backgroundColor;

    [SerializeField] bool isLayer = false;
    [SerializeField] bool isLayerGroup = false;
    [SerializeField] bool isExplorerUI = false;

    private bool isMinimize = false;


    // Start is called before the first frame update
    void Start()
    {
        backgroundColor = backgroundImage.color;
        // This replaces any serialized value. If no object is named UICanvas, the GetComponent
        // call throws.
        uiCanvas =  GameObject.Find("UICanvas").GetComponent<Canvas>();

        if (isLayer || isLayerGroup)
        {
            // The grandparent is also raised on press and on show, so the whole group it contains
            // comes to the front.
            GameObject gameObject = transform.parent.gameObject.transform.parent.gameObject;
            parentObj = gameObject;
        }
        if (isExplorerUI)
        {
            GameObject gameObject = transform.parent.gameObject.transform.parent.gameObject;
            parentObj = gameObject;
        }
    }

    // Update is called once per frame
    void Update()
    {
        if(!isMinimize)
        {
            oldScale = dragRectTransform.localScale;
        }
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        // Color is a struct, so the cached copy is changed and assigned back. Only the alpha
        // changes, to 40% during the drag.
        backgroundColor.a = 0.4f;
        backgroundImage.color = backgroundColor;
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (isSelectOriginalCanvas) 
        {
            RectTransform originalRectTransform = originalCanvas.GetComponent<RectTransform>();
            originalRectTransform.sizeDelta = new Vector2(Screen.width,Screen.height);
            // The original canvas is resized to the screen on every drag event. With scaleFactor 1
            // and a canvas localScale.x of 0.01, the divisor is 1, so 10 px moves the window 10
            // units. At a localScale.x of 0.02, the same drag moves it 5 units.
            dragRectTransform.anchoredPosition += eventData.delta / (uiCanvas.scaleFactor * (originalRectTransform.localScale.x * 100));
        }
        else
        {
            // Dividing by scaleFactor turns screen pixels into canvas units. At scaleFactor 2, a
            // 10 px drag moves the window 5 units.
            dragRectTransform.anchoredPosition += eventData.delta / uiCanvas.scaleFactor;
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        backgroundColor.a = 1f;
        backgroundImage.color = backgroundColor;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // The last sibling is drawn on top of its siblings.
        dragRectTransform.SetAsLastSibling();
        if (parentObj != null)
        {
            parentObj.transform.SetAsLastSibling();
        }
    }

    private void MinimizeWindow()
    {
        isMinimize = true;
        oldScale = dragRectTransform.localScale;
        // The three tweens run together for 0.5 s. They need a CanvasGroup on dragRectTransform.
        dragRectTransform.GetComponent<CanvasGroup>().DOFade(0f,0.5f);
        dragRectTransform.DOScale(0f,0.5f);
        dragRectTransform.DOAnchorPos(new Vector2(1000f,-800),0.5f);
    }
    public void MinimizeWindowFromButton()
    {
        MinimizeWindow();
    }

    private void ShowWindow()
    {
        isMinimize = false;
        dragRectTransform.GetComponent<CanvasGroup>().DOFade(1f,.2f);
        if (isSelectOriginalCanvas)
        {
            // Only original-canvas windows get their recorded scale back, using the x value on
            // every axis. Other windows return to scale 1.
            dragRectTransform.DOScale(oldScale.x,.2f);
        }
        else
        {
            dragRectTransform.DOScale(1f,.2f);
        }
        dragRectTransform.DOAnchorPos(new Vector2(defaultPos.x,defaultPos.y),.2f);
        dragRectTransform.SetAsLastSibling();
        if (parentObj != null)
        {
            parentObj.transform.SetAsLastSibling();
        }
    }
    public void ShowWindowFromButton()
    {
        ShowWindow();
    }
}
