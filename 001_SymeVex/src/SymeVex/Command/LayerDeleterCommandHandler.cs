/*
 * Waits until the hierarchy view manager exposes its UI Toolkit view, then sends each delete
 * request raised by that view to the LayerDeleter. The subscription ends with this component
 * through AddTo(this).
 */
using Cysharp.Threading.Tasks;
using SymeVex.Layer;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;

namespace SymeVex.Command
{
    /// <summary>
    /// LayerDeleterを管理するためのコマンドハンドラ
    /// </summary>
    public class LayerDeleterCommandHandler : MonoBehaviour
    {
        [SerializeField] private LayerDeleter LayerDeleter;
        [SerializeField] private LayerHierarchyViewManager layerHierarchyViewManager;
        
        async void Start()
        {
            // UniTask polls this condition each frame until the view exists. Subscribing any
            // earlier would dereference a null view.
            await UniTask.WaitUntil(() => layerHierarchyViewManager.LayerHierarchyViewUIToolkit != null);
            
            layerHierarchyViewManager.LayerHierarchyViewUIToolkit.OnLayerDeleteRequest.Subscribe((LayerAbstract layerAbstract) =>
            {
                DeleteLayer(layerAbstract);
            }).AddTo(this);
        }

        
        public void DeleteLayer(LayerAbstract targetLayer)
        {
            LayerDeleter.DeleteLayer(targetLayer);
        }
    }
}
