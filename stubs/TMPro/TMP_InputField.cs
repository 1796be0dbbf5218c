// Stand-in for TextMesh Pro's input field and dropdown (TMPro.TMP_InputField, TMP_Dropdown): values plus their events.
// Setting a value raises its UnityEvent as TextMesh Pro does; the WithoutNotify variants do not. No keyboard input:
// OnSelect/OnDeselect are called by the event system in Unity and by a driver here.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public partial class TMP_InputField : Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] private SelectionEvent m_OnSelect = new SelectionEvent();
        private int m_StringPosition;

        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SelectionEvent onSelect { get => m_OnSelect; set => m_OnSelect = value; }

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        public int stringPosition { get => m_StringPosition; set => m_StringPosition = Mathf.Clamp(value, 0, m_Text.Length); }

        /// <summary>
        /// No character limit or content validation applies here, as this stub has neither setting,
        /// so the value is stored as given, unlike TextMesh Pro's field.
        /// </summary>
        protected virtual void SetText(string value, bool sendCallback)
        {
            value ??= string.Empty;
            if (m_Text == value) return;
            m_Text = value;
            m_StringPosition = Mathf.Min(m_StringPosition, m_Text.Length);
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
        }

        /// <summary>
        /// TextMesh Pro also activates the field for typing; this stub only raises onSelect.
        /// </summary>
        public virtual void OnSelect(BaseEventData eventData) => m_OnSelect.Invoke(m_Text);
        /// <summary>
        /// Raises only onEndEdit; TextMesh Pro also has an onDeselect event, which this stub lacks.
        /// </summary>
        public virtual void OnDeselect(BaseEventData eventData) => m_OnEndEdit.Invoke(m_Text);
    }

    public partial class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] private string m_Text;
            public string text { get => m_Text; set => m_Text = value; }
            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
        }

        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] private TMP_Text m_CaptionText;
        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] private int m_Value;
        [SerializeField] private DropdownEvent m_OnValueChanged = new DropdownEvent();

        public TMP_Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public int value { get => m_Value; set => SetValue(value, true); }
        public void SetValueWithoutNotify(int input) => SetValue(input, false);

        // As in TextMesh Pro: no change (and no event) when the value is the same or there are no options.
        private void SetValue(int value, bool sendCallback)
        {
            if (value == m_Value || m_Options.Count == 0) return;
            m_Value = Mathf.Clamp(value, 0, m_Options.Count - 1);
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }

        public void AddOptions(List<OptionData> options) { m_Options.AddRange(options); RefreshShownValue(); }

        public void AddOptions(List<string> options)
        {
            foreach (var option in options) m_Options.Add(new OptionData(option));
            RefreshShownValue();
        }

        public void ClearOptions() { m_Options.Clear(); m_Value = 0; RefreshShownValue(); }

        /// <summary>
        /// Only the caption text is set; TextMesh Pro also updates the caption image.
        /// </summary>
        public void RefreshShownValue()
        {
            if (m_CaptionText != null)
                m_CaptionText.text = m_Options.Count > 0 && m_Value >= 0 ? m_Options[Mathf.Min(m_Value, m_Options.Count - 1)].text ?? string.Empty : string.Empty;
        }
    }
}
