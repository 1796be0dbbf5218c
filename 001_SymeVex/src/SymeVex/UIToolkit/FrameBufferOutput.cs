/*
 * Output-side FrameBuffer wrapper: OnNext records the frame in Value and, when a port is assigned,
 * forces it onto the port so sending the same buffer instance again still notifies listeners.
 */
using UnityEngine.UIElements;
using UniRx;
using SymeVex.ModularSystemV2;

namespace SymeVex.UIToolkit
{
    public class FrameBufferOutput : IPortWrapper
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
                port.DataType = typeof(FrameBuffer);
            }
        }

        /// <summary>
        /// Holds the last frame given to OnNext, or null before the first call.
        /// </summary>
        private FrameBuffer value;
        public FrameBuffer Value => value;

        public void OnNext(FrameBuffer frameBuffer)
        {
            value = frameBuffer;
            this.port?.Value.SetValueAndForceNotify(frameBuffer);
        }
    }
}
