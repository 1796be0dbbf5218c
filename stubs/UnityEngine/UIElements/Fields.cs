// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): value fields as data plus their events: BaseField<T>,
// text input (TextField, IntegerField, FloatField) with key editing, Toggle, sliders.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.UIElements
{
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        public static readonly string ussClassName = "unity-base-field";
        public static readonly string labelUssClassName = ussClassName + "__label";
        public static readonly string inputUssClassName = ussClassName + "__input";
        public static readonly string noLabelVariantUssClassName = ussClassName + "--no-label";

        readonly Label m_Label;
        protected TValueType m_Value;

        protected BaseField(string label, VisualElement visualInput)
        {
            AddToClassList(ussClassName);
            focusable = true;
            tabIndex = 0;
            m_Label = new Label { focusable = true, pickingMode = PickingMode.Ignore };
            m_Label.AddToClassList(labelUssClassName);
            this.label = label;
            style.flexDirection = FlexDirection.Row;
            if (visualInput != null)
            {
                visualInput.AddToClassList(inputUssClassName);
                visualInput.style.flexGrow = 1;
                this.visualInput = visualInput;
                hierarchy.Add(visualInput);
            }
        }

        public Label labelElement => m_Label;
        internal VisualElement visualInput { get; set; }

        public string label
        {
            get => m_Label.text;
            set
            {
                m_Label.text = value;
                bool show = !string.IsNullOrEmpty(value);
                if (show && m_Label.parent != this) hierarchy.Insert(0, m_Label);
                else if (!show && m_Label.parent == this) m_Label.RemoveFromHierarchy();
                EnableInClassList(noLabelVariantUssClassName, !show);
            }
        }

        public virtual TValueType value
        {
            get => m_Value;
            set => ValueChange.Set(this, m_Value, value, SetValueWithoutNotify);
        }

        protected TValueType rawValue { get => m_Value; set => m_Value = value; }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            m_Value = newValue;
            MarkDirtyRepaint();
        }
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
    }

    /// <summary>A text field's editor: the inner element named "unity-text-input" that takes the focus and the keys.</summary>
    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>, ITextEdition
    {
        public new static readonly string ussClassName = "unity-base-text-field";
        public new static readonly string labelUssClassName = ussClassName + "__label";
        public new static readonly string inputUssClassName = ussClassName + "__input";
        public static readonly string textInputUssName = "unity-text-input";

        readonly TextElement m_TextElement;
        string m_Text = string.Empty;
        int m_Cursor, m_Select;

        protected TextInputBaseField(string label, int maxLength) : base(label, new VisualElement { name = textInputUssName })
        {
            AddToClassList(ussClassName);
            visualInput.AddToClassList(inputUssClassName);
            visualInput.focusable = true;
            delegatesFocus = true;
            this.maxLength = maxLength;
            m_TextElement = new TextElement { pickingMode = PickingMode.Ignore };
            visualInput.Add(m_TextElement);
            visualInput.RegisterCallback<KeyDownEvent>(OnKeyDown);
            visualInput.RegisterCallback<FocusInEvent>(_ => { if (selectAllOnFocus) SelectAll(); else m_Cursor = m_Select = m_Text.Length; });
            visualInput.RegisterCallback<FocusOutEvent>(_ => Commit());
            visualInput.RegisterCallback<ExecuteCommandEvent>(OnCommand);
        }

        public ITextEdition textEdition => this;

        public string text
        {
            get => m_Text;
            set
            {
                value ??= string.Empty;
                if (maxLength >= 0 && value.Length > maxLength) value = value.Substring(0, maxLength);
                if (m_Text == value) return;
                m_Text = value;
                m_Cursor = m_Select = Math.Min(m_Cursor, m_Text.Length);
                m_TextElement.text = value;
            }
        }

        public bool multiline { get; set; }
        public int maxLength { get; set; } = -1;
        public bool isDelayed { get; set; }
        public bool isReadOnly { get; set; }
        public string placeholder { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public bool selectAllOnFocus { get; set; } = true;

        public void SelectAll() { m_Select = 0; m_Cursor = m_Text.Length; }
        public void SelectRange(int cursorIndex, int selectionIndex) { m_Cursor = Math.Clamp(cursorIndex, 0, m_Text.Length); m_Select = Math.Clamp(selectionIndex, 0, m_Text.Length); }
        bool HasSelection() => m_Cursor != m_Select;

        /// <summary>Text to value (numbers parse; a text that does not parse keeps the value).</summary>
        internal abstract bool TryParse(string s, out TValueType v);
        internal abstract string Format(TValueType v);

        public override void SetValueWithoutNotify(TValueType newValue)
        {
            base.SetValueWithoutNotify(newValue);
            text = Format(newValue);
        }

        void Commit()
        {
            if (TryParse(m_Text, out var v)) value = v;
            text = Format(value);
        }

        void Edited()
        {
            if (!isDelayed && TryParse(m_Text, out var v))
            {
                // the typed text stays as typed ("1." while a float is being entered); the value follows it
                var (keep, cursor, select) = (m_Text, m_Cursor, m_Select);
                value = v;
                text = keep;
                (m_Cursor, m_Select) = (cursor, select);
            }
        }

        void ReplaceSelection(string s)
        {
            int a = Math.Min(m_Cursor, m_Select), b = Math.Max(m_Cursor, m_Select);
            var next = m_Text.Substring(0, a) + s + m_Text.Substring(b);
            if (maxLength >= 0 && next.Length > maxLength) return;
            text = next;
            m_Cursor = m_Select = a + s.Length;
            Edited();
        }

        void OnKeyDown(KeyDownEvent evt)
        {
            switch (evt.keyCode)
            {
                case KeyCode.Escape:
                    text = Format(value);
                    visualInput.Blur();
                    return;
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    if (multiline && !evt.shiftKey && !isReadOnly) { ReplaceSelection("\n"); evt.StopPropagation(); return; }
                    Commit();
                    return;
                case KeyCode.LeftArrow:
                    m_Cursor = Math.Max(0, m_Cursor - 1); if (!evt.shiftKey) m_Select = m_Cursor; return;
                case KeyCode.RightArrow:
                    m_Cursor = Math.Min(m_Text.Length, m_Cursor + 1); if (!evt.shiftKey) m_Select = m_Cursor; return;
                case KeyCode.Home:
                    m_Cursor = 0; if (!evt.shiftKey) m_Select = m_Cursor; return;
                case KeyCode.End:
                    m_Cursor = m_Text.Length; if (!evt.shiftKey) m_Select = m_Cursor; return;
                case KeyCode.A when evt.actionKey:
                    SelectAll(); return;
            }
            if (isReadOnly) return;
            if (evt.keyCode == KeyCode.Backspace)
            {
                if (!HasSelection() && m_Cursor > 0) m_Select = m_Cursor - 1;
                ReplaceSelection("");
            }
            else if (evt.keyCode == KeyCode.Delete)
            {
                if (!HasSelection() && m_Cursor < m_Text.Length) m_Select = m_Cursor + 1;
                ReplaceSelection("");
            }
            else if (evt.character != '\0' && !char.IsControl(evt.character) && !evt.actionKey)
            {
                ReplaceSelection(evt.character.ToString());
            }
        }

        void OnCommand(ExecuteCommandEvent evt)
        {
            int a = Math.Min(m_Cursor, m_Select), b = Math.Max(m_Cursor, m_Select);
            switch (evt.commandName)
            {
                case "SelectAll": SelectAll(); break;
                case "Copy": GUIUtility.systemCopyBuffer = m_Text.Substring(a, b - a); break;
                case "Cut":
                    if (isReadOnly) break;
                    GUIUtility.systemCopyBuffer = m_Text.Substring(a, b - a);
                    ReplaceSelection("");
                    break;
                case "Paste":
                    if (!isReadOnly) ReplaceSelection(GUIUtility.systemCopyBuffer ?? "");
                    break;
            }
        }
    }

    public class TextField : TextInputBaseField<string>
    {
        public new static readonly string ussClassName = "unity-text-field";
        public new static readonly string labelUssClassName = ussClassName + "__label";
        public new static readonly string inputUssClassName = ussClassName + "__input";

        public TextField() : this(null) { }

        public TextField(string label) : base(label, -1)
        {
            AddToClassList(ussClassName);
            visualInput.AddToClassList(inputUssClassName);
            m_Value = string.Empty;
        }

        public override string value
        {
            get => base.value;
            set => base.value = value ?? string.Empty;
        }

        internal override bool TryParse(string s, out string v) { v = s; return true; }
        internal override string Format(string v) => v ?? string.Empty;
    }

    public abstract class TextValueField<TValueType> : TextInputBaseField<TValueType>
    {
        protected TextValueField(string label, int maxLength) : base(label, maxLength) { }
    }

    public class IntegerField : TextValueField<int>
    {
        public new static readonly string ussClassName = "unity-integer-field";
        public IntegerField() : this(null) { }
        public IntegerField(string label, int maxLength = 1000) : base(label, maxLength) { AddToClassList(ussClassName); text = "0"; }
        /// <summary>
        /// Only plain integers in the invariant culture parse here, so a typed expression such as
        /// "2+3" leaves the value as it was, while Unity's integer field evaluates simple math
        /// expressions typed into it.
        /// </summary>
        internal override bool TryParse(string s, out int v) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
        internal override string Format(int v) => v.ToString(CultureInfo.InvariantCulture);
    }

    public class FloatField : TextValueField<float>
    {
        public new static readonly string ussClassName = "unity-float-field";
        public FloatField() : this(null) { }
        public FloatField(string label, int maxLength = 1000) : base(label, maxLength) { AddToClassList(ussClassName); text = "0"; }
        /// <summary>
        /// Only plain invariant-culture numbers parse in this stub, while Unity's float field also
        /// evaluates typed math expressions.
        /// </summary>
        internal override bool TryParse(string s, out float v) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        internal override string Format(float v) => v.ToString("0.#######", CultureInfo.InvariantCulture);
    }

    /// <summary>Toggle: a click flips the value.</summary>
    public class Toggle : BaseField<bool>
    {
        public new static readonly string ussClassName = "unity-toggle";
        public static readonly string checkmarkUssClassName = ussClassName + "__checkmark";
        public static readonly string textUssClassName = ussClassName + "__text";
        readonly VisualElement m_Checkmark;
        Label m_TextLabel;

        public Toggle() : this(null) { }

        public Toggle(string label) : base(label, new VisualElement())
        {
            AddToClassList(ussClassName);
            // 16 px square, as the default theme draws the box
            m_Checkmark = new VisualElement { name = "unity-checkmark", pickingMode = PickingMode.Ignore, style = { width = 16, height = 16 } };
            m_Checkmark.AddToClassList(checkmarkUssClassName);
            // the default theme's checkmark size, so that a toggle without a label can still be clicked
            m_Checkmark.style.width = m_Checkmark.style.height = 16;
            visualInput.Add(m_Checkmark);
            this.AddManipulator(new Clickable(() => { if (enabledInHierarchy) value = !value; }));
        }

        public string text
        {
            get => m_TextLabel?.text;
            set
            {
                if (m_TextLabel == null)
                {
                    m_TextLabel = new Label { pickingMode = PickingMode.Ignore };
                    m_TextLabel.AddToClassList(textUssClassName);
                    visualInput.Add(m_TextLabel);
                }
                m_TextLabel.text = value;
            }
        }

        public override void SetValueWithoutNotify(bool newValue)
        {
            base.SetValueWithoutNotify(newValue);
            EnableInClassList("unity-toggle--checked", newValue);
            m_Checkmark?.EnableInClassList("unity-toggle__checkmark--checked", newValue);
        }
    }

    /// <summary>A slider: press or drag on the tracker to set the value between lowValue and highValue.</summary>
    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        public new static readonly string ussClassName = "unity-base-slider";
        public static readonly string trackerUssClassName = ussClassName + "__tracker";
        public static readonly string draggerUssClassName = ussClassName + "__dragger";

        TValueType m_Low, m_High;
        readonly VisualElement m_DragContainer, m_Tracker, m_Dragger;
        TextField m_InputField;
        bool m_Dragging;

        internal BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction) : base(label, new VisualElement())
        {
            AddToClassList(ussClassName);
            m_Low = start; m_High = end;
            this.direction = direction;
            m_DragContainer = new VisualElement { name = "unity-drag-container" };
            m_DragContainer.style.flexGrow = 1;
            m_Tracker = new VisualElement { name = "unity-tracker", pickingMode = PickingMode.Ignore };
            m_Tracker.AddToClassList(trackerUssClassName);
            m_Tracker.style.position = Position.Absolute;
            m_Tracker.style.left = 0; m_Tracker.style.right = 0; m_Tracker.style.top = 0; m_Tracker.style.bottom = 0;
            m_Dragger = new VisualElement { name = "unity-dragger", pickingMode = PickingMode.Ignore };
            m_Dragger.AddToClassList(draggerUssClassName);
            m_Dragger.style.position = Position.Absolute;
            m_DragContainer.Add(m_Tracker);
            m_DragContainer.Add(m_Dragger);
            visualInput.Add(m_DragContainer);
            visualInput.style.minHeight = 18;
            m_DragContainer.RegisterCallback<PointerDownEvent>(OnDown);
            m_DragContainer.RegisterCallback<PointerMoveEvent>(OnMove);
            m_DragContainer.RegisterCallback<PointerUpEvent>(OnUp);
            m_DragContainer.RegisterCallback<GeometryChangedEvent>(_ => UpdateDragger());
        }

        public TValueType lowValue { get => m_Low; set { m_Low = value; SetValueWithoutNotify(this.value); } }
        public TValueType highValue { get => m_High; set { m_High = value; SetValueWithoutNotify(this.value); } }
        public SliderDirection direction { get; set; }

        public bool showInputField
        {
            get => m_InputField != null;
            set
            {
                if (value == showInputField) return;
                if (value)
                {
                    m_InputField = new TextField { name = "unity-text-field" };
                    m_InputField.SetValueWithoutNotify(ToText(this.value));
                    m_InputField.RegisterValueChangedCallback(e => { e.StopPropagation(); if (FromText(e.newValue, out var v)) this.value = v; });
                    visualInput.Add(m_InputField);
                }
                else { m_InputField.RemoveFromHierarchy(); m_InputField = null; }
            }
        }

        internal abstract TValueType SliderLerp(TValueType a, TValueType b, float t);
        internal abstract float SliderNormalize(TValueType v, TValueType a, TValueType b);
        internal abstract string ToText(TValueType v);
        internal abstract bool FromText(string s, out TValueType v);

        TValueType Clamp(TValueType v)
        {
            TValueType lo = m_Low, hi = m_High;
            if (lo.CompareTo(hi) > 0) (lo, hi) = (hi, lo);
            if (v.CompareTo(lo) < 0) return lo;
            if (v.CompareTo(hi) > 0) return hi;
            return v;
        }

        public override TValueType value
        {
            get => base.value;
            set => base.value = Clamp(value);
        }

        public override void SetValueWithoutNotify(TValueType newValue)
        {
            base.SetValueWithoutNotify(Clamp(newValue));
            m_InputField?.SetValueWithoutNotify(ToText(m_Value));
            UpdateDragger();
        }

        void UpdateDragger()
        {
            if (m_Dragger == null) return;
            float t = SliderNormalize(m_Value, m_Low, m_High);
            if (direction == SliderDirection.Horizontal) m_Dragger.style.left = Length.Percent(t * 100f);
            else m_Dragger.style.top = Length.Percent((1 - t) * 100f);
        }

        void SetFromPosition(Vector3 local)
        {
            var r = m_DragContainer.layout;
            float t = direction == SliderDirection.Horizontal
                ? (r.width > 0 ? local.x / r.width : 0)
                : (r.height > 0 ? 1 - local.y / r.height : 0);
            t = Mathf.Clamp01(t);
            value = SliderLerp(m_Low, m_High, t);
        }

        void OnDown(PointerDownEvent evt)
        {
            if (evt.button != 0 || !enabledInHierarchy) return;
            m_Dragging = true;
            m_DragContainer.CapturePointer(evt.pointerId);
            SetFromPosition(evt.localPosition);
            evt.StopPropagation();
        }

        void OnMove(PointerMoveEvent evt)
        {
            if (m_Dragging && m_DragContainer.HasPointerCapture(evt.pointerId)) SetFromPosition(evt.localPosition);
        }

        void OnUp(PointerUpEvent evt)
        {
            if (!m_Dragging) return;
            m_Dragging = false;
            m_DragContainer.ReleasePointer(evt.pointerId);
        }
    }

    public class Slider : BaseSlider<float>
    {
        public new static readonly string ussClassName = "unity-slider";
        public Slider() : this(null, 0, 10) { }
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0) : this(null, start, end, direction, pageSize) { }

        /// <summary>
        /// This stub ignores pageSize and always sets the value from the pressed position, while
        /// Unity keeps it as the slider's pageSize property.
        /// </summary>
        public Slider(string label, float start = 0, float end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0)
            : base(label, start, end, direction)
        {
            AddToClassList(ussClassName);
            SetValueWithoutNotify(start);
        }

        internal override float SliderLerp(float a, float b, float t) => a + (b - a) * t;
        internal override float SliderNormalize(float v, float a, float b) => b == a ? 0 : Mathf.Clamp01((v - a) / (b - a));
        internal override string ToText(float v) => v.ToString(CultureInfo.InvariantCulture);
        internal override bool FromText(string s, out float v) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }

    public class SliderInt : BaseSlider<int>
    {
        public new static readonly string ussClassName = "unity-slider-int";
        public SliderInt() : this(null, 0, 10) { }
        public SliderInt(int start, int end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0) : this(null, start, end, direction, pageSize) { }

        public SliderInt(string label, int start = 0, int end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0)
            : base(label, start, end, direction)
        {
            AddToClassList(ussClassName);
            SetValueWithoutNotify(start);
        }

        internal override int SliderLerp(int a, int b, float t) => (int)Math.Round(a + (b - a) * t);
        internal override float SliderNormalize(int v, int a, int b) => b == a ? 0 : Mathf.Clamp01((float)(v - a) / (b - a));
        internal override string ToText(int v) => v.ToString(CultureInfo.InvariantCulture);
        internal override bool FromText(string s, out int v) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
    }
}
