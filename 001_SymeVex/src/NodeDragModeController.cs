/*
 * Stops a node from being dragged, and the node view from scrolling, while the pointer is over
 * this graphic or pressing it. Start climbs the parents to find the owning UIC3_Node when none is
 * assigned, then fetches the NodesViewManager. The four pointer handlers update isOn and isDown,
 * then write the same pair of flags to the node and the view.
 */
using RendaRo;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Graphicクラスにアタッチして、UIC3_Nodeのドラッグ状態を管理する
/// </summary>
public class NodeDragModeController : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,IPointerDownHandler,
	IPointerUpHandler
{
	[SerializeField] private UIC3_Node uic3Node;

	[SerializeField] private bool isOn;
	[SerializeField] private bool isDown;

	private NodesViewManager nodesViewManager;

	private Transform ancestor;
	
	
	void Start()
	{
		ancestor = transform;

		// Climbs parents until a UIC3_Node is found. With none above, ancestor becomes null at the
		// root and this throws.
		while (uic3Node == null)
		{
			ancestor = ancestor.parent;
			
			if(ancestor.TryGetComponent<UIC3_Node>(out var uic3Node))
			{
				this.uic3Node = uic3Node;
			}
		}

		nodesViewManager = GlobalReferenceManager.Instance.NodesViewManager;
	}

	void Update()
	{
		
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		// isOn is set just before the check, so entering always disables both.
		isOn = true;

		if (isOn)
		{
			uic3Node.EnableDrag = false;
			nodesViewManager.canScroll = false;
		}
		else if (isDown)
		{
			uic3Node.EnableDrag = false;
			nodesViewManager.canScroll = false;
		}
		else
		{
			uic3Node.EnableDrag = true;
			nodesViewManager.canScroll = true;
		}
	}

	public void OnPointerExit(PointerEventData eventData)
    {
		// With isOn now false, dragging and scrolling come back only if the pointer is not still
		// pressed.
		isOn = false;

		if (isOn)
        {
			uic3Node.EnableDrag = false;
			nodesViewManager.canScroll = false;
		}
		else if (isDown)
		{
			uic3Node.EnableDrag = false;
			nodesViewManager.canScroll = false;
		}
		else
		{
			uic3Node.EnableDrag = true;
			nodesViewManager.canScroll = true;
		}
    }

	public void OnPointerDown(PointerEventData eventData)
    {
		isDown = true;

		if (isOn)
        {
			uic3Node.EnableDrag = false;
			nodesViewManager.canScroll = false;
		}
		else if (isDown)
		{
			uic3Node.EnableDrag = false;
			nodesViewManager.canScroll = false;
		}
		else
		{
			uic3Node.EnableDrag = true;
			nodesViewManager.canScroll = true;
		}
	}

	public void OnPointerUp(PointerEventData eventData)
    {
		// Releasing re-enables both only if the pointer has already left; if it is released while
		// still over the graphic, both stay disabled.
		isDown = false;

		if (isOn)
        {
			uic3Node.EnableDrag = false;
			nodesViewManager.canScroll = false;
		}
		else if (isDown)
		{
			uic3Node.EnableDrag = false;
			nodesViewManager.canScroll = false;
		}
		else
		{
			uic3Node.EnableDrag = true;
			nodesViewManager.canScroll = true;
		}
	}
}
