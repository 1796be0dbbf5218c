/*
 * Holds the Inspector references for the layer property panel. The presenter reads and writes the
 * public input fields and unminimize button directly, and SetActive shows or hides the panel.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.Layer
{
    public class LayerPropertyEditorView : MonoBehaviour
    {
        /// <summary>
        /// Panel body toggled by SetActive; it is private, so only this class switches it.
        /// </summary>
        [SerializeField]
        GameObject content;

        [SerializeField]
        public Button unminimizeButton;

        [SerializeField]
        public TMP_InputField layerNameInput;

        [Header("Position")]
        [SerializeField]
        public TMP_InputField positionXInput;

        [SerializeField]
        public TMP_InputField positionYInput;

        [SerializeField]
        public TMP_InputField positionZInput;

        [Header("Rotation")]
        [SerializeField]
        public TMP_InputField rotationXInput;

        [SerializeField]        
        public TMP_InputField rotationYInput;

        [SerializeField]
        public TMP_InputField rotationZInput;

        [Header("Scale")]
        [SerializeField]
        public TMP_InputField scaleXInput;

        [SerializeField]
        public TMP_InputField scaleYInput;

        [Header("RectMask")]
        [SerializeField]
        public TMP_InputField rectMaskLInput;

        [SerializeField]
        public TMP_InputField rectMaskRInput;

        [SerializeField]
        public TMP_InputField rectMaskTInput;

        [SerializeField]
        public TMP_InputField rectMaskBInput;

        [SerializeField]
        public TMP_InputField rectMaskXInput;

        [SerializeField]
        public TMP_InputField rectMaskYInput;

        /// <summary>
        /// Switches content, the name field and the unminimize button together; the other inputs
        /// are not toggled here directly.
        /// </summary>
        public void SetActive(bool value)
        {
            content.SetActive(value);
            layerNameInput.gameObject.SetActive(value);
            unminimizeButton.gameObject.SetActive(value);
        }
    }
}
