// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): basic controls as data plus their events: TextElement,
// Label, Button, Image, TemplateContainer, Foldout, ProgressBar; INotifyValueChanged and ChangeEvent sending.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    internal static class ValueChange
    {
        /// <summary>Sets a value and, when the element is in a panel, sends ChangeEvent (as Unity's controls do).</summary>
        internal static void Set<T>(VisualElement ve, T previous, T next, Action<T> setWithoutNotify)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(previous, next)) return;
            setWithoutNotify(next);
            if (ve.panel == null) return;
            using (var evt = ChangeEvent<T>.GetPooled(previous, next))
            {
                evt.target = ve;
                ve.SendEvent(evt);
            }
        }
    }

    public class TextElement : VisualElement, INotifyValueChanged<string>
    {
        public static readonly string ussClassName = "unity-text-element";
        string m_Text = string.Empty;

        public TextElement() { AddToClassList(ussClassName); }

        /// <summary>
        /// Setting text here never sends ChangeEvent&lt;string&gt;; Unity's TextElement routes text
        /// through its value property, so a change sends that event when the element is in a panel.
        /// </summary>
        public virtual string text
        {
            get => m_Text;
            set
            {
                value ??= string.Empty;
                if (m_Text == value) return;
                m_Text = value;
                elementPanel?.MarkLayoutDirty();
                MarkDirtyRepaint();
            }
        }

        public bool enableRichText { get; set; } = true;

        string INotifyValueChanged<string>.value
        {
            get => text;
            set => ValueChange.Set(this, text, value ?? string.Empty, v => text = v);
        }

        void INotifyValueChanged<string>.SetValueWithoutNotify(string newValue) => text = newValue;

        internal string PlainText => enableRichText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";

        internal override Vector2 MeasureContent(float width, float height) =>
            TextMetrics.Measure(PlainText, resolvedStyle.fontSize, resolvedStyle.whiteSpace == WhiteSpace.NoWrap || resolvedStyle.whiteSpace == WhiteSpace.Pre ? float.NaN : width);
    }

    /// <summary>Text size with a fixed average glyph width (0.55 em) and a line height of 1.3 em.</summary>
    internal static class TextMetrics
    {
        internal static Vector2 Measure(string s, float fontSize, float wrapWidth)
        {
            if (string.IsNullOrEmpty(s)) return new Vector2(0, fontSize * 1.3f);
            float glyph = fontSize * 0.55f, lineHeight = fontSize * 1.3f;
            float maxW = 0; int lines = 0;
            foreach (var raw in s.Split('\n'))
            {
                float w = raw.Length * glyph;
                int n = 1;
                // Wrapping only divides the line width by wrapWidth and rounds up, not by words:
                // 40 characters at font size 20 measure 40 * 11 = 440 px, and with wrapWidth 200
                // that gives Ceiling(2.2) = 3 lines, 200 px wide. Unity breaks at word boundaries
                // with real glyph widths, so its counts can differ.
                if (!float.IsNaN(wrapWidth) && wrapWidth > glyph && w > wrapWidth)
                {
                    n = (int)Math.Ceiling(w / wrapWidth);
                    w = wrapWidth;
                }
                maxW = Math.Max(maxW, w);
                lines += n;
            }
            return new Vector2(maxW, lines * lineHeight);
        }
    }

    public class Label : TextElement
    {
        public new static readonly string ussClassName = "unity-label";
        public Label() : this(string.Empty) { }
        public Label(string text) { AddToClassList(ussClassName); this.text = text; }
    }

    public class Button : TextElement
    {
        public new static readonly string ussClassName = "unity-button";
        Clickable m_Clickable;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            AddToClassList(ussClassName);
            focusable = true;
            tabIndex = 0;
            clickable = new Clickable(clickEvent);
        }

        public Clickable clickable
        {
            get => m_Clickable;
            set
            {
                if (m_Clickable != null && m_Clickable.target == this) this.RemoveManipulator(m_Clickable);
                m_Clickable = value;
                if (m_Clickable != null) this.AddManipulator(m_Clickable);
            }
        }

        public event Action clicked
        {
            add { if (m_Clickable == null) clickable = new Clickable(value); else m_Clickable.clicked += value; }
            remove { if (m_Clickable != null) m_Clickable.clicked -= value; }
        }
    }

    public class Image : VisualElement
    {
        public static readonly string ussClassName = "unity-image";
        Texture m_Image;

        public Image() { AddToClassList(ussClassName); }

        public Texture image { get => m_Image; set { m_Image = value; elementPanel?.MarkLayoutDirty(); MarkDirtyRepaint(); } }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;

        // an image without a set size takes its texture's size
        internal override Vector2 MeasureContent(float width, float height) => m_Image != null ? new Vector2(m_Image.width, m_Image.height) : default;
    }

    public class TemplateContainer : VisualElement
    {
        public TemplateContainer() : this(null) { }
        public TemplateContainer(string templateId) { this.templateId = templateId; }
        public string templateId { get; }
    }

    public class Foldout : VisualElement, INotifyValueChanged<bool>
    {
        public static readonly string ussClassName = "unity-foldout";
        public static readonly string toggleUssClassName = ussClassName + "__toggle";
        public static readonly string contentUssClassName = ussClassName + "__content";
        readonly Toggle m_Toggle;
        readonly VisualElement m_Container;
        bool m_Value = true;

        public Foldout()
        {
            AddToClassList(ussClassName);
            m_Toggle = new Toggle { value = true };
            m_Toggle.AddToClassList(toggleUssClassName);
            m_Toggle.RegisterValueChangedCallback(evt => { value = m_Toggle.value; evt.StopPropagation(); });
            hierarchy.Add(m_Toggle);
            m_Container = new VisualElement { name = "unity-content" };
            m_Container.AddToClassList(contentUssClassName);
            hierarchy.Add(m_Container);
        }

        public override VisualElement contentContainer => m_Container;
        public string text { get => m_Toggle.text; set => m_Toggle.text = value; }

        public bool value
        {
            get => m_Value;
            set => ValueChange.Set(this, m_Value, value, SetValueWithoutNotify);
        }

        public void SetValueWithoutNotify(bool newValue)
        {
            m_Value = newValue;
            m_Toggle.SetValueWithoutNotify(newValue);
            m_Container.style.display = newValue ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    public class ProgressBar : VisualElement, INotifyValueChanged<float>
    {
        public static readonly string ussClassName = "unity-progress-bar";
        readonly Label m_Title;
        readonly VisualElement m_Progress;
        float m_Value;

        public ProgressBar()
        {
            AddToClassList(ussClassName);
            var background = new VisualElement();
            background.AddToClassList(ussClassName + "__background");
            m_Progress = new VisualElement();
            m_Progress.AddToClassList(ussClassName + "__progress");
            m_Progress.style.position = Position.Absolute;
            m_Progress.style.left = 0; m_Progress.style.top = 0; m_Progress.style.bottom = 0;
            m_Title = new Label();
            m_Title.AddToClassList(ussClassName + "__title");
            background.Add(m_Progress);
            background.Add(m_Title);
            hierarchy.Add(background);
            UpdateProgress();
        }

        /// <summary>
        /// Changing lowValue or highValue does not redraw the bar here; it updates only on the next
        /// value change. Unity's ProgressBar recomputes the progress from the current value when
        /// either bound is set.
        /// </summary>
        public float lowValue { get; set; }
        public float highValue { get; set; } = 100f;
        public string title { get => m_Title.text; set => m_Title.text = value; }

        public float value
        {
            get => m_Value;
            set => ValueChange.Set(this, m_Value, value, SetValueWithoutNotify);
        }

        public void SetValueWithoutNotify(float newValue)
        {
            m_Value = newValue;
            UpdateProgress();
        }

        void UpdateProgress()
        {
            float range = highValue - lowValue;
            float t = range == 0 ? 0 : Mathf.Clamp01((m_Value - lowValue) / range);
            m_Progress.style.width = Length.Percent(t * 100f);
        }
    }
}
