/*
 * A text field paired with a toggle button that opens a floating list of preset strings; typing
 * and picking both edit the same text value. The list panel is built once and kept hidden, then
 * attached to the topmost ancestor on first open and placed under the text field. While the list
 * is open, a trickle-down pointer listener on that ancestor closes it on any press outside the
 * field, the button and the panel. Assigning Choices or calling UpdateChoicesAndKeepValue rebuilds
 * the list's buttons, and picking one writes the text, raises OnItemSelected and closes the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class EditableComboBox : VisualElement
    {
        /// <summary>
        /// The text field holds the only copy of the current value; Value reads and writes it
        /// directly with no separate backing field.
        /// </summary>
        private TextField textField;
        private Button dropdownButton;
        private VisualElement dropdownPanel;
        private ScrollView itemContainer;
        /// <summary>
        /// Tracks whether the panel is shown: ToggleDropdown branches on it, and OnRootPointerDown
        /// ignores presses while it is false.
        /// </summary>
        private bool isDropdownOpen = false;
        /// <summary>
        /// Item buttons are rebuilt only when a list is assigned through Choices or
        /// UpdateChoicesAndKeepValue, so changing this list in place does not change the buttons
        /// shown.
        /// </summary>
        private List<string> choices = new List<string>();

        public string Value
        {
            get => textField.value;
            set => textField.value = value;
        }
        
        public List<string> Choices 
        { 
            get => choices; 
            set 
            { 
                // The given list object itself is stored, then every item button is rebuilt from
                // it.
                choices = value; 
                UpdateDropdownItems(); 
            } 
        }

        /// <summary>
        /// Fires for any text change, whether typed or set by picking an item.
        /// </summary>
        public event Action<string> OnValueChanged;
        /// <summary>
        /// Fires only when a list item is clicked, after the text has already been set to that
        /// item.
        /// </summary>
        public event Action<string> OnItemSelected;

        public EditableComboBox()
        {
            // 配置这个 VisualElement 本身
            style.flexDirection = FlexDirection.Row;
            style.alignItems = Align.Center;
            style.flexShrink = 0;
            
            // 创建主容器 (TextField + Button)
            var mainContainer = new VisualElement();
            mainContainer.style.flexDirection = FlexDirection.Row;
            mainContainer.style.flexGrow = 1;
            mainContainer.style.width = Length.Percent(100);
            
            // 创建文本输入框
            textField = new TextField();
            textField.style.flexGrow = 1;
            textField.style.fontSize = 13;
            textField.style.minWidth = 150;
            textField.style.marginRight = 0;
            // Forwards the text field's change events so outside code does not need to reach the
            // inner field.
            textField.RegisterValueChangedCallback(evt => OnValueChanged?.Invoke(evt.newValue));
            textField.pickingMode = PickingMode.Position;
            mainContainer.Add(textField);
            
            // 创建下拉按钮
            dropdownButton = new Button();
            dropdownButton.text = "▼";
            dropdownButton.style.width = 25;
            dropdownButton.style.height = 22;
            dropdownButton.style.fontSize = 10;
            dropdownButton.style.paddingLeft = 0;
            dropdownButton.style.paddingRight = 0;
            dropdownButton.style.marginLeft = 0;
            dropdownButton.style.flexShrink = 0;
            dropdownButton.style.backgroundColor = new Color(0.2f, 0.2f, 0.22f);
            dropdownButton.pickingMode = PickingMode.Position;
            
            // 使用simple按钮点击事件
            dropdownButton.clicked += ToggleDropdown;
            
            // 添加额外的调试信息
            dropdownButton.RegisterCallback<PointerDownEvent>(evt => {
                Debug.Log($"[ComboBox] Dropdown button clicked");
            }, TrickleDown.TrickleDown);
            
            mainContainer.Add(dropdownButton);
            
            // 将主容器添加到ComboBox
            Add(mainContainer);
            
            // 创建下拉面板
            CreateDropdownPanel();
        }

        private void CreateDropdownPanel()
        {
            dropdownPanel = new VisualElement();
            dropdownPanel.name = "DropdownPanel";
            // Absolute positioning lets the panel float over the root's other children without
            // taking layout space.
            dropdownPanel.style.position = Position.Absolute;
            // This width only holds until the first open, which replaces it with the text field's
            // width plus 25.
            dropdownPanel.style.width = 200;
            dropdownPanel.style.maxHeight = 200;
            dropdownPanel.style.backgroundColor = new Color(0.2f, 0.2f, 0.22f);
            dropdownPanel.style.borderTopWidth = 1;
            dropdownPanel.style.borderBottomWidth = 2;
            dropdownPanel.style.borderLeftWidth = 1;
            dropdownPanel.style.borderRightWidth = 2;
            dropdownPanel.style.borderTopColor = new Color(0.4f, 0.4f, 0.4f);
            dropdownPanel.style.borderBottomColor = new Color(0.1f, 0.1f, 0.1f);
            dropdownPanel.style.borderLeftColor = new Color(0.3f, 0.3f, 0.3f);
            dropdownPanel.style.borderRightColor = new Color(0.3f, 0.3f, 0.3f);
            dropdownPanel.style.display = DisplayStyle.None;
            dropdownPanel.pickingMode = PickingMode.Position;
            
            itemContainer = new ScrollView();
            itemContainer.style.flexGrow = 1;
            itemContainer.pickingMode = PickingMode.Position;
            dropdownPanel.Add(itemContainer);
        }

        private void ToggleDropdown()
        {
            Debug.Log($"[ComboBox] ToggleDropdown - current state: {isDropdownOpen}");
            if (isDropdownOpen)
            {
                CloseDropdown();
            }
            else
            {
                OpenDropdown();
            }
        }

        private void OpenDropdown()
        {
            Debug.Log($"[ComboBox] Opening dropdown");
            isDropdownOpen = true;
            
            // 将下拉面板添加到根元素
            VisualElement root = GetRoot();
            // The Contains check stops repeated opens from adding the panel again; after closing,
            // the panel stays attached and is only hidden.
            if (root != null && !root.Contains(dropdownPanel))
            {
                root.Add(dropdownPanel);
            }
            
            // 计算位置
            Rect textFieldBounds = textField.worldBound;
            dropdownPanel.style.left = textFieldBounds.x;
            dropdownPanel.style.top = textFieldBounds.yMax;
            dropdownPanel.style.width = textFieldBounds.width + 25; // 包括按钮宽度
            dropdownPanel.style.display = DisplayStyle.Flex;
            
            // 更新按钮显示
            dropdownButton.text = "▲";
            
            // 添加点击外部关闭的监听器
            if (root != null)
            {
                // The trickle-down phase lets this handler see each press before the pressed
                // element handles it; CloseDropdown must unregister with the same phase for the
                // removal to match.
                root.RegisterCallback<PointerDownEvent>(OnRootPointerDown, TrickleDown.TrickleDown);
            }
            
            Debug.Log($"[ComboBox] Dropdown opened at {dropdownPanel.style.left}, {dropdownPanel.style.top}");
        }

        private void CloseDropdown()
        {
            Debug.Log($"[ComboBox] Closing dropdown");
            isDropdownOpen = false;
            dropdownPanel.style.display = DisplayStyle.None;
            
            // 更新按钮显示
            dropdownButton.text = "▼";
            
            // 移除点击外部关闭的监听器
            VisualElement root = GetRoot();
            if (root != null)
            {
                root.UnregisterCallback<PointerDownEvent>(OnRootPointerDown, TrickleDown.TrickleDown);
            }
        }

        private void OnRootPointerDown(PointerDownEvent evt)
        {
            if (isDropdownOpen)
            {
                // 检查点击是否在下拉面板或ComboBox之外
                Vector2 mousePos = evt.position;
                
                // Presses on the panel are left alone so item buttons still get their click.
                bool isOutsideDropdown = !dropdownPanel.worldBound.Contains(mousePos);
                bool isOutsideComboBox = !textField.worldBound.Contains(mousePos);
                // Presses on the button are left to ToggleDropdown; closing here as well would let
                // the button's click reopen the list at once.
                bool isOutsideButton = !dropdownButton.worldBound.Contains(mousePos);
                
                if (isOutsideDropdown && isOutsideComboBox && isOutsideButton)
                {
                    Debug.Log("[ComboBox] Clicked outside, closing");
                    CloseDropdown();
                }
            }
        }
        
        private void UpdateDropdownItems()
        {
            // All old item buttons are dropped first; an empty list leaves an empty panel.
            itemContainer.Clear();
            
            foreach (string choice in choices)
            {
                var item = new Button();
                item.text = choice;
                item.style.height = 24;
                item.style.fontSize = 12;
                item.style.unityTextAlign = TextAnchor.MiddleLeft;
                item.style.paddingLeft = 8;
                item.style.backgroundColor = new Color(0, 0, 0, 0); // 透明背景
                item.style.borderTopWidth = 0;
                item.style.borderBottomWidth = 0;
                item.style.borderLeftWidth = 0;
                item.style.borderRightWidth = 0;
                item.style.color = new Color(0.9f, 0.9f, 0.9f);
                item.pickingMode = PickingMode.Position;
                
                // The hover highlight on enter and its reset on leave are set per item by the two
                // handlers.
                item.RegisterCallback<MouseEnterEvent>(evt => {
                    item.style.backgroundColor = new Color(0.25f, 0.25f, 0.27f);
                });
                
                item.RegisterCallback<MouseLeaveEvent>(evt => {
                    item.style.backgroundColor = new Color(0, 0, 0, 0);
                });
                
                // 使用Button的内置点击事件，更可靠
                item.clicked += () => {
                    Debug.Log($"[ComboBox] Item selected: {choice}");
                    textField.value = choice;
                    OnItemSelected?.Invoke(choice);
                    CloseDropdown();
                };
                
                itemContainer.Add(item);
            }
        }

        private VisualElement GetRoot()
        {
            // Climbs to the topmost ancestor; when the combo box has no parent, this returns the
            // combo box itself, so the panel is added inside it.
            VisualElement root = this;
            while (root.parent != null)
            {
                root = root.parent;
            }
            return root;
        }
        
        /// <summary>
        /// 更新选项列表并保持当前值（如果仍然有效）
        /// </summary>
        public void UpdateChoicesAndKeepValue(List<string> newChoices)
        {
            choices = newChoices;
            UpdateDropdownItems();
            
            // 如果当前值不在新的选项列表中，设置为第一个选项
            if (choices.Count > 0 && !choices.Contains(textField.value))
            {
                textField.value = choices[0];
            }
        }
    }
}
