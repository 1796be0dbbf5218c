/*
 * Holds references to the shader parameter panel's controls for ShaderPlayerPresenter: four slider
 * and label pairs, the error field and the compile button.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SymeVex.Content
{
    public class ShaderPlayerView : MonoBehaviour
    {
        [SerializeField]
        GameObject shaderGUI;
        [SerializeField]
        public Slider param0Slider;
        [SerializeField]
        public TMP_Text param0Text;
        [SerializeField]
        public Slider param1Slider;
        [SerializeField]
        public TMP_Text param1Text;
        [SerializeField]
        public Slider param2Slider;
        [SerializeField]
        public TMP_Text param2Text;
        [SerializeField]
        public Slider param3Slider;
        [SerializeField]
        public TMP_Text param3Text;
        [SerializeField]
        public TMP_InputField errorInputField;

        [SerializeField]
        public ModularSystem.OreOreButton compileButton;

        public void SetShaderGUI(bool value)
        {
            // Toggles the whole panel object, so all its controls are hidden or shown together.
            shaderGUI.SetActive(value);
        }
    }
}
