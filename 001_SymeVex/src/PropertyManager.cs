/*
 * Keeps a dropdown of layer names in step with per-layer property panels and shows only the panel
 * the dropdown selects. InitProperty and UpdateProperty both rebuild the options from propertyUIs
 * and move every panel, hidden, under PropertyManagerObj. InitProperty then selects index 0, and
 * UpdateProperty selects the given index.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

[System.Serializable]
public class PropertyUI
{
    public string LayerName;
    public GameObject PropertyUIGroup;
}
public class PropertyManager : MonoBehaviour
{
    [SerializeField] private TMP_Dropdown dropdownTMP;

    [SerializeField] public List<GameObject> layerUIObjList = new List<GameObject>();
    [SerializeField] public List<PropertyUI> propertyUIs = new List<PropertyUI>();
    [SerializeField] private LayerUIsManager layerUIsManager;

    [SerializeField] private GameObject PropertyManagerObj;

    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {
        
    }
    
    public void InitProperty()
    {
        dropdownTMP.options.Clear();

        // Every entry gets an option, so dropdown index i is propertyUIs[i] with no remapping.
        foreach (var layerUI in propertyUIs)
        {
            dropdownTMP.options.Add(new TMP_Dropdown.OptionData { text = layerUI.LayerName });
        }

        dropdownTMP.RefreshShownValue();

        foreach (var layerUI in propertyUIs)
        {
            // Passing false keeps the panel's local position, rotation and scale under the new
            // parent.
            layerUI.PropertyUIGroup.transform.SetParent(PropertyManagerObj.transform, false);
            layerUI.PropertyUIGroup.SetActive(false);
        }

        SelectProperty(0);
    }

    public void UpdateProperty(int value)
    {
        dropdownTMP.options.Clear();

        foreach (var layerUI in propertyUIs)
        {
            dropdownTMP.options.Add(new TMP_Dropdown.OptionData { text = layerUI.LayerName });
        }

        dropdownTMP.RefreshShownValue();

        foreach (var layerUI in propertyUIs)
        {
            layerUI.PropertyUIGroup.transform.SetParent(PropertyManagerObj.transform, false);
            layerUI.PropertyUIGroup.SetActive(false);
        }

        SelectProperty(value);
    }

    /// <summary>
    /// Shows propertyUIs[value] and hides the rest; a negative or out-of-range value leaves every
    /// panel hidden.
    /// </summary>
    public void SelectProperty(int value)
    {
        int count = propertyUIs.Count;

        for (int i = 0; i < count; i++)
        {
            if (i == value)
            {
                propertyUIs[i].PropertyUIGroup.SetActive(true);
            }
            else
            {
                propertyUIs[i].PropertyUIGroup.SetActive(false);
            }
        }
    }
}
