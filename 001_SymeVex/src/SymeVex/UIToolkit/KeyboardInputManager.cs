/*
 * Keeps one persistent instance that polls each mappable key code every frame and forwards presses
 * and releases to MidiMappingManager when it exists; frames with no key activity are skipped
 * early.
 */
using System.Linq;
using UnityEngine;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// キーボードマッピング対象のキープレスを検出し、
    /// MidiMappingManager へ KeyDown/KeyUp を通知する常駐マネージャ。
    /// </summary>
    public class KeyboardInputManager : MonoBehaviour
    {
        public static KeyboardInputManager instance;

        // 直前のフレームでキーが押されていたかどうか
        private bool wasAnyKey;

        /// <summary>
        /// マッピング対象キー（マウスボタン・Ctrl/Shift・Tab を除外した値の配列）
        /// </summary>
        private static readonly KeyCode[] TargetKeys = System.Enum.GetValues(typeof(KeyCode))
            .Cast<KeyCode>()
            .Where(key => !IsExcluded(key))
            .ToArray();

        /// <summary>
        /// The first instance stays; any later one destroys its whole GameObject.
        /// </summary>
        void Awake()
        {
            if (instance == null)
            {
                instance = this;
                return;
            }
            Destroy(gameObject);
        }

        void Update()
        {
            bool anyKey = Input.anyKey || Input.anyKeyDown;

            // The loop still runs for one frame after the last key goes up, because wasAnyKey is
            // still true then; that frame is what lets GetKeyUp report the release before the flag
            // drops to false.
            if (!anyKey && !wasAnyKey)
                return;

            wasAnyKey = anyKey;

            // TargetKeys holds every KeyCode except those IsExcluded rejects, so mouse buttons,
            // Ctrl, Shift and Tab are never reported.
            foreach (KeyCode key in TargetKeys)
            {
                if (Input.GetKeyDown(key))
                {
                    MidiMappingManager.instance?.OnKeyDown(key);
                }

                if (Input.GetKeyUp(key))
                {
                    MidiMappingManager.instance?.OnKeyUp(key);
                }
            }
        }

        /// <summary>
        /// マウスボタン・Ctrl/Shift キー・Tab を除外
        /// </summary>
        private static bool IsExcluded(KeyCode key)
        {
            return key == KeyCode.Mouse0 || key == KeyCode.Mouse1 ||
                   key == KeyCode.Mouse2 || key == KeyCode.Mouse3 ||
                   key == KeyCode.Mouse4 || key == KeyCode.Mouse5 ||
                   key == KeyCode.Mouse6 ||
                   key == KeyCode.LeftControl || key == KeyCode.RightControl ||
                   key == KeyCode.LeftShift || key == KeyCode.RightShift ||
                   key == KeyCode.Tab;
        }
    }
}
