/*
 * Lets a UI element be dragged by placing it, on each drag event, at the pointer position minus a
 * fixed offset taken from the screen center.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class ExplorerUIPosController : MonoBehaviour, IDragHandler
{
    [SerializeField] Camera uiCamera;

    Vector2 rootPos = new Vector2();
    void Start()
    {
        //Changeable
        rootPos = new Vector3(Screen.width / 2f + 80f, Screen.height / 2f + 15f);


        uiCamera = GameObject.Find("UI Camera").GetComponent<Camera>();
    }


    public void OnDrag(PointerEventData eventData)
    {
        // On a 1920×1080 screen, rootPos is (1040, 555), so a pointer at (1040, 555) puts the
        // element at local position (0, 0).
        this.transform.localPosition = eventData.position - rootPos;
    }
}
