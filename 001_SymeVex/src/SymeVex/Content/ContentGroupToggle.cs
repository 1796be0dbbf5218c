/*
 * A prefab component that exposes a group's Toggle and label so ContentsBrowser can set its text
 * and handle its state.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace SymeVex.Content
{
    public class ContentGroupToggle : MonoBehaviour
    {
        [SerializeField] private Toggle toggle;
        [SerializeField] private TMP_Text text;
        public Toggle Toggle => toggle;
        public TMP_Text Text => text;
    }
}
