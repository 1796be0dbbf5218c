/*
 * Base for a module's pop-out window. A toggle shows or hides a separate window RectTransform, a
 * minimize button clears that toggle, and subclasses wire their mirrored controls in SetupUI. The
 * window's visibility, world position and size can be saved and restored as ModuleWindowData.
 */
using System;
using TMPro;
using UniRx;
using UniRx.Triggers;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.ModularSystem
{
    [Serializable]
    public class ModuleWindowData
    {
        public bool isShow;
        public Vector3 position;
        public Vector2 sizeDelta;
    }

    public abstract class ModuleWindow : MonoBehaviour
    {
        [SerializeField] protected Toggle showToggle;
        [SerializeField] protected Button minimizeButton;
        [SerializeField] protected RectTransform windowRectTransform;
        [SerializeField] protected ModuleWindowData moduleWindowData;

        public abstract void SetupUI();

        private void Awake()
        {
            showToggle.onValueChanged.AsObservable().Subscribe(x =>
            {
                windowRectTransform.gameObject.SetActive(x);
                // Moving it to last sibling draws it over the other children of its parent.
                windowRectTransform.SetAsLastSibling();
            });

            minimizeButton.onClick.AsObservable().Subscribe(_ =>
            {
                showToggle.isOn = false;
            });

            // The window moves under the nearest Canvas found from itself upward. SetParent keeps
            // the world transform, so local scale is reset to one afterwards.
            windowRectTransform.SetParent(windowRectTransform.GetComponentInParent<Canvas>().transform);
            windowRectTransform.localScale = Vector3.one;

            // Runs after reparenting, so subclasses find the window in its final place.
            SetupUI();
        }

        public ModuleWindowData GetModuleWindowData()
        {
            moduleWindowData = new ModuleWindowData();
            moduleWindowData.isShow = showToggle.isOn;
            moduleWindowData.position = windowRectTransform.position;
            moduleWindowData.sizeDelta = windowRectTransform.sizeDelta;

            return moduleWindowData;
        }

        /// <summary>
        /// Setting isOn runs the show subscription only when the value actually changes.
        /// </summary>
        public void SetModuleDataWindow(ModuleWindowData mwd)
        {
            showToggle.isOn = mwd.isShow;
            windowRectTransform.position = mwd.position;
            windowRectTransform.sizeDelta = mwd.sizeDelta;
        }

        private void OnDestroy()
        {
            // After Awake the window no longer sits under this object, so it has to be destroyed
            // explicitly.
            Destroy(windowRectTransform.gameObject);
        }
    }
}
