/*
 * In Start, asks the linked LayerGroupController to rebuild its dropdown of master layer names.
 */
using UnityEngine;

public class LayerGroupPropertyController : MonoBehaviour
{
    [SerializeField] private LayerGroupController layerGroupController;

    private void Awake()
    {
    }

    private void Start()
    {
        layerGroupController.InitDropdownFetch();
    }
}
