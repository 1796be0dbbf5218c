/*
 * Exposes an int input port as a UniRx reactive value that an optional inline number field can
 * edit. Assigning Port sets up the port and subscribes in both directions: incoming port values
 * are converted to int and force-pushed into cachedValue, and every cachedValue change is written
 * back to the port's value. A Unit arriving on the port is treated as a trigger and becomes a
 * one-frame pulse of 1 followed by 0. Dispose ends these subscriptions and any the inline field
 * added.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Int型の入力Wrapper
    /// </summary>
    public class IntInput : IPortWrapper, ITypeConverter
    {
        Port port;
        bool hasInlineField;
        ReactiveProperty<int> cachedValue = new ReactiveProperty<int>();
        CompositeDisposable disposables = new CompositeDisposable();

        public IntInput() : this(true) { }
        
        /// <summary>
        /// Callers name the inline-field flag in other ways too; each of those names means hasInlineField,
        /// and any of them set to false turns the field off.
        /// </summary>
        public IntInput(bool hasInlineField = true, bool isActive = true, bool exposeAsPortWhenConnected = true, bool isInput = true, bool isDelegateInput = true, bool isConnectionOptional = true, bool hideLabel = true)
        {
            // For example, new IntInput(true, isActive: false) ends up with no inline field,
            // because one false flag makes the whole AND false.
            hasInlineField = hasInlineField && isActive && exposeAsPortWhenConnected && isInput && isDelegateInput && isConnectionOptional && hideLabel;
            this.hasInlineField = hasInlineField;
            // HasInlineField is a get-only property, so this constructor is the only place it can
            // be set.
            HasInlineField = hasInlineField;
        }

        #region IPortWrapper interface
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
                    port.DataType = typeof(int);
                    port.Options = new string[] { "int-input", "number" };
                }
                // Runs even when the port is null; Initialize then returns without subscribing.
                Initialize();
            }
        }

        public bool HasInlineField { get; }
        #endregion

        public IObservable<int> OnIntChanged => cachedValue;
        public int Value
        {
            get => cachedValue.Value;
            set => cachedValue.Value = value;
        }

        #region Inline Field UI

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

            // The helper receives the shared disposables, so any subscriptions it makes end when
            // this wrapper is disposed.
            var intField = ModuleUIHelper.CreateInlineIntField(cachedValue, disposables, 45f);
            container.Add(intField);

            return container;
        }

        #endregion

        void Initialize()
        {
            if (Port == null) return;

            // Input → IntInput
            Port.OnValueChanged
                .Subscribe(obj => {
                    // A Unit carries no number, so it is turned into a pulse: 1 now and 0 one
                    // frame later. Both values are force-notified, so listeners see the pulse even
                    // when the value was already 1 or 0.
                    if (obj is Unit)
                    {
                        cachedValue.SetValueAndForceNotify(1);
                        Observable.TimerFrame(1).Subscribe(_ => cachedValue.SetValueAndForceNotify(0)).AddTo(disposables);
                    }
                    else
                    {
                        cachedValue.SetValueAndForceNotify(ConvertToInt(obj));
                    }
                })
                .AddTo(disposables);

            // ReactiveProperty → Port
            cachedValue.Subscribe(i =>
            {
                Port.Value.Value = i;
            })
            .AddTo(disposables);
        }

        public bool CanConvertFrom(System.Type sourceType)
        {
            return sourceType == typeof(int) ||
                   sourceType == typeof(float) ||
                   sourceType == typeof(double) ||
                   sourceType == typeof(long) ||
                   sourceType == typeof(bool) ||
                   sourceType == typeof(Unit);
        }
        public object Convert(object value)
        {
            return ConvertToInt(value);
        }

        int ConvertToInt(object obj)
        {
            if (obj == null) return 0;

            if (obj is int i) return i;
            // The float and double casts truncate toward zero, so 2.9 becomes 2 and -2.9 becomes
            // -2.
            if (obj is float f) return (int)f;
            if (obj is double d) return (int)d;
            if (obj is long l) return (int)l;
            if (obj is bool b) return b ? 1 : 0;

            // Strings are parsed here even though CanConvertFrom does not list string; text that
            // does not parse gives 0.
            if (obj is string s && int.TryParse(s, out int parsed))
            {
                return parsed;
            }

            return 0;
        }
        public void Dispose()
        {
            disposables?.Dispose();
        }
    }
}
