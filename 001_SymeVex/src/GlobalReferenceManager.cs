/*
 * Lazily created singleton that exposes the scene's NodesViewManager. When nothing is cached,
 * Instance adds a new GameObject with this component. Awake, which Unity runs during AddComponent,
 * fills the reference from the object named NodesMask and replaces any serialized value.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class GlobalReferenceManager : MonoBehaviour
{
    [SerializeField] private NodesViewManager nodesViewManager;
    public NodesViewManager NodesViewManager => nodesViewManager;

    private static GlobalReferenceManager mInstance;
    private GlobalReferenceManager() { }

    public static GlobalReferenceManager Instance
    {
        get
        {
            if (mInstance == null)
            {
                var go = new GameObject("GlobalReferenceManager");
                mInstance = go.AddComponent<GlobalReferenceManager>();
            }

            return mInstance;
        }
    }
    
    void Awake()
    {
        nodesViewManager = GameObject.Find("NodesMask").GetComponent<NodesViewManager>();
    }
}
