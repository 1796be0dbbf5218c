/*
 * Exposes a serialized TMP text reference so code can set a toggle's label.
 */
using UnityEngine;
using TMPro;

public class ToggleText : MonoBehaviour
{
    [SerializeField] TMP_Text textTMP;
    public TMP_Text Text
    {
        get { return textTMP; }
    }
}
