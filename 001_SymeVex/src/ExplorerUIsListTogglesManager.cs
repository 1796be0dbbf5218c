/*
 * Builds one toggle per panel of the linked manager, labeled with the panel's name and placed in
 * one ToggleGroup; switching a toggle on shows its panel and switching it off hides it.
 * InitToggles destroys the old toggles first and leaves only the first panel visible.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ExplorerUIsListTogglesManager : MonoBehaviour
{
    [SerializeField] List<Toggle> toggleList = new List<Toggle>();
    [SerializeField] ExplorerUIsManager explorerUIsManager;

    [SerializeField] Transform contentTrans;
    [SerializeField] Toggle togglePrefab;
    [SerializeField] ToggleGroup toggleGroup;

    
    /// <summary>
    /// Expects at least one panel: with an empty explorerUIs, the access to index 0 below throws.
    /// </summary>
    public void InitToggles()
    { 
        ClearToggles();

        for (int i = 0; i < explorerUIsManager.explorerUIs.Count; i++)
        {

            GameObject targetObj = explorerUIsManager.explorerUIs[i];
            GameObject clonePrefab = Instantiate(togglePrefab, new Vector3(0, 0, 0), Quaternion.identity, contentTrans).gameObject;
            Toggle cloneToggle = clonePrefab.GetComponent<Toggle>();
            cloneToggle.name = targetObj.name;

            ToggleText toggleText = cloneToggle.GetComponent<ToggleText>();
            toggleText.Text.text = targetObj.name;

            cloneToggle.group = toggleGroup;
            // isOn is set before any listener is attached, so setup does not call OnToggleChanged.
            cloneToggle.isOn = i == 0;

            toggleList.Add(cloneToggle);
            targetObj.SetActive(false);
        }

        explorerUIsManager.explorerUIs[0].gameObject.SetActive(true);

        for (int i = 0; i < toggleList.Count; i++)
        {
            // The for-loop variable is shared across iterations, so a copy is captured; without
            // it, every listener would see the final value of i.
            int index = i;
            toggleList[i].onValueChanged.AddListener((bool value) => OnToggleChanged(value, index));
        }
    }


    void ClearToggles()
    {
        // ToArray iterates over a snapshot; Destroy is deferred until the end of the frame.
        foreach (Toggle toggle in toggleList.ToArray())
        {
            Destroy(toggle.gameObject);
        }
        // Without this, new toggles would be appended after stale entries and indexes would no
        // longer match explorerUIs.
        toggleList.Clear();
    }


    /// <summary>
    /// In the ToggleGroup, picking another toggle fires false for the old one and true for the new
    /// one, so one panel stays visible.
    /// </summary>
    void OnToggleChanged(bool b, int index)
    {
        if(b)
        {
            explorerUIsManager.explorerUIs[index].gameObject.SetActive(true);
        }
        else
        {
            explorerUIsManager.explorerUIs[index].gameObject.SetActive(false);
        }
    }
}
