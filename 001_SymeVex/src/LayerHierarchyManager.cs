/*
 * Keeps a dropdown of layer hierarchies in step with their panels, one panel per hierarchy, and
 * shows only the panel the dropdown selects. Start seeds the list with the fixed master entry.
 * InitLayerHierarchy and UpdateLayerHierarchy rebuild the dropdown options and the parallel
 * hierarchyUIGroups list from hierarchyUIs. They then park every panel, hidden, under
 * layerHierarchyManagerObj and activate one panel by index.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

[System.Serializable]
public class LayerHierarchyUI
{
    public string HierarchyName;
    public GameObject LayerHierarchyUIGroup;
}
public class LayerHierarchyManager : MonoBehaviour
{
    [SerializeField] private TMP_Dropdown dropdownTMP;

    [SerializeField] public List<GameObject> hierarchyUIObjList = new List<GameObject>();
    [SerializeField] public List<LayerHierarchyUI> hierarchyUIs = new List<LayerHierarchyUI>();
    private List<GameObject> hierarchyUIGroups = new List<GameObject>();
    [SerializeField] private LayerHierarchyUI masterHierarchyUI; // MasterCanvas固定UI

    [SerializeField] private GameObject layerHierarchyManagerObj;


    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {
        // hierarchyUIGroups is still empty here, so the SelectLayerHierarchy(0) below activates
        // nothing; panels become selectable only after a rebuild.
        hierarchyUIs.Add(masterHierarchyUI);
   
        dropdownTMP.options.Clear();
        dropdownTMP.options.Add(new TMP_Dropdown.OptionData { text = masterHierarchyUI.HierarchyName });
        dropdownTMP.RefreshShownValue();

        SelectLayerHierarchy(0);
    }

    public void InitLayerHierarchy()
    {
        hierarchyUIGroups.Clear();
        dropdownTMP.options.Clear();

        foreach (var hierarchyUI in hierarchyUIs)
        {
            // Entries whose panel object is named DummyHierarchyUIGroup get neither a dropdown
            // option nor a slot, so option and slot indices stay aligned: for [Master, Dummy, A]
            // the options are [Master, A] and index 1 shows A's panel.
            if (hierarchyUI.LayerHierarchyUIGroup.name == "DummyHierarchyUIGroup")
                continue;

            dropdownTMP.options.Add(new TMP_Dropdown.OptionData { text = hierarchyUI.HierarchyName });
            hierarchyUIGroups.Add(hierarchyUI.LayerHierarchyUIGroup);
        }

        dropdownTMP.RefreshShownValue();

        foreach (var hierarchyUI in hierarchyUIs)
        {
            // This loop covers dummy entries too; passing false keeps each panel's local position,
            // rotation and scale under the new parent.
            hierarchyUI.LayerHierarchyUIGroup.transform.SetParent(layerHierarchyManagerObj.transform, false);
            hierarchyUI.LayerHierarchyUIGroup.SetActive(false);
        }

        SelectLayerHierarchy(0);
    }

    public void UpdateLayerHierarchy(int value)
    {
        hierarchyUIGroups.Clear();
        dropdownTMP.options.Clear();

        foreach (var hierarchyUI in hierarchyUIs)
        {
            if (hierarchyUI.LayerHierarchyUIGroup.name == "DummyHierarchyUIGroup")
                continue;

            dropdownTMP.options.Add(new TMP_Dropdown.OptionData { text = hierarchyUI.HierarchyName });
            hierarchyUIGroups.Add(hierarchyUI.LayerHierarchyUIGroup);
        }

        dropdownTMP.RefreshShownValue();

        foreach (var hierarchyUI in hierarchyUIs)
        {
            hierarchyUI.LayerHierarchyUIGroup.transform.SetParent(layerHierarchyManagerObj.transform, false);
            hierarchyUI.LayerHierarchyUIGroup.SetActive(false);
        }

        SelectLayerHierarchy(value);
    }

    /// <summary>
    /// Activates the slot at value and hides the others; a negative or out-of-range value hides
    /// every panel.
    /// </summary>
    public void SelectLayerHierarchy(int value)
    {
        int count = hierarchyUIGroups.Count;

        for (int i = 0; i < count; i++)
        {
            if (i == value)
            {
                hierarchyUIGroups[i].SetActive(true);
            }
            else
            {
                hierarchyUIGroups[i].SetActive(false);
            }
        }
    }
}
