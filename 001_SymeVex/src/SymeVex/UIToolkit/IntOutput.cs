/*
 * Int output port wrapper. Callers push values with OnNext, and it has no inline field.
 */
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Int型の出力Wrapper
    /// </summary>
    public class IntOutput : IPortWrapper
    {
        Port port;

        #region IPortWrapper interface
        public Port Port
        {
            get => port;
            set
            {
                port = value;
                if (port != null)
                {
                    port.Direction = PortDirection.Output;
                    port.DataType = typeof(int);
                }
            }
        }

        public bool HasInlineField => false;

        public VisualElement CreateInlineField()
        {
            return null;
        }
        #endregion

        public void OnNext(int value)
        {
            // Forces a notification, so sending the same number twice still reaches listeners.
            // Port must be assigned before this is called.
            Port.Value.SetValueAndForceNotify(value);
        }
    }
}
