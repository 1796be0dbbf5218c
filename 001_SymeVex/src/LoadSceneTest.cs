/*
 * On start, creates an empty scene, spawns the prefab into it, and then makes the named main scene
 * active again.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

public class LoadSceneTest : MonoBehaviour
{
    [SerializeField] private GameObject prefabObj;

    [SerializeField]
    private List<GameObject> objs = new List<GameObject>();
    
    private async void Start()
    {
        CreateCustomScene();
    }
    
    private void CreateCustomScene()
    {
        // The GUID suffix gives each call a different scene name, so repeated calls do not clash.
        var newScene = SceneManager.CreateScene("CustomScene" + Guid.NewGuid());
        // Instantiate places objects in the active scene, so this must come first. Switching back
        // needs a loaded scene named "MainScene".
        SceneManager.SetActiveScene(newScene);
        Instantiate(prefabObj);
        SceneManager.SetActiveScene(SceneManager.GetSceneByName("MainScene"));
    }

    // Update is called once per frame
    void Update()
    {

    }
}
