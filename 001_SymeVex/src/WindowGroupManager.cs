/*
 * Each frame sizes horizontalScrollView to the width of rectTransform and to the tallest child of
 * horizontalContent plus 55. For example, children 100 and 240 high give a height of 295, and no
 * children give 55.
 */
using UnityEngine;

public class WindowGroupManager : MonoBehaviour
{
    [SerializeField] private RectTransform rectTransform;
    [SerializeField] private RectTransform horizontalScrollView;
    [SerializeField] private Transform horizontalContent;
    [SerializeField] public Transform testContent;

    [SerializeField] public Transform dummyObjTest;
    

    void Update()
    {
        var a = 0f;
        foreach (Transform child in horizontalContent)
        {
             RectTransform rt = child.GetComponent<RectTransform>();
             a = rt.sizeDelta.y > a ? rt.sizeDelta.y : a;
             Debug.Log(a);
        }
        horizontalScrollView.sizeDelta = new Vector2(rectTransform.sizeDelta.x,a + 55);
    }
}
