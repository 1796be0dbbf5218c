using RendaRo;
using UnityEngine;

/// <summary>
/// Class that makes the manager update all the Wires.
/// 
/// Clase que hace que el manager actualice todos los Wires.
/// </summary>
public class ConstantUpdateLines : MonoBehaviour
{
    public UIC3_Manager uicManager;

    private void Awake()
    {
        // Replaces any manager set in the Inspector with the nearest parent one.
        uicManager = GetComponentInParent<UIC3_Manager>();
    }

    // Update is called once per frame
    void Update()
    {
        // Every wire is redrawn each frame, whether or not anything moved.
        foreach (UIC3_Connection conns in uicManager.ConnectionsList)
        {
            conns.UpdateLine();
        }
    }
}
