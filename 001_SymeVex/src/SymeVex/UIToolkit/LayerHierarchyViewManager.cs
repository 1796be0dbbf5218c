/*
 * Waits for UIManager to finish initializing, then opens the layer hierarchy window, gives it the
 * command handler, and rebuilds the window from the flattened layer tree each time the structure
 * manager reports a tree update.
 */
using System;
using SymeVex.Command;
using SymeVex.Layer;
using UniRx;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace SymeVex.UIToolkit
{
    public class LayerHierarchyViewManager : MonoBehaviour
    {
        public ViewContent Content = new ViewContent();
        public LayerHierarchyViewUIToolkit LayerHierarchyViewUIToolkit;
        [SerializeField] private LayerStructureManagerCommandHandler layerStructureManagerCommandHandler;

        async void Awake()
        {
            // Everything below, including the tree subscription, is set up only after this await
            // completes.
            await UIManager.instance.WaitForInitialize;
            
            var contentInfo = UIManager.instance.ShowWindow<LayerHierarchyViewUIToolkit>(
                "LayerHierarchy",
                new Vector2(50, 50),
                new Vector2(300, 600),
                "LayerHierarchy",
                false,
                true,
                false
            );

            contentInfo.Item1.isDefaultWindow = true;
            Content.window = contentInfo.Item1;
            LayerHierarchyViewUIToolkit = contentInfo.Item2;
            
            LayerHierarchyViewUIToolkit.CommandHandler = layerStructureManagerCommandHandler;

            // AddTo(this) disposes the subscription when this component's GameObject is destroyed.
            layerStructureManagerCommandHandler.LayerStructureManager.OnUpdateTree
                .Subscribe(_ =>
                {
                    var datas = layerStructureManagerCommandHandler.LayerStructureManager.FlattenedLayerTree;
                    LayerHierarchyViewUIToolkit.UpdateHierarchy(datas);
                })
                .AddTo(this);
        }

        public void CenterWindow()
        {
            // Depends on Content.window, which is assigned in Awake once the await completes.
            UIManager.instance.CenterWindow(Content.window);
        }
    }
}
