// Stand-in for KlakVJUI (Klak.VJUI.Knob): a rotary control holding a value and raising onValueChanged.
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Klak.VJUI
{
    public partial class Knob : MonoBehaviour
    {
        [Serializable] public class ValueChangedEvent : UnityEvent<float> { }

        [SerializeField] float _value;
        public ValueChangedEvent onValueChanged = new ValueChangedEvent();

        /// <summary>
        /// Changed only by code here; KlakVJUI's knob also follows pointer drags.
        /// </summary>
        public float value
        {
            get => _value;
            set
            {
                value = Mathf.Clamp01(value);
                if (_value == value) return;
                _value = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}
