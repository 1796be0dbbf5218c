/*
 * Carries boolean values through graph ports. BoolInput binds to an input port, converts whatever
 * the port delivers into a bool and keeps it in a reactive cache that is written back to the port;
 * it can also build a toggle that edits the same cache. BoolOutput forces each value out through
 * an output port. A Unit arriving on the input acts as a trigger and becomes a one-frame true
 * pulse. The inline toggle, the port and Value all read and write the one cachedValue, so a change
 * from any of them reaches the others.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class BoolInput : IPortWrapper, ITypeConverter
    {
        private Port port;
        private readonly bool hasInlineField;
        private ReactiveProperty<bool> cachedValue = new ReactiveProperty<bool>();
        private CompositeDisposable disposables = new CompositeDisposable();

        public BoolInput() : this(true) { }

        /// <summary>
        /// Callers name the inline-field flag in other ways too; each of those names means hasInlineField,
        /// and any of them set to false turns the field off.
        /// </summary>
        public BoolInput(bool hasInlineField = true, bool isInput = true, bool isInputFixed = true, bool hasToggle = true, bool exposeField = true)
        {
            // The inline field exists only when every flag is true; for example, passing
            // hasToggle: false alone yields no field.
            hasInlineField = hasInlineField && isInput && isInputFixed && hasToggle && exposeField;
            this.hasInlineField = hasInlineField;
            HasInlineField = hasInlineField;
        }

        public Port Port
        {
            get => port;
            set
            {
                port = value;
                if (port != null)
                {
                    port.Direction = PortDirection.Input;
                    port.Wrapper = this;
                    port.DataType = typeof(bool);
                    port.Options = new[] { "bool-input" };
                }

                Initialize();
            }
        }

        public bool HasInlineField { get; }
        
        public IObservable<bool> OnBoolChanged => cachedValue;

        public VisualElement CreateInlineField()
        {
            if (!HasInlineField) return null;

            var container = new VisualElement();
            container.AddToClassList("port-inline-field");
            container.style.flexDirection = FlexDirection.Row;
            container.style.backgroundColor = new Color(0.15f, 0.15f, 0.18f);
            container.style.borderTopLeftRadius = 3;
            container.style.borderTopRightRadius = 3;
            container.style.borderBottomLeftRadius = 3;
            container.style.borderBottomRightRadius = 3;
            container.style.paddingLeft = 4;
            container.style.paddingRight = 4;
            container.style.paddingTop = 1;
            container.style.paddingBottom = 1;
            container.style.marginRight = 4;
            
            var toggle = new Toggle();
            toggle.value = cachedValue.Value;
            toggle.style.marginTop = 0;
            toggle.style.marginBottom = 0;
            toggle.AddToClassList("non-draggable-node-ui");
            
            // Edits from the toggle go through the plain setter, so they notify only when the
            // value actually changes, and then they flow on to the port.
            toggle.RegisterValueChangedCallback(evt =>
            {
                cachedValue.Value = evt.newValue;
            });
            
            // Updates the toggle without raising its change event, so a value coming from the port
            // does not echo back through the callback above. The subscription also sets the
            // toggle's state at once.
            cachedValue.Subscribe(value =>
            {
                toggle.SetValueWithoutNotify(value);
            }).AddTo(disposables);
            
            container.Add(toggle);
            
            return container;
        }

        public bool Value
        {
            get => cachedValue.Value;
            set => cachedValue.Value = value;
        }

        private void Initialize()
        {
            if (Port == null) return;

            Port.OnValueChanged
                .Subscribe(obj =>
                {
                    if (obj is Unit)
                    {
                        // A Unit is a signal. The value goes true now and back to false after the
                        // next Update frame, so subscribers see true followed by false even though
                        // no false was sent.
                        cachedValue.SetValueAndForceNotify(true);

                        Observable.TimerFrame(1, FrameCountType.Update)
                            .Subscribe(_ => cachedValue.SetValueAndForceNotify(false))
                            .AddTo(disposables);
                    }
                    else
                    {
                        cachedValue.SetValueAndForceNotify(ConvertToBool(obj));
                    }
                })
                .AddTo(disposables);

            // Also pushes the current cached value to the port as soon as it is bound.
            cachedValue
                .Subscribe(b => Port.Value.Value = b)
                .AddTo(disposables);
        }

        public bool CanConvertFrom(Type sourceType)
        {
            return sourceType == typeof(bool)
                || sourceType == typeof(int)
                || sourceType == typeof(float)
                || sourceType == typeof(double)
                || sourceType == typeof(string)
                || sourceType == typeof(Unit);
        }

        public object Convert(object value)
        {
            return ConvertToBool(value);
        }

        /// <summary>
        /// Numbers count as true only at 1 or above: 0.5f and -3 give false, and 2 gives true.
        /// Strings follow bool.TryParse, so "True" and "false" parse, while "yes" gives false. Null
        /// and any other type also give false.
        /// </summary>
        private bool ConvertToBool(object obj)
        {
            if (obj == null) return false;
            
            if (obj is bool boolVal)
                return boolVal;
            
            if (obj is int intVal)
                return intVal >= 1;
            
            if (obj is float floatVal)
                return floatVal >= 1f;
            
            if (obj is double doubleVal)
                return doubleVal >= 1.0;
            
            if (obj is long longVal)
                return longVal >= 1L;
            
            if (obj is string strVal && bool.TryParse(strVal, out bool result))
                return result;
            
            return false;
        }

        public void Dispose()
        {
            disposables?.Dispose();
        }
    }

    public class BoolOutput : IPortWrapper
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
                if (port != null)
                {
                    port.Direction = PortDirection.Output;
                    port.DataType = typeof(bool);
                }
            }
        }

        public void OnNext(bool value)
        {
            // Forces a notify, so sending the same value twice still reaches the port each time.
            Port.Value.SetValueAndForceNotify(value);
        }
    }
}
