/*
 * Exposes a graph port as a RenderTexture output and keeps the last texture passed to OnNext. That
 * texture can be read through the RenderTexture property whether or not a port is attached.
 */
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.ModularSystemV2;
using SymeVex;

namespace SymeVex.UIToolkit
{
    public class RenderTextureOutput : IPortWrapper
    {
        private Port port;
        private RenderTexture renderTexture;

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
                    port.DataType = typeof(RenderTexture);
                }
            }
        }

        public RenderTexture RenderTexture => renderTexture;

        /// <summary>
        /// The texture is stored before the port check, so a value sent while no port is attached
        /// is kept but reaches no input. With a port attached, force-notify sends even a repeated
        /// texture.
        /// </summary>
        public void OnNext(RenderTexture value)
        {
            renderTexture = value;
            if (Port != null)
            {
                Port.Value.SetValueAndForceNotify(value);
            }
        }
    }
}
