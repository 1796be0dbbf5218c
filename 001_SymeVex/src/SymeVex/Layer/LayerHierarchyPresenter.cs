/*
 * Passes each layer selected in the UI Toolkit hierarchy view to the property editor. The
 * subscription ends when this component's GameObject is destroyed.
 */
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;

namespace SymeVex.Layer
{
    public class LayerHierarchyPresenter : MonoBehaviour
    {
        [SerializeField]
        private LayerHierarchyViewManager layerHierarchyViewManager;
        [SerializeField] private LayerPropertyEditor layerPropertyEditor;
        
        void Start()
        {
            layerHierarchyViewManager.LayerHierarchyViewUIToolkit.OnLayerSelect.Subscribe(layer =>
            {
                layerPropertyEditor.SetLayer(layer); 
            }).AddTo(this);
        }
    }
}
