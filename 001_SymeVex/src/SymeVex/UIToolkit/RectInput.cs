/*
 * Wraps a graph port as a Rect input with an optional inline editor of four number fields, keeping
 * a reactive cached Rect in step with the port. Assigning Port sets up the port and calls
 * Initialize, which sends port changes into the cache and cache changes back to the port. The
 * editor's fields each write one component into the cache and re-display whatever the cache holds.
 * Rect and Vector4 sources are accepted; null or any other value becomes the unit rectangle at the
 * origin. Dispose releases every port and field subscription gathered in disposables.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.ModularSystemV2;
using UniRx;
using SymeVex;

namespace SymeVex.UIToolkit
{
    public class RectInput : IPortWrapper, ITypeConverter
    {
        private Port port;
        private bool hasInlineField;
        /// <summary>
        /// Starts as the unit rectangle (0, 0, 1, 1), the same value ConvertToRect returns for null
        /// or unsupported input.
        /// </summary>
        private ReactiveProperty<Rect> cachedValue = new ReactiveProperty<Rect>(new Rect(0, 0, 1, 1));
        private CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// Chains to the bool constructor with true, so a wrapper built with no arguments shows the
        /// inline editor.
        /// </summary>
        public RectInput() : this(true)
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
                    port.DataType = typeof(Rect);
                    port.Options = new string[] { "rect-input" };
                }

                Initialize();
            }
        }

        public bool HasInlineField { get; }

        public IObservable<Rect> OnRectChanged => cachedValue;

        public Rect Value
        {
            get => cachedValue.Value;
            set
            {
                cachedValue.Value = value;
            }
        }

        public RectInput(bool hasInlineField = true)
        {
            this.hasInlineField = hasInlineField;
            HasInlineField = hasInlineField;
        }

        public VisualElement CreateInlineField()
        {
            if (!HasInlineField) return null;

            // The editor reads the cache's value at call time. Each call adds four more cache
            // subscriptions to disposables, and these stay live until Dispose.
            var container = new VisualElement()
            {
                style =
                {
                    flexDirection = FlexDirection.Column,
                    backgroundColor = new Color(0.15f, 0.15f, 0.18f),
                    borderTopLeftRadius = 3,
                    borderTopRightRadius = 3,
                    borderBottomLeftRadius = 3,
                    borderBottomRightRadius = 3,
                    paddingLeft = 4,
                    paddingRight = 4,
                    paddingTop = 4,
                    paddingBottom = 4,
                    marginRight = 4
                }
            };

            var xyRow = new VisualElement();
            xyRow.style.flexDirection = FlexDirection.Row;
            xyRow.style.marginBottom = 2;
            // Each callback rebuilds the whole Rect from the cached value with one component
            // replaced. For example, typing 5 into X while the cache holds (0, 0, 1, 1) stores (5,
            // 0, 1, 1).
            xyRow.Add(CreateSmallField("X", cachedValue.Value.x, (v) =>
                cachedValue.Value = new Rect(v, cachedValue.Value.y, cachedValue.Value.width, cachedValue.Value.height)));
            xyRow.Add(CreateSmallField("Y", cachedValue.Value.y, (v) =>
                cachedValue.Value = new Rect(cachedValue.Value.x, v, cachedValue.Value.width, cachedValue.Value.height)));
            container.Add(xyRow);

            var whRow = new VisualElement();
            whRow.style.flexDirection = FlexDirection.Row;
            whRow.Add(CreateSmallField("W", cachedValue.Value.width, (v) =>
                cachedValue.Value = new Rect(cachedValue.Value.x, cachedValue.Value.y, v, cachedValue.Value.height)));
            whRow.Add(CreateSmallField("H", cachedValue.Value.height, (v) =>
                cachedValue.Value = new Rect(cachedValue.Value.x, cachedValue.Value.y, cachedValue.Value.width, v)));
            container.Add(whRow);

            return container;
        }

        private VisualElement CreateSmallField(string label, float value, Action<float> onChange)
        {
            var fieldContainer = new VisualElement()
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center,
                    marginRight = 4
                }
            };

            var labelEl = new Label(label);
            labelEl.style.width = 14;
            labelEl.style.fontSize = 10;
            fieldContainer.Add(labelEl);

            var floatField = new FloatField();
            floatField.value = value;
            floatField.style.width = 40;
            floatField.AddToClassList("non-draggable-node-ui");
            floatField.RegisterValueChangedCallback(evt => onChange(evt.newValue));

            // The scrub helper is given the field's own getter and setter, so scrubbed numbers
            // land in the field's value rather than directly in the cache.
            ModuleUIHelper.AttachScrub(floatField, () => floatField.value, (v) => floatField.value = v);

            // SetValueWithoutNotify updates the display without raising the value-changed
            // callback, so a cache change is not written back into the cache. The label selects
            // which component is shown, and any other label shows 0.
            cachedValue.Subscribe(rect =>
            {
                var v = label switch { "X" => rect.x, "Y" => rect.y, "W" => rect.width, "H" => rect.height, _ => 0f };
                floatField.SetValueWithoutNotify(v);
            }).AddTo(disposables);

            fieldContainer.Add(floatField);

            return fieldContainer;
        }

        private void Initialize()
        {
            if (Port == null) return;

            // Port emissions are normalised through ConvertToRect and force-notified into the
            // cache, and the next subscription then writes the cache back into the port value.
            Port.OnValueChanged
                .Select(obj => ConvertToRect(obj))
                .Subscribe(r => cachedValue.SetValueAndForceNotify(r))
                .AddTo(disposables);

            cachedValue
                .Subscribe(r => Port.Value.Value = r)
                .AddTo(disposables);
        }

        public bool CanConvertFrom(Type sourceType)
        {
            return sourceType == typeof(Rect) || sourceType == typeof(Vector4);
        }

        public object Convert(object value)
        {
            return ConvertToRect(value);
        }

        private Rect ConvertToRect(object obj)
        {
            if (obj == null) return new Rect(0, 0, 1, 1);
            if (obj is Rect r) return r;
            // A Vector4 maps x, y, z and w onto x, y, width and height. For example, (0.2, 0.3,
            // 0.5, 0.4) becomes a rect at (0.2, 0.3) that is 0.5 wide and 0.4 high.
            if (obj is Vector4 v) return new Rect(v.x, v.y, v.z, v.w);
            return new Rect(0, 0, 1, 1);
        }

        public void Dispose()
        {
            disposables?.Dispose();
        }
    }
}
