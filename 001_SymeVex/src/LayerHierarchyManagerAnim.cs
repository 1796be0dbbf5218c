using DG.Tweening;
using UnityEngine;

/// <summary>
/// Slides the panel in when the mouse is in the rightmost part of the screen and out otherwise.
/// </summary>
public class LayerHierarchyManagerAnim : MonoBehaviour
{
    private Vector3 mousePos;
    private Vector3 screenToWorldPointPosition;

    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        mousePos = Input.mousePosition;
        // Screen.width / 3 is integer division before scaling, so for a width of 1920 the
        // threshold is 640 * 2.5 = 1600.
        if(mousePos.x > Screen.width / 3 *2.5 )
        {            
            // A new tween starts every frame; each one restarts toward the same target.
            ComeOutAnim();
        }
        else
        { 
            GoOutAnim();
        }
    }

    private void ComeOutAnim()
    {
        transform.DOLocalMove(new Vector3(775f, 0, 0), 0.5f).SetEase(Ease.OutBack);
    }

    private void GoOutAnim()
    {
        transform.DOLocalMove(new Vector3(1100f, 0, 0), 0.5f).SetEase(Ease.OutBack);
    }
}
