/*
 * Holds the uGUI widgets that GlobalTempoPresenter reads and writes: the bpm text field, six
 * action buttons, and one toggle per beat index 0 to 3.
 */
using UnityEngine;
using SymeVex.ModularSystem;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Events;
using UniRx;

namespace SymeVex {
public class GlobalTempoView : MonoBehaviour {
    
    [SerializeField]
    public TMP_InputField bpmInputField;
    
    [SerializeField]
    public OreOreButton tapButton;
    [SerializeField]
    public OreOreButton minusButton;
    [SerializeField]
    public OreOreButton plusButton;
    [SerializeField]
    public OreOreButton halfButton;
    [SerializeField]
    public OreOreButton doubleButton;
    [SerializeField]
    public OreOreButton resyncButton;

    [SerializeField]
    public Toggle beat0Toggle;
    [SerializeField]
    public Toggle beat1Toggle;
    [SerializeField]
    public Toggle beat2Toggle;
    [SerializeField]
    public Toggle beat3Toggle;


}
}
