/*
 * Output-side float wrapper: assigning Port marks it as a float output, and OnNext pushes each
 * value with forced notification, so sending the same number twice still reaches listeners; with
 * no port, OnNext does nothing.
 */
using UnityEngine.UIElements;
using UniRx;

namespace SymeVex.UIToolkit
{
    public class FloatOutput : IPortWrapper
    {
        private Port port;
        private bool hasInlineField;
        public bool HasInlineField { get; }
        public VisualElement CreateInlineField() => null;
        public Port Port
        {
            get => port;
            set
            {
                port = value;
                if (port != null)
                {
                    port.Direction = PortDirection.Output;
                    port.DataType = typeof(float);
                }
            }
        }

        public void OnNext(float value)
        {
            if (Port != null)
                Port.Value.SetValueAndForceNotify(value);
        }
    }
}
