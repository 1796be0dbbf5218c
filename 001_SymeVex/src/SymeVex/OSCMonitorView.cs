/*
 * Holds a single TMP_Text reference set in the Inspector.
 */
using UnityEngine;
using TMPro;

namespace SymeVex
{
    public class OSCMonitorView : MonoBehaviour
    {
        [SerializeField] public TMP_Text text;
    }
}
