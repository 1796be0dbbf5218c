/*
 * Tells keyboard-shortcut code whether the focused UI Toolkit element should get keys directly. It
 * answers true for a TextField, for types whose names look like inputs, and for elements with the
 * capture class or a text-input USS class. It answers false when nothing is focused.
 */
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit {

    /// <summary>
    /// キーボードショートカットが、テキスト入力中のキーをかすめ取らないための共通判定。
    /// UI Toolkit のフォーカス要素を、型・型名・USS クラスで判定する。
    /// </summary>
    public static class KeyboardFocusGuard {
        // このクラスを持つ要素にフォーカスがある間はキー入力をその要素に任せる。
        public const string CaptureClass = "keyboard-capture";

        public static bool WantsRawKeyboardInput() {
            // The null-conditional chain makes a missing manager, root or focus controller count
            // as having no focus, so the method returns false instead of throwing.
            Focusable focusedElement = UIManager.instance?.Root?.focusController?.focusedElement;
            if (focusedElement == null) return false;

            if (focusedElement is TextField) return true;

            string typeName = focusedElement.GetType().Name;
            // These are substring matches, so any focused type whose name contains one of these
            // words counts.
            if (typeName.Contains("TextInput") || typeName.Contains("TextElement")
                || typeName.Contains("Field")) {
                return true;
            }

            // キー入力を取り込む要素、テキスト入力部の USS クラスを持つ要素
            if (focusedElement is VisualElement visual) {
                if (visual.ClassListContains(CaptureClass)) return true;
                if (visual.ClassListContains("unity-text-field__input")
                     || visual.ClassListContains("unity-base-text-field__input")
                     || visual.ClassListContains("unity-text-input")) {
                    return true;
                }
            }

            return false;
        }
    }
}
