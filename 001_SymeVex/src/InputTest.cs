/*
 * Subscribes in Start to the TextMeshPro field's text changes and logs each new value after a
 * fixed prefix.
 */
using TMPro;
using UnityEngine;

public class InputTest : MonoBehaviour
{
    [SerializeField] private TMP_InputField inputFieldTMP;

    private void Start()
    {
        inputFieldTMP.onValueChanged.AddListener(value =>
        {
            DebugTest(value);
        });
    }
    
    private void DebugTest(string str)
    {
        Debug.Log("inputテスト" + str);
    }
}
