/*
 * Pans the node canvas when the mouse goes past four edge markers. Each frame Update turns the
 * mouse position into a world point and compares it with the left, right, up and down
 * RectTransforms. For every edge crossed, it passes an offset scaled by how far the mouse is past
 * that edge to UpdateNodeRectPos. UpdateNodeRectPos moves nodeProjectRect's local position only
 * while holdObj has at least one child.
 */
using UnityEngine;

namespace SymeVex.ModularSystem
{
public class EdgeManager : MonoBehaviour
{
    #region Inspectorでセットする

    #region EdgeRectTransforms

    [Header("EdgeRectTransforms")]
	[SerializeField] RectTransform left;
	[SerializeField] RectTransform right;
	[SerializeField] RectTransform up;
	[SerializeField] RectTransform down;

	#endregion

	[Space]
	[SerializeField] public RectTransform nodeProjectRect;

	[SerializeField] GameObject holdObj;
    #endregion

    /// <summary>
    /// Gain applied to the overshoot: each frame's offset is delta times the distance past the
    /// edge.
    /// </summary>
    private float delta = .5f;
	private float speed = 1f;

	private Vector3 mosuePosition;
	private Vector3 screenToWorldPointPosition;

	void Update()
	{
		if(nodeProjectRect == null)
		{
			return;
		}


		#region マウスの位置を受け取る

		mosuePosition = Input.mousePosition;

        #endregion

        #region マウスのポイントのWorldPosition
        screenToWorldPointPosition = Camera.main.ScreenToWorldPoint(mosuePosition);
		#endregion

		// Example: a mouse 2 units left of the left marker gives speed 2 and a +1 x shift this
		// frame, so the content moves right. Shifts are per frame and not scaled by frame time,
		// and both axes can shift in the same frame.
		if (screenToWorldPointPosition.x - left.transform.position.x < 0)
		{
			speed = Mathf.Abs(screenToWorldPointPosition.x - left.transform.position.x);

			UpdateNodeRectPos(new Vector3(delta * speed, 0, 0));
		}

		if (screenToWorldPointPosition.x - right.transform.position.x > 0)
		{
			speed = Mathf.Abs(screenToWorldPointPosition.x - right.transform.position.x);

			UpdateNodeRectPos(new Vector3(-delta * speed, 0, 0));
		}

		if (screenToWorldPointPosition.y - up.transform.position.y > 0)
		{
			speed = Mathf.Abs(screenToWorldPointPosition.y - up.transform.position.y);

			UpdateNodeRectPos(new Vector3(0, -delta * speed, 0));
		}

		if (screenToWorldPointPosition.y - down.transform.position.y < 0)
		{
			speed = Mathf.Abs(screenToWorldPointPosition.y - down.transform.position.y);

			UpdateNodeRectPos(new Vector3(0, delta * speed, 0));
		}

	}

	void UpdateNodeRectPos(Vector3 deltaVec3)
	{
		#region 最後にマウスを上に持ってきたnodeProjectの子にあるnodeを移動する

		if (holdObj.transform.childCount > 0)
        {
			Vector3 vec = nodeProjectRect.localPosition;
			vec += deltaVec3;
			nodeProjectRect.localPosition = vec;

        }
        #endregion
    }
}
}
