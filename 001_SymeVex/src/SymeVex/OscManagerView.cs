/*
 * Holds the OSC input and output controls and keeps the output IP field in step with the address
 * dropdown.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UniRx;

namespace SymeVex
{
    public class OSCManagerView : MonoBehaviour
    {
        [SerializeField] public Toggle oscInputToggle;
        [SerializeField] public TMP_InputField oscInputPortInputField;
        [SerializeField] public Toggle oscOutputToggle;
        [SerializeField] public TMP_Dropdown oscOutputIPAddressDropdown;
        [SerializeField] public TMP_InputField oscOutputIPAddressInputField;
        [SerializeField] public TMP_InputField oscOutputPortInputField;
        
        void Start()
        {
            oscOutputIPAddressDropdown.onValueChanged.AsObservable().Subscribe(value =>
            {
                if (value == 0)
                {
                    oscOutputIPAddressInputField.text = "127.0.0.1";
                    oscOutputIPAddressInputField.interactable = false;
                }
                else
                {
                    oscOutputIPAddressInputField.text = "127.0.0.1";
                    oscOutputIPAddressInputField.interactable = true;
                }
                
            }).AddTo(this);
            // This is set after subscribing, so if it changes the value, the listener runs and
            // unlocks the field.
            oscOutputIPAddressDropdown.value = 1;//デフォルトはカスタム
        }
    }
}
