/*
 * Layer-reference output port wrapper with no inline field.
 */
using SymeVex.ModularSystemV2;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Layer参照の出力Wrapper。OnNext(LayerRef) で値をpushする。
    /// </summary>
    public class LayerOutput : IPortWrapper
    {
        Port port;

        public Port Port
        {
            get => port;
            set
            {
                port = value;
                if (port != null)
                {
                    port.Direction = PortDirection.Output;
                    port.DataType = typeof(LayerRef);
                }
            }
        }

        public bool HasInlineField => false;

        public VisualElement CreateInlineField() => null;

        public void OnNext(LayerRef value)
        {
            // Does nothing while no port is assigned. Forces a notification, so sending the same
            // reference again still reaches listeners.
            Port?.Value.SetValueAndForceNotify(value);
        }
    }
}
