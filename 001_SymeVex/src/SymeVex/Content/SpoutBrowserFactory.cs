/*
 * Instantiates a SpoutBrowser window under the UI canvas, initializes it with the layer structure
 * manager as its layer list and with the shared SpoutBrowserManager, and registers it with that
 * manager.
 */
using SymeVex.Layer;
using UnityEngine;

namespace SymeVex.Content
{
    public class SpoutBrowserFactory : MonoBehaviour
    {
        [SerializeField]
        private GameObject spoutBrowserPrefab;
        [SerializeField]
        private Transform uiCanvasTrans;
        [SerializeField]
        private LayerStructureManager layerStructureManager;
        [SerializeField]
        private SpoutBrowserManager spoutBrowserManager;
        public SpoutBrowser CreateSpoutBrowser()
        {
            // Init runs before the browser is registered, so a listed browser is always
            // initialized.
            var spoutBrowser = Instantiate(spoutBrowserPrefab,uiCanvasTrans).GetComponent<SpoutBrowser>();
            spoutBrowser.Init(layerStructureManager,spoutBrowserManager);
            spoutBrowserManager.Add(spoutBrowser);
            return spoutBrowser;
        }

        //Don`t use when not use button onclick
        public void CreateSpoutBrowserFromButton()
        {
            // Parameterless wrapper for a button onClick; the created browser is discarded.
            CreateSpoutBrowser();
        }
    }
}
