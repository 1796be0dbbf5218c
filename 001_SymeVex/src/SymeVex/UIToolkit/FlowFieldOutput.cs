/*
 * Output-side FlowField wrapper that remembers the last value sent through OnNext and forwards it
 * to the port with forced notification. Value stays readable with no port assigned, in which case
 * OnNext only stores it.
 */
using UnityEngine.UIElements;
using UniRx;
using SymeVex.ModularSystemV2;

namespace SymeVex.UIToolkit
{
    public class FlowFieldOutput : IPortWrapper
    {
        private Port port;
        public bool HasInlineField => false;
        public VisualElement CreateInlineField() => null;
        public Port Port
        {
            get => port;
            set
            {
                port = value;
                if (port == null)
                {
                    return;
                }
                port.Direction = PortDirection.Output;
                port.DataType = typeof(FlowField);
            }
        }

        private FlowField value;
        public FlowField Value => value;

        public void OnNext(FlowField flowField)
        {
            value = flowField;
            this.port?.Value.SetValueAndForceNotify(flowField);
        }
    }
}
