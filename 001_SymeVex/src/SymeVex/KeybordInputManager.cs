/*
 * Polls every KeyCode each frame and forwards presses and releases to each UIInspector in
 * uIInspectorList through its keyboard-on and keyboard-off callbacks. The list is the only state.
 * Instance creates a new GameObject carrying the component when none is cached.
 */
using UnityEngine;
using System.Collections.Generic;

namespace SymeVex
{
    public class KeybordInputManager : MonoBehaviour
    {
        private static KeybordInputManager mInstance;
        /// <summary>
        /// These are the targets for key events; while the list is empty, Update returns before
        /// scanning any keys.
        /// </summary>
        [SerializeField] public List<UIInspector> uIInspectorList = new List<UIInspector>();

        KeybordInputManager() { }
        public static KeybordInputManager Instance
        {
            get
            {
                // Only mInstance, which is assigned nowhere but here, is checked, so a component
                // placed in the scene by other means is not found by this getter.
                if (mInstance == null)
                {
                    GameObject obj = new GameObject("KeybordInputManager");
                    mInstance = obj.AddComponent<KeybordInputManager>();
                }
                return mInstance;
            }
        }

        public void Init()
        {
            
        }
        
        private void Update()
        {
            if (uIInspectorList.Count == 0)
            {
                return;
            }
            
            // Enum.GetValues returns every KeyCode value, so the whole enum is scanned each frame;
            // mouse buttons, both Control keys, both Shift keys and Tab are skipped and never
            // forwarded.
            foreach (KeyCode keyCode in System.Enum.GetValues(typeof(KeyCode)))
            {
                if (keyCode == KeyCode.Mouse0 ||
                    keyCode == KeyCode.Mouse1 ||
                    keyCode == KeyCode.Mouse2 ||
                    keyCode == KeyCode.Mouse3 ||
                    keyCode == KeyCode.Mouse4 ||
                    keyCode == KeyCode.Mouse5 ||
                    keyCode == KeyCode.Mouse6 ||
                    keyCode == KeyCode.LeftControl ||
                    keyCode == KeyCode.RightControl ||
                    keyCode == KeyCode.LeftShift ||
                    keyCode == KeyCode.RightShift ||
                    keyCode == KeyCode.Tab
                    ) continue;
                if (Input.GetKeyDown(keyCode))
                {
                    GetKeyOn(keyCode);
                }
                
                if(Input.GetKeyUp(keyCode))
                {
                    GetKeyOff(keyCode);                    
                }
            }
        }

        private void GetKeyOn(KeyCode key)
        {
            foreach (UIInspector uiInspector in uIInspectorList)
            {
                uiInspector.CallbackUIFromKeybordOn(key);
            }
        }
        
        private void GetKeyOff(KeyCode key)
        {
            foreach (UIInspector uiInspector in uIInspectorList)
            {
                uiInspector.CallbackUIFromKeybordOff(key);
            }
        }
    }
}
