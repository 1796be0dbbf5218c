/*
 * Defines the trigger port wrappers: TriggerInput turns incoming values into Unit pulses, and
 * TriggerOutput emits them. Assigning a Port to either wrapper stamps its direction, Unit data
 * type and option tag onto it. TriggerInput then subscribes to the port's values and republishes
 * qualifying ones through OnTriggerChanged. Because TriggerInput also implements ITypeConverter,
 * PortTypeSystem.CanCast lets bool, int, float and double outputs connect to it.
 */
using System;
using UniRx;
using UnityEngine;

namespace SymeVex.UIToolkit
{
    // Explicit trigger input. Its data type is Unit; bool/int/float/double
    // values fire on their rising edge, Unit values fire every time.
    public class TriggerInput : IPortWrapper, ITypeConverter, IConnectionBaselineSink
    {
        private Port port;
        private readonly bool hasInlineField;
        /// <summary>
        /// Level of the last non-Unit value, used to detect the change from low to high.
        /// </summary>
        private bool wasHigh;
        public Port Port 
        { 
            get => port; 
            // The wrapper is registered on the port before Initialize subscribes, and Initialize
            // does nothing when the port is set to null.
            set 
            {
                port = value;
                if (port != null)
                {
                    port.Direction = PortDirection.Input;
                    port.Wrapper = this;
                    port.DataType = typeof(UniRx.Unit);
                    port.Options = new string[] { "trigger-input" };
                }
                Initialize();
            }
        }

        public bool HasInlineField { get; }

        /// <summary>
        /// Delegates to the full constructor with every flag true, so the inline field is on.
        /// </summary>
        public TriggerInput() : this(true) { }

        // Created at construction so OnTriggerChanged is non-null even before
        // a port is assigned.
        private readonly UniRx.Subject<UniRx.Unit> triggerSubject = new UniRx.Subject<UniRx.Unit>();
        private readonly UniRx.CompositeDisposable disposables = new UniRx.CompositeDisposable();

        /// <summary>
        /// Callers name the inline-field flag in other ways too; each of those names means hasInlineField,
        /// and any of them set to false turns the field off.
        /// </summary>
        public TriggerInput(bool hasInlineField = true, bool isActive = true, bool isInput = true, bool connectable = true, bool hasToggle = true, bool allowExternalInput = true)
        {
            hasInlineField = hasInlineField && isActive && isInput && connectable && hasToggle && allowExternalInput;
            this.hasInlineField = hasInlineField;
            HasInlineField = hasInlineField;
        }

        public IObservable<UniRx.Unit> OnTriggerChanged => triggerSubject;

        public void Fire()
        {
            triggerSubject.OnNext(UniRx.Unit.Default);
        }

        private void Initialize()
        {
            if (Port == null)
            {
                return;
            }

            // Example with int values 0, 1, 1, 0, 2: pulses fire on the first 1 and on the 2 only;
            // 0.5f stays low; any Unit value fires regardless of wasHigh and leaves it unchanged.
            Port.OnValueChanged.Subscribe(obj =>
            {
                if (obj is UniRx.Unit)
                {
                    triggerSubject.OnNext(UniRx.Unit.Default);
                    return;
                }

                var high = ShouldTrigger(obj);
                if (high && !wasHigh)
                {
                    triggerSubject.OnNext(UniRx.Unit.Default);
                }
                wasHigh = high;
            }).AddTo(disposables);
        }

        public void SeedConnectionBaseline(object value)
        {
            if (value is UniRx.Unit)
            {
                // Unit is a pulse, not a level, so it leaves the baseline as it is.
                return;
            }

            // Seeding the level with the current value means a source that is already high does
            // not fire on its next high value; it must drop low first.
            wasHigh = ShouldTrigger(value);
        }

        /// <summary>
        /// Values of 1 or more count as high, and unlisted types count as low.
        /// </summary>
        private bool ShouldTrigger(object obj)
        {
            if (obj is UniRx.Unit) return true;
            if (obj is bool b) return b;
            if (obj is int i) return i >= 1;
            if (obj is float f) return f >= 1f;
            if (obj is double d) return d >= 1.0;
            return false;
        }

        public bool CanConvertFrom(Type sourceType)
        {
            // Accepts the same types that ShouldTrigger reads, so a string output cannot connect.
            return sourceType == typeof(UniRx.Unit) || 
                   sourceType == typeof(bool) || 
                   sourceType == typeof(int) || 
                   sourceType == typeof(float) || 
                   sourceType == typeof(double);
        }

        public object Convert(object value)
        {
            // Values pass through unchanged; the port subscription interprets them.
            return value;
        }

        public UnityEngine.UIElements.VisualElement CreateInlineField()
        {
            if (!HasInlineField) return null;
            
            var container = ModuleUIHelper.CreateInlineContainer();
            // The button calls Fire, which pulses subscribers directly without touching the port
            // value or wasHigh.
            System.Action onPress = () => Fire();
            var button = ModuleUIHelper.CreateInlineButton("Trigger", onPress, 60f);
            container.Add(button);
            return container;
        }

        public void Dispose()
        {
            // Ends the port subscriptions first, then the subject behind OnTriggerChanged.
            disposables?.Dispose();
            triggerSubject?.Dispose();
        }
    }

    // Explicit trigger output.
    public class TriggerOutput : IPortWrapper
    {
        private Port port;
        public bool HasInlineField => false;
        public UnityEngine.UIElements.VisualElement CreateInlineField() => null;
        public Port Port 
        { 
            get => port; 
            set 
            {
                port = value;
                if (port != null)
                {
                    port.Direction = PortDirection.Output;
                    port.Wrapper = this;
                    port.DataType = typeof(UniRx.Unit);
                    port.Options = new string[] { "trigger-output" };
                }
            }
        }

        public void OnNext()
        {
            // Does nothing until a port is assigned; a connected TriggerInput fires on every Unit
            // it receives.
            Port?.FireEvent(UniRx.Unit.Default);
        }
    }
}
