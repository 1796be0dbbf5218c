/*
 * A full-width dropdown preloaded with blend-mode names and restyled for a dark background. The
 * constructor finds the inner parts of the DropdownField by their built-in class names. It changes
 * padding, arrow, background and borders only where a part is found, and it hides the field's
 * label. The selection is read back through SelectedIndex and SelectedValue, which go straight to
 * the inner field.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class LayerDropdown : VisualElement
    {
        /// <summary>
        /// No nested traits class is declared, so UxmlTraits here resolves to the inherited
        /// VisualElement traits and no extra UXML attributes are read.
        /// </summary>
        public new class UxmlFactory : UxmlFactory<LayerDropdown, UxmlTraits> { }

        private DropdownField dropdown;

        public DropdownField Dropdown => dropdown;

        public int SelectedIndex => dropdown.index;

        public string SelectedValue => dropdown.value;

        public LayerDropdown()
        {
            AddToClassList("layer-dropdown");
            style.height = Length.Percent(90);
            style.width = Length.Percent(100);

            // Eight choices with index 0 preselected, so SelectedIndex is 0 and SelectedValue is
            // "Add" until the user or a caller changes it.
            dropdown = new DropdownField(new List<string> { "Add", "AlphaAdd", "AlphaBlend", "Inversion", "Multiply", "Screen", "Substract", "Cutout" }, 0);
            dropdown.style.width = Length.Percent(100);
            dropdown.style.height = Length.Percent(100);
            dropdown.style.color = Color.white;

            // ポップアップテキストのスタイル調整
            var textElement = dropdown.Q(null, "unity-base-popup-field__text");
            if (textElement != null)
            {
                textElement.style.paddingLeft = 0;
                // The right padding leaves room for the arrow, which is 12 wide and sits 4 from
                // the right edge.
                textElement.style.paddingRight = 20;
                textElement.style.paddingTop = 0;
                textElement.style.paddingBottom = 0;
            }

            var arrowElement = dropdown.Q(null, "unity-base-popup-field__arrow");
            if (arrowElement != null)
            {
                arrowElement.style.width = 12;
                arrowElement.style.height = 12;
                arrowElement.style.right = 4;
                // The arrow is tinted white to match the white text on the dark input background.
                arrowElement.style.unityBackgroundImageTintColor = Color.white;
                arrowElement.style.display = DisplayStyle.Flex;
            }

            var label = dropdown.Q<Label>();
            if (label != null)
            {
                label.style.display = DisplayStyle.None;
            }

            var inputElement = dropdown.Q(null, "unity-base-field__input");
            if (inputElement != null)
            {
                // ポップアップの背景色を変更
                inputElement.style.backgroundColor = new Color(44f / 255f, 44f / 255f, 44f / 255f);
                inputElement.style.color = Color.white;
                inputElement.style.paddingTop = 0;
                inputElement.style.paddingBottom = 0;

                // **下線を削除**
                inputElement.style.borderTopWidth = 0;
                inputElement.style.borderBottomWidth = 0;
                inputElement.style.borderLeftWidth = 0;
                inputElement.style.borderRightWidth = 0;
            }

            // Borders are cleared on the field itself as well as on its input part.
            dropdown.style.borderTopWidth = 0;
            dropdown.style.borderBottomWidth = 0;
            dropdown.style.borderLeftWidth = 0;
            dropdown.style.borderRightWidth = 0;

            Add(dropdown);
        }

        /// <summary>
        /// ドロップダウンの選択肢を設定
        /// </summary>
        public void SetOptions(List<string> newOptions)
        {
            // Only the list is replaced; this method does not touch the current index or value.
            dropdown.choices = newOptions;
        }
    }
}
