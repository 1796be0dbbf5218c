// Stand-in for HSV Color Picker (HSVPicker.ColorPicker): the picked colour and its change event; the picker's
// sliders and swatches are not drawn.
using System;
using UnityEngine;
using UnityEngine.Events;

namespace HSVPicker
{
    [Serializable]
    public partial class ColorChangedEvent : UnityEvent<Color> { }

    public partial class ColorPicker : MonoBehaviour
    {
        Color _color = Color.red;
        public ColorChangedEvent onValueChanged = new ColorChangedEvent();

        public Color CurrentColor
        {
            get => _color;
            set
            {
                if (_color == value) return;
                _color = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}
