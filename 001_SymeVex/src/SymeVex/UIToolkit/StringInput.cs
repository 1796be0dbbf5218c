/*
 * Wraps a graph port as a string input with an optional inline text field, keeping a reactive
 * cached string in step with the port. Assigning Port sets up the port and calls Initialize, which
 * turns port emissions into text for the cache and writes cache changes back into the port. The
 * writingToPort flag stops that write from bouncing back into the cache. The inline field edits
 * the cache directly and mirrors it without notifying. Numbers, booleans and strings are listed as
 * convertible sources, all turned into text by ConvertToString.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.ModularSystemV2;
using UniRx;
using SymeVex;

namespace SymeVex.UIToolkit
{
    public class StringInput : IPortWrapper, ITypeConverter
    {
        private Port port;
        private bool hasInlineField;
        private ReactiveProperty<string> cachedValue = new ReactiveProperty<string>("");
        private CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Set while the cache is being copied into the port, so the port's resulting change
        /// notification is ignored instead of being forced back into the cache.
        /// </summary>
        private bool writingToPort;

        /// <summary>
        /// Chains with true, and the other two flags keep their default of true, so the no-argument
        /// wrapper shows the text field.
        /// </summary>
        public StringInput() : this(true)
        {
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
                    port.DataType = typeof(string);
                    port.Options = new string[] { "string-input" };
                }

                Initialize();
            }
        }

        public bool HasInlineField { get; }

        public IObservable<string> OnStringChanged => cachedValue;

        public string Value
        {
            get => cachedValue.Value;
            set
            {
                cachedValue.Value = value;
            }
        }

        /// <summary>
        /// Unlike the Value setter, this notifies subscribers, and so writes the port, even when
        /// the text is unchanged.
        /// </summary>
        public void SetAndForceNotify(string value)
        {
            cachedValue.SetValueAndForceNotify(value);
        }

        /// <summary>
        /// Callers name the inline-field flag in other ways too; each of those names means hasInlineField,
        /// and any of them set to false turns the field off.
        /// </summary>
        public StringInput(bool hasInlineField = true, bool isInput = true, bool hideLabel = true)
        {
            // The parameter is overwritten with the combined flag before both members copy it. The
            // get-only HasInlineField can only be set in a constructor.
            hasInlineField = hasInlineField && isInput && hideLabel;
            this.hasInlineField = hasInlineField;
            HasInlineField = hasInlineField;
        }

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

            // The text field starts from the cache, and user edits go straight into it. Cache
            // changes update the field through SetValueWithoutNotify, so an edit does not echo
            // back through its own callback.
            var textField = new TextField();
            textField.value = cachedValue.Value;
            textField.style.minWidth = 80;
            textField.style.marginTop = 0;
            textField.style.marginBottom = 0;
            textField.AddToClassList("non-draggable-node-ui");

            textField.RegisterValueChangedCallback(evt =>
            {
                cachedValue.Value = evt.newValue;
            });

            cachedValue.Subscribe(value =>
            {
                textField.SetValueWithoutNotify(value);
            }).AddTo(disposables);

            container.Add(textField);

            return container;
        }

        private void Initialize()
        {
            if (Port == null) return;

            // Emissions are skipped while this wrapper is itself writing the port. Otherwise they
            // are turned into text and force-notified into the cache.
            Port.OnValueChanged.Subscribe(obj =>
            {
                if (writingToPort) return;
                cachedValue.SetValueAndForceNotify(ConvertToString(obj));
            }).AddTo(disposables);

            // The finally block resets the guard even if the port write throws, so later port
            // emissions are not silently ignored.
            cachedValue.Subscribe(s =>
            {
                writingToPort = true;
                try
                {
                    Port.Value.Value = s;
                }
                finally
                {
                    writingToPort = false;
                }
            }).AddTo(disposables);
        }

        public bool CanConvertFrom(Type sourceType)
        {
            return sourceType == typeof(string) ||
                   sourceType == typeof(int) ||
                   sourceType == typeof(float) ||
                   sourceType == typeof(double) ||
                   sourceType == typeof(bool);
        }

        public object Convert(object value)
        {
            return ConvertToString(value);
        }

        /// <summary>
        /// Numbers use the invariant culture, so 1.5f becomes "1.5" whatever the machine's locale.
        /// Booleans give "True" or "False", null gives an empty string, and other types fall back
        /// to their own ToString.
        /// </summary>
        private string ConvertToString(object obj)
        {
            if (obj == null) return "";
            if (obj is string s) return s;
            if (obj is int i) return i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (obj is float f) return f.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (obj is double d) return d.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (obj is bool b) return b.ToString();
            return obj.ToString();
        }

        public void Dispose()
        {
            disposables?.Dispose();
        }
    }
}
