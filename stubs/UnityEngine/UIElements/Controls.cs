// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): basic controls as data plus their events: BindableElement,
// TextElement, Label, Button, RepeatButton, Image, Box, GroupBox, TemplateContainer, Foldout, ProgressBar.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public interface IBindable
    {
        string bindingPath { get; set; }
    }

    public class BindableElement : VisualElement, IBindable
    {
        public string bindingPath { get; set; }
    }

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

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.UnregisterCallback(callback);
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

    public class TextElement : BindableElement, INotifyValueChanged<string>
    {
        public static readonly string ussClassName = "unity-text-element";
        string m_Text = string.Empty;

        public TextElement() { AddToClassList(ussClassName); }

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
        public bool parseEscapeSequences { get; set; }
        public bool displayTooltipWhenElided { get; set; } = true;
        public bool isElided { get; internal set; }

        string INotifyValueChanged<string>.value
        {
            get => text;
            set => ValueChange.Set(this, text, value ?? string.Empty, v => text = v);
        }

        void INotifyValueChanged<string>.SetValueWithoutNotify(string newValue) => text = newValue;

        internal string PlainText => enableRichText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";

        /// <summary>Text size with a fixed average glyph width (0.55 em) and a line height of 1.3 em.</summary>
        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode) =>
            TextMetrics.Measure(textToMeasure, resolvedStyle.fontSize, resolvedStyle.whiteSpace != WhiteSpace.NoWrap && widthMode != MeasureMode.Undefined ? width : float.NaN);

        internal override Vector2 MeasureContent(float width, float height) =>
            TextMetrics.Measure(PlainText, resolvedStyle.fontSize, resolvedStyle.whiteSpace == WhiteSpace.NoWrap || resolvedStyle.whiteSpace == WhiteSpace.Pre ? float.NaN : width);

        public enum MeasureMode { Undefined, Exactly, AtMost }
    }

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

        public Texture2D iconImage { get; set; }
    }

    public class RepeatButton : TextElement
    {
        public new static readonly string ussClassName = "unity-repeat-button";
        Clickable m_Clickable;
        public RepeatButton() { AddToClassList(ussClassName); }
        public RepeatButton(Action clickEvent, long delay, long interval) : this() { SetAction(clickEvent, delay, interval); }

        public void SetAction(Action clickEvent, long delay, long interval)
        {
            if (m_Clickable != null) this.RemoveManipulator(m_Clickable);
            m_Clickable = new Clickable(clickEvent, delay, interval);
            this.AddManipulator(m_Clickable);
        }
    }

    public class Image : VisualElement
    {
        public static readonly string ussClassName = "unity-image";
        Texture m_Image;
        Sprite m_Sprite;

        public Image() { AddToClassList(ussClassName); }

        public Texture image { get => m_Image; set { m_Image = value; if (value != null) { m_Sprite = null; vectorImage = null; } elementPanel?.MarkLayoutDirty(); MarkDirtyRepaint(); } }
        public Sprite sprite { get => m_Sprite; set { m_Sprite = value; if (value != null) { m_Image = null; vectorImage = null; } elementPanel?.MarkLayoutDirty(); MarkDirtyRepaint(); } }
        public VectorImage vectorImage { get; set; }
        public Rect sourceRect { get; set; }
        public Rect uv { get; set; } = new Rect(0, 0, 1, 1);
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
        public Color tintColor { get; set; } = Color.white;

        internal override Vector2 MeasureContent(float width, float height)
        {
            if (m_Image != null) return new Vector2(m_Image.width, m_Image.height);
            if (m_Sprite != null) return new Vector2(m_Sprite.rect.width, m_Sprite.rect.height);
            return default;
        }
    }

    public class Box : VisualElement
    {
        public static readonly string ussClassName = "unity-box";
        public Box() { AddToClassList(ussClassName); }
    }

    public class GroupBox : BindableElement
    {
        public static readonly string ussClassName = "unity-group-box";
        readonly Label m_TitleLabel;
        public GroupBox() : this(null) { }
        public GroupBox(string text)
        {
            AddToClassList(ussClassName);
            m_TitleLabel = new Label(text ?? string.Empty);
            m_TitleLabel.AddToClassList(ussClassName + "__label");
            hierarchy.Add(m_TitleLabel);
            m_TitleLabel.style.display = string.IsNullOrEmpty(text) ? DisplayStyle.None : DisplayStyle.Flex;
        }

        public string text
        {
            get => m_TitleLabel.text;
            set { m_TitleLabel.text = value; m_TitleLabel.style.display = string.IsNullOrEmpty(value) ? DisplayStyle.None : DisplayStyle.Flex; }
        }
    }

    public class TemplateContainer : BindableElement
    {
        VisualElement m_ContentContainer;
        public TemplateContainer() : this(null) { }
        public TemplateContainer(string templateId) { this.templateId = templateId; m_ContentContainer = this; }
        public string templateId { get; private set; }
        public VisualTreeAsset templateSource { get; internal set; }
        public override VisualElement contentContainer => m_ContentContainer;
        internal void SetContentContainer(VisualElement e) => m_ContentContainer = e ?? this;
    }

    public class Foldout : BindableElement, INotifyValueChanged<bool>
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

        public Toggle toggle => m_Toggle;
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

    public class ProgressBar : BindableElement, INotifyValueChanged<float>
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
