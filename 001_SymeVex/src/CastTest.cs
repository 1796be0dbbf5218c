/*
 * Holds serialized base and derived node records so they show in the Inspector. Start does
 * nothing, so no conversion happens here.
 */
using JetBrains.Annotations;
using UnityEngine;

public class CastTest : MonoBehaviour
{
    [SerializeField] private PolymorphicNodeData polymorphicNodeData;
    [SerializeField] private AddNode rawAddNode = new AddNode();
    [SerializeField] private AddNode reAddNode;

    [SerializeField] private BPMNode rawBpmNode;
    [SerializeField] private BPMNode reBpmNode;
    // Start is called before the first frame update
    void Start()
    {
        
    }
}
