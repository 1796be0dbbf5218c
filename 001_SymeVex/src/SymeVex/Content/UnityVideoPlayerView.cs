/*
 * Holds the scene references for the video player's controls, covering transport, crossfade, beat
 * adjustment and speed, for other code to wire up. It also switches the panel and the speed lock
 * display on and off.
 */
using SymeVex.Utility;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace SymeVex.Content
{
    public class UnityVideoPlayerView : MonoBehaviour
    {
        [Header("Player")]
        [SerializeField] private GameObject unityVideoGUI;
        [SerializeField] public Toggle playToggle;
        [SerializeField] public SliderPointChecker sliderPointChecker;
        [SerializeField] public ModularSystem.OreOreButton backwardButton;
        [SerializeField] public Slider seekBar;
        [SerializeField] public ModularSystem.OreOreButton forwardButton;
        [SerializeField] public TMP_Text timeText;

        [Header("Crossfade")]
        [SerializeField] public Toggle crossfadeToggle;


        /// <summary>
        /// FormerlySerializedAs keeps the values already saved under the old field names when the
        /// scene or prefab is loaded.
        /// </summary>
        [FormerlySerializedAs("minusButton")]
        [Header("HapPlayerSpeedController")]
        [SerializeField] public ModularSystem.OreOreButton beatMinusButton;
        [FormerlySerializedAs("plusButton")]
        [SerializeField] public ModularSystem.OreOreButton beatPlusButton;
        [FormerlySerializedAs("halfButton")]
        [SerializeField] public ModularSystem.OreOreButton beatHalfButton;
        [FormerlySerializedAs("doubleButton")]
        [SerializeField] public ModularSystem.OreOreButton beatDoubleButton;
        [SerializeField] public TMP_Text beatText;


        [SerializeField] public Toggle syncToggle;
        [SerializeField] public Slider lockSlider;
        [SerializeField] public ModularSystem.OreOreButton speedHalfButton;
        [SerializeField] public ModularSystem.OreOreButton speedResetButton;
        [SerializeField] public ModularSystem.OreOreButton speedDoubleButton;
        [SerializeField] public Slider speedBar;
        [SerializeField] public TMP_Text speedText;
        [SerializeField] private CanvasGroup speedBarCanvasGroup;

        /// <summary>
        /// Shows or hides the whole player control panel.
        /// </summary>
        public void SetHapGUI(bool value)
        {
            unityVideoGUI.SetActive(value);
        }

        /// <summary>
        /// Shows the lock slider and enables the speed bar's CanvasGroup, so whatever alpha and
        /// interactable settings that group holds take effect. UnlockSpeed reverses both steps.
        /// </summary>
        public void LockSpeed()
        {
            lockSlider.gameObject.SetActive(true);
            speedBarCanvasGroup.enabled = true;
        }

        public void UnlockSpeed()
        {
            lockSlider.gameObject.SetActive(false);
            speedBarCanvasGroup.enabled = false;
        }
    }
}
