/*
 * Shows one chart at a time. OpenChart hides every listed chart, then activates the one it is
 * given.
 */
using RendaRo;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class UIC3_MultipleChartsManager : MonoBehaviour
{
    public List<GameObject> chartsList;
  
    public void OpenChart(GameObject chart)
    {
        foreach (GameObject c in chartsList)
        {
            c.SetActive(false);
        }

        chart.SetActive(true);
    }

}
