using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Only holds a root object reference. Start and Update are empty.
/// </summary>
public class ChangeLayerTest : MonoBehaviour
{
    [SerializeField] private GameObject rootObj;
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
