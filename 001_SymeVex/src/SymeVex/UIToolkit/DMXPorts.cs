/*
 * Carries DMXFrame data through graph ports. DMXInput binds to an input port and turns each
 * incoming value into a fresh frame, held in a reactive cache whose data and mask arrays it
 * exposes. DMXOutput sends out frames, or a channel range taken from a byte array, through an
 * output port. Each frame the input caches or the output sends is a new DMXFrame built from the
 * source, not the instance that arrived.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class DMXInput : IPortWrapper, ITypeConverter
    {
        private Port port;
        private readonly bool hasInlineField;
        /// <summary>
        /// Starts from a new frame rather than null. Data and Mask still guard with ?. because
        /// Value can be set to null.
        /// </summary>
        private ReactiveProperty<DMXFrame> cachedValue = new ReactiveProperty<DMXFrame>(new DMXFrame());
        private CompositeDisposable disposables = new CompositeDisposable();
        
        public Port Port
        {
            get => port;
            set
            {
                port = value;
                
                if(port != null)
                {
                    port.Direction = PortDirection.Input;
                    port.Wrapper = this;
                    port.DataType = typeof(DMXFrame);
                    port.Options = new[] { "dmx-input" };
                }
                
                Initialize();
            }
        }

        public bool HasInlineField => hasInlineField;
        
        public IObservable<DMXFrame> OnDMXChanged => cachedValue;

        public DMXInput(bool hasInlineField = false)
        {
            this.hasInlineField = hasInlineField;
        }

        public VisualElement CreateInlineField()
        {
            // DMXポートは今のところシンプルに実装するため、インラインフィールドなし
            return null;
        }

        public DMXFrame Value
        {
            get => cachedValue.Value;
            set => cachedValue.Value = value;
        }

        public byte[] Data => cachedValue.Value?.data;
        public bool[] Mask => cachedValue.Value?.mask;

        private void Initialize()
        {
            if (Port == null) return;

            Port.OnValueChanged
                .Select(obj => ConvertToDMXFrame(obj))
                .Subscribe(frame =>
                {
                    cachedValue.SetValueAndForceNotify(frame);
                })
                .AddTo(disposables);
        }

        public bool CanConvertFrom(Type sourceType)
        {
            return sourceType == typeof(DMXFrame) || sourceType == typeof(byte[]);
        }

        public object Convert(object value)
        {
            return ConvertToDMXFrame(value);
        }

        /// <summary>
        /// Null and unsupported types give an empty new frame. A DMXFrame is rebuilt from its data
        /// and mask, so the cache does not hold the sender's instance.
        /// </summary>
        private DMXFrame ConvertToDMXFrame(object obj)
        {
            if (obj == null) return new DMXFrame();
            
            if (obj is DMXFrame frame)
                return new DMXFrame(frame.data, frame.mask);
            
            // Copies at most 512 bytes and marks all 512 mask entries as set. A 100-byte array
            // fills channels 0 to 99 and leaves the rest as the new frame holds them, yet every
            // channel counts as present.
            if (obj is byte[] byteArray)
            {
                var newFrame = new DMXFrame();
                Array.Copy(byteArray, newFrame.data, Math.Min(byteArray.Length, 512));
                for (int i = 0; i < 512; i++)
                    newFrame.mask[i] = true;
                return newFrame;
            }
            
            return new DMXFrame();
        }

        public void Dispose()
        {
            disposables?.Dispose();
        }
    }

    public class DMXOutput : IPortWrapper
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
                
                if(port != null)
                {
                    port.Direction = PortDirection.Output;
                    port.DataType = typeof(DMXFrame);
                }
            }
        }

        public void OnNext(DMXFrame frame)
        {
            // A null frame or an unbound port sends nothing. Otherwise the receiver gets a new
            // DMXFrame instance, not the caller's, forced out even if equal.
            if (Port != null && frame != null)
            {
                var frameCopy = new DMXFrame(frame.data, frame.mask);
                Port.Value.SetValueAndForceNotify(frameCopy);
            }
        }

        /// <summary>
        /// Passes the array with startChannel and channelCount to the DMXFrame constructor. A null
        /// array or an unbound port sends nothing.
        /// </summary>
        public void OnNext(byte[] data, int startChannel, int channelCount)
        {
            if (Port != null && data != null)
            {
                var frame = new DMXFrame(data, startChannel, channelCount);
                Port.Value.SetValueAndForceNotify(frame);
            }
        }
    }
}
