/*
 * Holds one explorer's panel objects and its reload button, and forwards toggle rebuild requests
 * to its linked toggle manager.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ExplorerUIsManager : MonoBehaviour
{
    public List<GameObject> explorerUIs = new List<GameObject>();
    [SerializeField] ExplorerUIsListTogglesManager explorerUIsListTogglesManager;
    [SerializeField] public Button reloadButton;


    public void InitUIsListToggles()
    {
        explorerUIsListTogglesManager.InitToggles();
    }
}
