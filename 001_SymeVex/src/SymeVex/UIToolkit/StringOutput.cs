/*
 * Exposes a graph port as an output for string values, pushing each value given to OnNext straight
 * into the port.
 */
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.ModularSystemV2;
using SymeVex;

namespace SymeVex.UIToolkit
{
    public class StringOutput : IPortWrapper
    {
        private Port port;

        public bool HasInlineField { get { return false; } }

        public VisualElement CreateInlineField()
        {
            return null;
        }

        public Port Port
        {
            get => port;
            set
            {
                port = value;
                if (port != null)
                {
                    port.Direction = PortDirection.Output;
                    port.DataType = typeof(string);
                }
            }
        }

        /// <summary>
        /// Port must be assigned before calling, since its value is used directly. Force-notify
        /// delivers the text even when it repeats, and no copy is kept here.
        /// </summary>
        public void OnNext(string value)
        {
            Port.Value.SetValueAndForceNotify(value);
        }
    }
}
