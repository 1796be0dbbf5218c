using SymeVex;
using UnityEngine;

/// <summary>
/// Empty component.
/// </summary>
public class SetupNodeConnections : MonoBehaviour
{
    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }
}
