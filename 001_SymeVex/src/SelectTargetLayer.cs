/*
 * Fills a dropdown with "none" followed by the names of tagged Toggle objects, and keeps the
 * chosen Toggle in targetToggle. isPointerOn tracks whether the pointer is over this element. The
 * list is rebuilt at Start and each time the pointer enters, so dropdown indices stay aligned with
 * layerSelectToggles.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class SelectTargetLayer : MonoBehaviour, IPointerExitHandler, IPointerEnterHandler
{
    [SerializeField] TMP_Dropdown dropdownTMP;
    public TMP_Dropdown DropdownTMP
    {
        get { return dropdownTMP; }
    }


    [SerializeField] List<Toggle> layerSelectToggles;
    public List<Toggle> LayerSelectToggles
    {
        get { return layerSelectToggles; }
    }

    public Toggle targetToggle;
    public bool isPointerOn = false;

    void Start()
    {
        InitLayerSelectToggles();

        dropdownTMP.onValueChanged.AddListener((int value) => OnDropdownValueChanged(value));
    }


    void InitLayerSelectToggles()
    {
        layerSelectToggles.Clear();

        // FindGameObjectsWithTag returns only active objects, so inactive tagged toggles are left
        // out; objects without a Toggle are skipped.
        GameObject[] taggedObjs = GameObject.FindGameObjectsWithTag("LayerSelectToggle");

        foreach (var item in taggedObjs)
        {
            if (item.TryGetComponent<Toggle>(out Toggle targetToggle))
            {
                layerSelectToggles.Add(targetToggle);
            }
        }

        dropdownTMP.options.Clear();
        // Index 0 is reserved for "none", so dropdown index v maps to layerSelectToggles[v - 1].
        dropdownTMP.options.Add(new TMP_Dropdown.OptionData { text = "none" });

        foreach (Toggle toggle in layerSelectToggles)
        {
            dropdownTMP.options.Add(new TMP_Dropdown.OptionData { text = toggle.name });
        }
    }


    void OnDropdownValueChanged(int value)
    {
        //none
        if (value == 0)
        {
            targetToggle = null;
            return;
        }

        // For example, value 2 selects the second entry of layerSelectToggles.
        targetToggle = layerSelectToggles[value - 1];
    }


    public void OnPointerEnter(PointerEventData eventData)
    {
        // This rebuilds the options but does not reset the dropdown value or targetToggle, which
        // keep their previous values.
        InitLayerSelectToggles();
        isPointerOn = true;
    }


    public void OnPointerExit(PointerEventData eventData)
    {
        isPointerOn = false;
    }
}
