/*
 * Holds the player panel's widgets, public so the presenter can subscribe to them, and switches
 * what is visible. SetHapGUI shows or hides the whole panel; LockSpeed shows lockSlider and
 * enables the speed bar's CanvasGroup, and UnlockSpeed undoes both.
 */
using SymeVex.ModularSystem;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace SymeVex.Content
{
    public class HapPlayerView : MonoBehaviour
    {
        [Header("Player")]
        [SerializeField] private GameObject hapGUI;
        [SerializeField] public Toggle playToggle;
        [SerializeField] public SliderPointChecker sliderPointChecker;
        [SerializeField] public OreOreButton backwardButton;
        [SerializeField] public Slider seekBar;
        [SerializeField] public OreOreButton forwardButton;
        [SerializeField] public TMP_Text timeText;
        
        [Header("Crossfade")]
        [SerializeField] public Toggle crossfadeToggle;

        /// <summary>
        /// Values serialized under the names given in FormerlySerializedAs load into these fields,
        /// so scene references stay assigned.
        /// </summary>
        [FormerlySerializedAs("minusButton")]
        [Header("HapPlayerSpeedController")]
        [SerializeField] public OreOreButton beatMinusButton;
        [FormerlySerializedAs("plusButton")]
        [SerializeField] public OreOreButton beatPlusButton;
        [FormerlySerializedAs("halfButton")]
        [SerializeField] public OreOreButton beatHalfButton;
        [FormerlySerializedAs("doubleButton")]
        [SerializeField] public OreOreButton beatDoubleButton;
        [SerializeField] public TMP_Text beatText;
        [SerializeField] public Toggle syncToggle;
        [SerializeField] public Slider lockSlider;
        [SerializeField] public OreOreButton speedHalfButton;
        [SerializeField] public OreOreButton speedResetButton;
        [SerializeField] public OreOreButton speedDoubleButton;
        [SerializeField] public Slider speedBar;
        [SerializeField] public TMP_Text speedText;
        [SerializeField] private CanvasGroup speedBarCanvasGroup;
        public void SetHapGUI(bool value)
        {
            hapGUI.SetActive(value);
        }
        
        public void LockSpeed()
        {
            lockSlider.gameObject.SetActive(true);
            // The group's alpha, interactable and raycast settings apply to the speed bar only
            // while the component is enabled.
            speedBarCanvasGroup.enabled = true;
        }
        
        public void UnlockSpeed()
        {
            lockSlider.gameObject.SetActive(false);
            speedBarCanvasGroup.enabled = false;
        }
    }
}
