// Stand-in for Unity App UI (Unity.AppUI.UI): ColorField as data plus its ChangeEvent. No picker opens.
using UnityEngine;
using UnityEngine.UIElements;

namespace Unity.AppUI.UI
{
    public class ColorField : VisualElement, INotifyValueChanged<Color>
    {
        public const string ussClassName = "appui-colorfield";
        Color m_Value = Color.clear;

        public ColorField()
        {
            AddToClassList(ussClassName);
            focusable = true;
        }

        public Color value
        {
            get => m_Value;
            set
            {
                if (m_Value == value) return;
                var previous = m_Value;
                SetValueWithoutNotify(value);
                if (panel == null) return;
                using (var evt = ChangeEvent<Color>.GetPooled(previous, value))
                {
                    evt.target = this;
                    SendEvent(evt);
                }
            }
        }

        public void SetValueWithoutNotify(Color newValue)
        {
            m_Value = newValue;
            MarkDirtyRepaint();
        }
    }
}
