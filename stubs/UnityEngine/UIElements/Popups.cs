// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): popup fields (PopupField<T>, DropdownField, EnumField) and
// GenericDropdownMenu. A menu is real elements added to the panel root above everything: its items can be picked
// and clicked; a press outside closes it.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class BasePopupField<TValueType, TValueChoice> : BaseField<TValueType>
    {
        public new static readonly string ussClassName = "unity-base-popup-field";
        public static readonly string textUssClassName = ussClassName + "__text";
        public static readonly string arrowUssClassName = ussClassName + "__arrow";
        public new static readonly string inputUssClassName = ussClassName + "__input";

        internal List<TValueChoice> m_Choices = new List<TValueChoice>();
        readonly TextElement m_TextElement;

        internal BasePopupField(string label) : base(label, new VisualElement())
        {
            AddToClassList(ussClassName);
            visualInput.AddToClassList(inputUssClassName);
            visualInput.style.flexDirection = FlexDirection.Row;
            m_TextElement = new TextElement { pickingMode = PickingMode.Ignore };
            m_TextElement.AddToClassList(textUssClassName);
            m_TextElement.style.flexGrow = 1;
            visualInput.Add(m_TextElement);
            var arrow = new VisualElement { pickingMode = PickingMode.Ignore };
            arrow.AddToClassList(arrowUssClassName);
            visualInput.Add(arrow);
            // Only a left pointer press on the input opens the menu in this stub, whereas Unity
            // also opens it from the keyboard, with Space or Enter on the focused field.
            visualInput.RegisterCallback<PointerDownEvent>(e => { if (e.button == 0 && enabledInHierarchy) { ShowMenu(); e.StopPropagation(); } });
        }

        public virtual List<TValueChoice> choices
        {
            get => m_Choices;
            set { m_Choices = value ?? new List<TValueChoice>(); SetValueWithoutNotify(rawValue); }
        }


        internal abstract string ValueText(TValueType v);
        internal abstract string ChoiceText(TValueChoice c);
        internal abstract bool IsCurrent(TValueChoice c);
        internal abstract void Choose(TValueChoice c);

        public override void SetValueWithoutNotify(TValueType newValue)
        {
            base.SetValueWithoutNotify(newValue);
            m_TextElement.text = ValueText(newValue);
        }

        void ShowMenu()
        {
            var menu = new GenericDropdownMenu();
            foreach (var c in m_Choices)
            {
                var choice = c;
                menu.AddItem(ChoiceText(c), IsCurrent(c), () => Choose(choice));
            }
            menu.DropDown(visualInput.worldBound, this, true);
        }
    }

    public class PopupField<T> : BasePopupField<T, T>
    {
        public new static readonly string ussClassName = "unity-popup-field";
        public new static readonly string inputUssClassName = ussClassName + "__input";
        int m_Index = -1;

        public PopupField() : this(null) { }
        public PopupField(string label = null) : base(label) { AddToClassList(ussClassName); visualInput.AddToClassList(inputUssClassName); }

        public PopupField(List<T> choices, T defaultValue, Func<T, string> formatSelectedValueCallback = null, Func<T, string> formatListItemCallback = null)
            : this(null, choices, defaultValue, formatSelectedValueCallback, formatListItemCallback) { }

        public PopupField(string label, List<T> choices, T defaultValue, Func<T, string> formatSelectedValueCallback = null, Func<T, string> formatListItemCallback = null)
            : this(label)
        {
            this.formatSelectedValueCallback = formatSelectedValueCallback;
            this.formatListItemCallback = formatListItemCallback;
            m_Choices = choices ?? new List<T>();
            SetValueWithoutNotify(defaultValue);
        }

        public PopupField(List<T> choices, int defaultIndex, Func<T, string> formatSelectedValueCallback = null, Func<T, string> formatListItemCallback = null)
            : this(null, choices, defaultIndex, formatSelectedValueCallback, formatListItemCallback) { }

        public PopupField(string label, List<T> choices, int defaultIndex, Func<T, string> formatSelectedValueCallback = null, Func<T, string> formatListItemCallback = null)
            : this(label)
        {
            this.formatSelectedValueCallback = formatSelectedValueCallback;
            this.formatListItemCallback = formatListItemCallback;
            m_Choices = choices ?? new List<T>();
            index = defaultIndex;
        }

        public Func<T, string> formatSelectedValueCallback { get; set; }
        public Func<T, string> formatListItemCallback { get; set; }

        public int index
        {
            get => m_Index;
            set
            {
                if (value == m_Index) return;
                if (value >= 0 && value < m_Choices.Count) this.value = m_Choices[value];
                else { m_Index = -1; this.value = default; }
            }
        }

        public override T value
        {
            get => base.value;
            set
            {
                // a value that is not a choice is refused, as Unity does
                if (value != null && m_Choices != null && !m_Choices.Contains(value)) throw new ArgumentException($"Value {value} is not present in the list of possible values");
                base.value = value;
            }
        }

        public override void SetValueWithoutNotify(T newValue)
        {
            m_Index = m_Choices?.IndexOf(newValue) ?? -1;
            base.SetValueWithoutNotify(newValue);
        }

        internal override string ValueText(T v) => formatSelectedValueCallback != null ? formatSelectedValueCallback(v) : v?.ToString() ?? string.Empty;
        internal override string ChoiceText(T c) => formatListItemCallback != null ? formatListItemCallback(c) : c?.ToString() ?? string.Empty;
        internal override bool IsCurrent(T c) => EqualityComparer<T>.Default.Equals(c, value);
        internal override void Choose(T c) => value = c;
    }

    public class DropdownField : PopupField<string>
    {
        public new static readonly string ussClassName = "unity-dropdown-field";
        public DropdownField() : this(null) { }
        public DropdownField(string label) : base(label) { AddToClassList(ussClassName); }

        public DropdownField(List<string> choices, string defaultValue, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null)
            : this(null, choices, defaultValue, formatSelectedValueCallback, formatListItemCallback) { }

        public DropdownField(string label, List<string> choices, string defaultValue, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null)
            : base(label, choices, defaultValue, formatSelectedValueCallback, formatListItemCallback) { AddToClassList(ussClassName); }

        public DropdownField(List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null)
            : this(null, choices, defaultIndex, formatSelectedValueCallback, formatListItemCallback) { }

        public DropdownField(string label, List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null)
            : base(label, choices, defaultIndex, formatSelectedValueCallback, formatListItemCallback) { AddToClassList(ussClassName); }

        public override string value
        {
            get => base.value;
            // DropdownField takes any string as its value (it is then shown without a matching index)
            set => ValueChange.Set(this, rawValue, value, SetValueWithoutNotify);
        }
    }

    public class EnumField : BasePopupField<Enum, Enum>
    {
        public new static readonly string ussClassName = "unity-enum-field";
        Type m_EnumType;

        public EnumField() : this((string)null) { }
        public EnumField(string label) : base(label) { AddToClassList(ussClassName); }
        public EnumField(Enum defaultValue) : this(null, defaultValue) { }
        public EnumField(string label, Enum defaultValue) : this(label) { Init(defaultValue); }

        public void Init(Enum defaultValue)
        {
            if (defaultValue == null) throw new ArgumentNullException(nameof(defaultValue));
            m_EnumType = defaultValue.GetType();
            var list = new List<Enum>();
            foreach (var v in Enum.GetValues(m_EnumType)) list.Add((Enum)v);
            m_Choices = list;
            SetValueWithoutNotify(defaultValue);
        }

        public override Enum value
        {
            get => base.value;
            set
            {
                if (value != null && m_EnumType != null && value.GetType() != m_EnumType) throw new ArgumentException($"Value type {value.GetType()} does not match the field type {m_EnumType}");
                base.value = value;
            }
        }

        internal override string ValueText(Enum v) => v == null ? string.Empty : ObjectNames.Nicify(v.ToString());
        internal override string ChoiceText(Enum c) => ObjectNames.Nicify(c.ToString());
        internal override bool IsCurrent(Enum c) => Equals(c, value);
        internal override void Choose(Enum c) => value = c;

        static class ObjectNames
        {
            /// <summary>"SomeValue" to "Some Value", as Unity shows enum names.</summary>
            internal static string Nicify(string s)
            {
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < s.Length; i++)
                {
                    if (i > 0 && char.IsUpper(s[i]) && !char.IsUpper(s[i - 1])) sb.Append(' ');
                    sb.Append(s[i]);
                }
                return sb.ToString();
            }
        }
    }

    public class GenericDropdownMenu
    {
        public static readonly string ussClassName = "unity-base-dropdown";
        public static readonly string itemUssClassName = ussClassName + "__item";
        public static readonly string labelUssClassName = ussClassName + "__label";
        public static readonly string containerOuterUssClassName = ussClassName + "__container-outer";
        public static readonly string checkmarkUssClassName = ussClassName + "__checkmark";
        public static readonly string separatorUssClassName = ussClassName + "__separator";

        readonly VisualElement m_Root;
        readonly VisualElement m_Container;

        public GenericDropdownMenu()
        {
            m_Root = new VisualElement();
            m_Root.AddToClassList(ussClassName);
            m_Root.StretchToParentSize();
            m_Root.RegisterCallback<PointerDownEvent>(e => { if (e.target == m_Root) Hide(); });
            m_Container = new VisualElement();
            m_Container.AddToClassList(containerOuterUssClassName);
            m_Container.style.position = Position.Absolute;
            m_Root.Add(m_Container);
        }

        public void AddItem(string itemName, bool isChecked, Action action) => Add(itemName, isChecked, true, action);
        public void AddItem(string itemName, bool isChecked, Action<object> action, object data) => Add(itemName, isChecked, true, () => action?.Invoke(data));
        public void AddDisabledItem(string itemName, bool isChecked) => Add(itemName, isChecked, false, null);

        public void AddSeparator(string path)
        {
            var sep = new VisualElement();
            sep.AddToClassList(separatorUssClassName);
            m_Container.Add(sep);
        }

        void Add(string itemName, bool isChecked, bool enabled, Action action)
        {
            var item = new VisualElement { name = itemName };
            item.AddToClassList(itemUssClassName);
            item.style.flexDirection = FlexDirection.Row;
            var check = new VisualElement { pickingMode = PickingMode.Ignore };
            check.AddToClassList(checkmarkUssClassName);
            check.style.display = isChecked ? DisplayStyle.Flex : DisplayStyle.None;
            var label = new Label(itemName) { pickingMode = PickingMode.Ignore };
            label.AddToClassList(labelUssClassName);
            item.Add(check);
            item.Add(label);
            item.SetEnabled(enabled);
            item.RegisterCallback<PointerUpEvent>(e =>
            {
                if (e.button != 0) return;
                Hide();
                action?.Invoke();
            });
            m_Container.Add(item);
        }

        /// <summary>Opens the menu below position (a rect in panel space), in the panel that holds targetElement.</summary>
        public void DropDown(Rect position, VisualElement targetElement = null, bool anchored = false)
        {
            var root = targetElement?.panel?.visualTree;
            if (root == null) return;
            m_Container.style.left = position.x;
            m_Container.style.top = position.y + position.height;
            if (anchored) m_Container.style.width = position.width;
            root.Add(m_Root);
        }

        void Hide() => m_Root.RemoveFromHierarchy();
    }
}
