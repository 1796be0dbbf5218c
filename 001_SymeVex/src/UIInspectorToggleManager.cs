/*
 * Updates the caption whenever the toggle changes, showing "Add Mode" in black when it is on and
 * "Update Mode" in white when it is off. Only changes made after Start subscribes are reflected.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;


public class UIInspectorToggleManager : MonoBehaviour
{
    [SerializeField] private Toggle toggle;
    [SerializeField] private TMP_Text textTMP;
    void Start()
    {
        toggle.onValueChanged.AddListener((value) =>
        {
           OnValueChanged(value);
        });    
    }
    private void OnValueChanged(bool b)
    {
        if (b)
        {
            textTMP.text = "Add Mode";
            textTMP.color = new Color(0, 0, 0);
        }
        else
        {
            textTMP.text = "Update Mode";
            textTMP.color = new Color(1, 1, 1);
        }
    }
}
