/*
 * Exposes a Vector4 input port as a reactive value, edited through four inline X, Y, Z and W float
 * fields. Port values are converted and force-pushed into cachedValue, and every cachedValue
 * change is written back to the port. Each field edit rewrites one component through SetComponent.
 * A subscription copies the whole vector back into the fields without raising their change events,
 * which keeps the UI and the value in step without looping.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Vector4型の入力Wrapper
    /// </summary>
    public class Vector4Input : IPortWrapper, ITypeConverter
    {
        Port port;
        ReactiveProperty<Vector4> cachedValue = new ReactiveProperty<Vector4>(Vector4.zero);
        CompositeDisposable disposables = new CompositeDisposable();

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
                    port.DataType = typeof(Vector4);
                }
                Initialize();
            }
        }

        public bool HasInlineField => true;
        #endregion

        public IObservable<Vector4> OnVector4Changed => cachedValue;
        public Vector4 Value
        {
            get => cachedValue.Value;
            set => cachedValue.Value = value;
        }

        #region Inline Field UI

        public VisualElement CreateInlineField()
        {
            var container = new VisualElement
            {
                style = {
                    flexDirection = FlexDirection.Row,
                    backgroundColor = new Color(0.15f, 0.15f, 0.18f),
                    borderTopLeftRadius = 3,
                    borderTopRightRadius = 3,
                    borderBottomLeftRadius = 3,
                    borderBottomRightRadius = 3,
                    paddingLeft = 2,
                    paddingRight = 2
                }
            };
            container.AddToClassList("non-draggable-node-ui");

            // XYZWフィールド
            var xField = CreateFloatField("X", cachedValue.Value.x, v => SetComponent(0, v));
            var yField = CreateFloatField("Y", cachedValue.Value.y, v => SetComponent(1, v));
            var zField = CreateFloatField("Z", cachedValue.Value.z, v => SetComponent(2, v));
            var wField = CreateFloatField("W", cachedValue.Value.w, v => SetComponent(3, v));

            container.Add(xField);
            container.Add(yField);
            container.Add(zField);
            container.Add(wField);

            // 外部からの値変更を反映
            cachedValue.Subscribe(vec => {
                // Each field element returned by CreateFloatField is a container, so Q finds the
                // FloatField inside it.
                xField.Q<FloatField>().SetValueWithoutNotify(vec.x);
                yField.Q<FloatField>().SetValueWithoutNotify(vec.y);
                zField.Q<FloatField>().SetValueWithoutNotify(vec.z);
                wField.Q<FloatField>().SetValueWithoutNotify(vec.w);
            }).AddTo(disposables);

            return container;
        }

        VisualElement CreateFloatField(string label, float initialValue, System.Action<float> onChange)
        {
            var fieldContainer = new VisualElement
            {
                style = {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center,
                    marginRight = 2
                }
            };

            var labelElement = new Label(label);
            labelElement.style.fontSize = 10;
            labelElement.style.color = new Color(0.7f, 0.7f, 0.7f);
            labelElement.style.width = 12;
            fieldContainer.Add(labelElement);

            var floatField = new FloatField
            {
                value = initialValue
            };
            floatField.style.width = 36;
            floatField.style.fontSize = 10;
            // Every edit reaches onChange, including edits made by scrubbing, because the scrub
            // setter assigns floatField.value and that raises this callback.
            floatField.RegisterValueChangedCallback(evt => onChange(evt.newValue));

            // スクロール機能付きドラッグ
            ModuleUIHelper.AttachScrub(floatField, () => floatField.value, v => floatField.value = v);

            fieldContainer.Add(floatField);

            return fieldContainer;
        }

        void SetComponent(int index, float value)
        {
            // Vector4 is a struct, so the value is copied out, changed and assigned back; changing
            // the copy alone would not update the property. Index 0 to 3 maps to x, y, z and w.
            var vec = cachedValue.Value;
            vec[index] = value;
            // Notifies only when the vector actually changes, so a field edit that leaves the
            // value the same does not reach the port.
            cachedValue.Value = vec;
        }

        #endregion

        void Initialize()
        {
            if (Port == null) return;

            // Port → ReactiveProperty
            Port.OnValueChanged
                .Where(obj => obj != null)
                .Select(ConvertToVector4)
                .Subscribe(v => cachedValue.SetValueAndForceNotify(v))
                .AddTo(disposables);

            // ReactiveProperty → Port
            cachedValue.Subscribe(v =>
            {
                Port.Value.Value = v;
            })
            .AddTo(disposables);
        }

        public bool CanConvertFrom(System.Type sourceType)
        {
            return sourceType == typeof(Vector4) ||
                   sourceType == typeof(Vector3) ||
                   sourceType == typeof(Vector2) ||
                   sourceType == typeof(Color);
        }
        public object Convert(object value)
        {
            return ConvertToVector4(value);
        }


        Vector4 ConvertToVector4(object obj)
        {
            if (obj is Vector4 v4) return v4;
            // Missing components are filled with 0. For example, Vector3(1, 2, 3) becomes (1, 2,
            // 3, 0), and a Color maps r, g, b and a to x, y, z and w.
            if (obj is Vector3 v3) return new Vector4(v3.x, v3.y, v3.z, 0f);
            if (obj is Vector2 v2) return new Vector4(v2.x, v2.y, 0f, 0f);
            if (obj is Color c) return new Vector4(c.r, c.g, c.b, c.a);
            return Vector4.zero;
        }

        public void Dispose()
        {
            disposables?.Dispose();
        }
    }
}
