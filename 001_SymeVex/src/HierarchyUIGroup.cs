/*
 * Refreshes the layer group controller's dropdown each time this object becomes enabled.
 */
using SymeVex.Command;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HierarchyUIGroup : MonoBehaviour
{
    [SerializeField] private LayerGroupController layerGroupController;

    void OnEnable()
    {
        layerGroupController.InitDropdownFetch();
    }
}
