/*
 * Exposes a graph port as an output for PathData and remembers the last value sent, so it can be
 * read back through Value.
 */
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.ModularSystemV2;
using SymeVex;

namespace SymeVex.UIToolkit
{
    public class PathOutput : IPortWrapper
    {
        private Port port;
        private PathData pathData;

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
                port.DataType = typeof(PathData);
            }
        }

        public PathData Value => pathData;

        /// <summary>
        /// The value is stored even while no port is attached. Force-notify pushes it to connected
        /// inputs even when it equals the previous one.
        /// </summary>
        public void OnNext(PathData value)
        {
            pathData = value;
            port?.Value.SetValueAndForceNotify(value);
        }
    }
}
