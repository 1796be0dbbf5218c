/*
 * Reorders top-level layers from the layer list buttons. The first content child whose Toggle is
 * on is located by position, and MasterCanvasManager moves that layer up or down. The matching
 * toggle is then shifted one sibling place in the same direction so the list keeps the same order.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MoveLayerButtonManager : MonoBehaviour
{
    [SerializeField] private GameObject content;
    [SerializeField] private MasterCanvasManager masterCanvasManager;

    [Header("動かすやつとか")]
    [SerializeField] private List<Toggle> toggleList = new List<Toggle>();

    public void UpLayerFromButton()
    {
        int i = 0;
        foreach(Transform childTrans in content.gameObject.transform)
        {
            if(childTrans.gameObject.GetComponent<Toggle>().isOn)
            {
                masterCanvasManager.UpLayer(i);
                UpLayerToggleUI(i);
                return;
            }

            i++;
        }
    }

    public void DownLayerFromButton()
    {
        int i = 0;
        foreach(Transform childTrans in content.gameObject.transform)
        {
            if(childTrans.gameObject.GetComponent<Toggle>().isOn)
            {
                masterCanvasManager.DownLayer(i);
                DownLayerToggleUI(i);
                return;
            }

            i++;
        }
    }

    private void UpLayerToggleUI(int value)
    {
        // Rebuilding toggleList from the live children makes toggleList[value] the child at
        // position value, so currentIndex starts equal to value and Up moves it one place toward
        // the end.
        GetAllChild();

        Transform targetTrans = toggleList[value].transform;
        int currentIndex = targetTrans.GetSiblingIndex();
        if(currentIndex <= toggleList.Count)
            targetTrans.SetSiblingIndex(currentIndex + 1);
    }

    private void DownLayerToggleUI(int value)
    {
        GetAllChild();

        Transform targetTrans = toggleList[value].transform;
        int currentIndex = targetTrans.GetSiblingIndex();
        // At position 0 the toggle is already first, so Down leaves it there.
        if(currentIndex != 0)
            targetTrans.SetSiblingIndex(currentIndex - 1);
    }

    private void GetAllChild()
    {
        toggleList.Clear();

        foreach (Transform childTrans in content.transform)
        {
            GameObject childObj = childTrans.gameObject;
            toggleList.Add(childObj.GetComponent<Toggle>());
        }
    }


}
