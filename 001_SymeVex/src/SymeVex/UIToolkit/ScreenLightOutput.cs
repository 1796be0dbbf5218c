/*
 * Exposes a graph port as an output for ScreenLightData and remembers the last value sent, so it
 * can be read back through Value.
 */
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.ModularSystemV2;
using SymeVex;

namespace SymeVex.UIToolkit
{
    public class ScreenLightOutput : IPortWrapper
    {
        private Port port;
        private ScreenLightData lightData;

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
                if (port == null) return;

                port.Direction = PortDirection.Output;
                port.DataType = typeof(ScreenLightData);
            }
        }

        public ScreenLightData Value => lightData;

        /// <summary>
        /// Stores the value even with no port attached. When a port exists, force-notify delivers
        /// it even if it repeats.
        /// </summary>
        public void OnNext(ScreenLightData value)
        {
            lightData = value;
            port?.Value.SetValueAndForceNotify(value);
        }
    }
}
