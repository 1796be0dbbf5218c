/*
 * Exposes a float input port as a reactive value, edited through an inline slider that spans the
 * configured range. Values arriving on the port are clamped to the range and force-pushed into
 * cachedValue, and every cachedValue change is written back to the port. Slider edits feed
 * cachedValue, and cachedValue updates the slider without raising its own event, so the two do not
 * call each other in a loop. Only values from the port are clamped; the default value, Value
 * assignments and slider input are not.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// 範囲指定可能な値入力Wrapper
    /// </summary>
    public class RangeInput : IPortWrapper, ITypeConverter
    {
        Port port;
        private float minValue = 0f;
        private float maxValue = 1f;
        ReactiveProperty<float> cachedValue = new ReactiveProperty<float>(0.0f);
        CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Stays null until CreateInlineField runs. SetRange checks for null so it can be called
        /// before the UI exists.
        /// </summary>
        Slider slider;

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
                    port.DataType = typeof(float);
                }
                Initialize();
            }
        }

        public bool HasInlineField => true;
        #endregion

        public IObservable<float> OnFloatChanged => cachedValue;
        public float Value
        {
            get => cachedValue.Value;
            set => cachedValue.Value = value;
        }

        public RangeInput(float min = 0f, float max = 1f, float defaultValue = 0f)
        {
            this.minValue = min;
            this.maxValue = max;
            // Not clamped, so a default outside the range is kept as it is until the port sends a
            // value.
            cachedValue.Value = defaultValue;
        }

        public RangeInput() : this(0f, 1f, 0.0f) { }

        /// <summary>
        /// 範囲を設定
        /// </summary>
        public void SetRange(float min, float max)
        {
            minValue = min;
            maxValue = max;
            // Moves the slider bounds but leaves the current value unchanged; a value outside the
            // new range is only clamped when the port next sends one.
            if (slider != null)
            {
                slider.lowValue = min;
                slider.highValue = max;
            }
        }

        #region Inline Field UI

        public VisualElement CreateInlineField()
        {
            var container = new VisualElement
            {
                style = {
                    flexDirection = FlexDirection.Row,
                    minWidth = 80
                }
            };

            // スライダー
            slider = new Slider(minValue, maxValue, SliderDirection.Horizontal)
            {
                value = cachedValue.Value
            };
            slider.style.flexGrow = 1;
            slider.style.minWidth = 60;
            slider.AddToClassList("non-draggable-node-ui");

            // 値変更時のイベント
            slider.RegisterValueChangedCallback(evt =>
            {
                // Uses the plain Value setter, so it notifies only when the number actually
                // changes.
                cachedValue.Value = evt.newValue;
            });

            // 外部からの値変更を反映
            cachedValue.Subscribe(v => {
                // Also runs once right away with the current value, because a UniRx
                // ReactiveProperty sends it on subscribe.
                slider.SetValueWithoutNotify(v);
            }).AddTo(disposables);

            container.Add(slider);

            return container;
        }

        #endregion

        void Initialize()
        {
            if (Port == null) return;

            // Null values are dropped rather than turned into 0. For example, an int 3 on a 0 to 1
            // range becomes 3f and is then clamped to 1.
            Port.OnValueChanged
                .Where(obj => obj != null)
                .Select(ConvertToFloat)
                .Subscribe(f => cachedValue.SetValueAndForceNotify(Mathf.Clamp(f, minValue, maxValue)))
                .AddTo(disposables);

            // ReactiveProperty → Port
            cachedValue.Subscribe(f =>
            {
                // Clamped values from the port come back here and are written to the port again.
                Port.Value.Value = f;
            })
            .AddTo(disposables);
        }

        public bool CanConvertFrom(System.Type sourceType)
        {
            return sourceType == typeof(float) ||
                  sourceType == typeof(int) ||
                  sourceType == typeof(double);
        }
        public object Convert(object value)
        {
            return ConvertToFloat(value);
        }
        float ConvertToFloat(object obj)
        {
            if (obj is float f) return f;
            if (obj is int i) return i;
            if (obj is double d) return (float)d;
            // Any type not listed gives 0, which is then clamped when it comes from the port.
            return 0f;
        }
        public void Dispose()
        {
            disposables?.Dispose();
        }
    }
}
