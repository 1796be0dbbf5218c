/*
 * Brings this canvas to the front when it is pressed or dragged: every canvas in the list is set
 * to sorting order 0 and this one to 1.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// エクスプローラーUIやプロパティパネルとのシェア
/// 
/// </summary>
public class CanvasLayerController : MonoBehaviour, IPointerDownHandler, IBeginDragHandler
{
    [SerializeField] private List<Canvas> otherUICanvasList = new List<Canvas>();

    public void OnBeginDrag(PointerEventData eventData)
    {
        foreach (var item in otherUICanvasList)
        {
            item.sortingOrder = 0;
        }

        // This is set after the loop, so this canvas ends on 1 even if it is also in the list.
        this.gameObject.GetComponent<Canvas>().sortingOrder = 1;
    }

    // Unityで用意されているcanvasを、触ったときに一番手前に表示させるメソッド
    public void OnPointerDown(PointerEventData eventData)
    {
        foreach (var item in otherUICanvasList)
        {
            item.sortingOrder = 0;
        }
        
        this.gameObject.GetComponent<Canvas>().sortingOrder = 1;
    }

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
