/*
 * Keeps a lazily created singleton that exposes the master output camera and one ILayerAPI per
 * layer. On Awake it caches both. It then rebuilds the list each time the layer structure manager
 * reports a tree update.
 */
using UnityEngine;
using System.Collections.Generic;
using UniRx;
using SymeVex.Layer;

public class LayerAPIProvider : MonoBehaviour
{
    private static LayerAPIProvider instance;
    
    private ILayerList layerList;

    [SerializeField] private Camera masterOutputCamera;

    private List<ILayerAPI> layerAPIList = new List<ILayerAPI>();

    /// <summary>
    /// Callers get the live list itself, so a reference kept across a tree update sees it cleared
    /// and refilled in place.
    /// </summary>
    public List<ILayerAPI> LayerAPIList
    {
        get { return layerAPIList; }

    }
    public Camera MasterOutputCamera
    {
        get { return masterOutputCamera; }
    }

    private LayerAPIProvider() { }

    public static LayerAPIProvider Instance
    {
        get
        {
            if (instance == null)
            {
                var singletonObject = new GameObject("LayerAPIProvider");
                // AddComponent runs Awake at once, so the returned instance has already gathered
                // the camera and layer list.
                instance = singletonObject.AddComponent<LayerAPIProvider>();
            }

            return instance;
        }
    }


    void Awake()
    {
        Init();
    }

    private void Init()
    {
        var masterOutput = FindObjectOfType<MasterOutput>();
        masterOutputCamera = masterOutput.MasterCamera;

        var layerStructureManager = FindObjectOfType<LayerStructureManager>();
        layerList = layerStructureManager.GetComponent<ILayerList>();
        // AddTo(this) disposes this subscription when the component is destroyed.
        layerStructureManager.OnUpdateTree.Subscribe(_ =>
        {
            UpdateLayerAPIColleciton();
        }).AddTo(this);

        // Fills the list now instead of waiting for the next tree update.
        UpdateLayerAPIColleciton();
    }

    private void UpdateLayerAPIColleciton()
    {
        layerAPIList.Clear();

        foreach (var layer in layerList.GetLayerList())
        {
            // A layer with no ILayerAPI component adds a null entry, which keeps positions aligned
            // with GetLayerList.
            var layerAPI = layer.GetComponent<ILayerAPI>();
            layerAPIList.Add(layerAPI);
        }
    }

}
