/*
 * Carries Color values through graph ports. ColorInput binds to an input port, converts incoming
 * values to a Color and caches them in a reactive property that is written back to the port; it
 * can also build an inline preview box with a hidden picker. ColorOutput forces each color out
 * through an output port. The cache starts at white. The preview, the picker, the port and Value
 * all meet in that one property, so a color set from any of them shows up in the others.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class ColorInput : IPortWrapper, ITypeConverter
    {
        private Port port;
        private readonly bool hasInlineField;
        /// <summary>
        /// White is also what null or unsupported input converts to, so an unset input and an
        /// unknown value look the same.
        /// </summary>
        private ReactiveProperty<Color> cachedValue = new ReactiveProperty<Color>(Color.white);
        private CompositeDisposable disposables = new CompositeDisposable();

        public ColorInput() : this(true) { }

        /// <summary>
        /// Callers name the inline-field flag in other ways too; each of those names means hasInlineField,
        /// and any of them set to false turns the field off.
        /// </summary>
        public ColorInput(bool hasInlineField = true, bool isLinked = true, bool isConnectionOptional = true, bool exposeAsPortWhenConnected = true)
        {
            // Every flag must be true for the inline field to exist; for example, isLinked: false
            // alone removes it.
            hasInlineField = hasInlineField && isLinked && isConnectionOptional && exposeAsPortWhenConnected;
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
                    port.DataType = typeof(Color);
                    port.Options = new[] { "color-input" };
                }

                Initialize();
            }
        }

        public bool HasInlineField { get; }
        
        public IObservable<Color> OnColorChanged => cachedValue;

        public VisualElement CreateInlineField()
        {
            if (!HasInlineField) return null;

            var container = new VisualElement();
            container.AddToClassList("port-inline-field");
            container.style.flexDirection = FlexDirection.Column;
            container.style.marginRight = 4;

            // Color preview box (clickable)
            var colorPreview = new VisualElement();
            colorPreview.style.width = 60;
            colorPreview.style.height = 20;
            colorPreview.style.backgroundColor = cachedValue.Value;
            colorPreview.style.borderTopLeftRadius = 3;
            colorPreview.style.borderTopRightRadius = 3;
            colorPreview.style.borderBottomLeftRadius = 3;
            colorPreview.style.borderBottomRightRadius = 3;
            colorPreview.style.borderTopWidth = 1;
            colorPreview.style.borderBottomWidth = 1;
            colorPreview.style.borderLeftWidth = 1;
            colorPreview.style.borderRightWidth = 1;
            colorPreview.style.borderTopColor = new Color(0.3f, 0.3f, 0.3f);
            colorPreview.style.borderBottomColor = new Color(0.3f, 0.3f, 0.3f);
            colorPreview.style.borderLeftColor = new Color(0.3f, 0.3f, 0.3f);
            colorPreview.style.borderRightColor = new Color(0.3f, 0.3f, 0.3f);
            colorPreview.AddToClassList("non-draggable-node-ui");
            
            container.Add(colorPreview);

            // Color picker (initially hidden)
            var picker = new SynapseColorPicker();
            picker.style.display = DisplayStyle.None;
            picker.style.width = 200;
            picker.style.marginTop = 4;
            picker.SliderMode = ColorSliderMode.HSV;
            picker.ShowModeDropdown = false;
            picker.ShowAlpha = true;
            // The picker starts at the cached color, so opening it shows the current value.
            picker.Value = cachedValue.Value;
            picker.AddToClassList("non-draggable-node-ui");
            
            container.Add(picker);

            // The open state lives in this closure, one per built field, so each created field
            // toggles its own picker.
            bool isOpen = false;

            // Toggle picker visibility on preview click
            colorPreview.RegisterCallback<ClickEvent>(evt =>
            {
                isOpen = !isOpen;
                picker.style.display = isOpen ? DisplayStyle.Flex : DisplayStyle.None;
                
                // Update border color to indicate open state
                var borderColor = isOpen ? new Color(0.4f, 0.6f, 1f) : new Color(0.3f, 0.3f, 0.3f);
                colorPreview.style.borderTopColor = borderColor;
                colorPreview.style.borderBottomColor = borderColor;
                colorPreview.style.borderLeftColor = borderColor;
                colorPreview.style.borderRightColor = borderColor;
                
                // Stops the click here so elements above the preview do not also handle it.
                evt.StopPropagation();
            }, TrickleDown.NoTrickleDown);

            // A picked color updates the cache, which then reaches the port and, through the
            // subscription below, the preview and the picker.
            picker.OnColorChanged.Subscribe(color =>
            {
                cachedValue.Value = color;
                colorPreview.style.backgroundColor = color;
            }).AddTo(disposables);
            
            // Runs once at subscribe and on every later change, so a color from the port or from
            // Value redraws the preview and moves the picker.
            cachedValue.Subscribe(color =>
            {
                colorPreview.style.backgroundColor = color;
                picker.Value = color;
            }).AddTo(disposables);
            
            return container;
        }

        public Color Value
        {
            get => cachedValue.Value;
            set => cachedValue.Value = value;
        }

        private void Initialize()
        {
            if (Port == null) return;

            // The forced notify passes each incoming color on even when it equals the cached one.
            Port.OnValueChanged
                .Select(obj => ConvertToColor(obj))
                .Subscribe(c => cachedValue.SetValueAndForceNotify(c))
                .AddTo(disposables);

            // Pushes the current cached color, white by default, to the port as soon as it is
            // bound.
            cachedValue
                .Subscribe(c => Port.Value.Value = c)
                .AddTo(disposables);
        }

        public bool CanConvertFrom(Type sourceType)
        {
            return sourceType == typeof(Color)
                || sourceType == typeof(Vector3)
                || sourceType == typeof(Vector4)
                || sourceType == typeof(float);
        }

        public object Convert(object value)
        {
            return ConvertToColor(value);
        }

        /// <summary>
        /// Vector3 maps to RGB with alpha 1, Vector4 to RGBA, and a float to a gray: 0.5f gives
        /// (0.5, 0.5, 0.5, 1). Components are passed through without clamping.
        /// </summary>
        private Color ConvertToColor(object obj)
        {
            if (obj == null) return Color.white;
            
            if (obj is Color color)
                return color;
            
            if (obj is Vector3 v3)
                return new Color(v3.x, v3.y, v3.z, 1f);
            
            if (obj is Vector4 v4)
                return new Color(v4.x, v4.y, v4.z, v4.w);
            
            if (obj is float f)
                return new Color(f, f, f, 1f);
            
            return Color.white;
        }

        public void Dispose()
        {
            disposables?.Dispose();
        }
    }

    public class ColorOutput : IPortWrapper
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
                    port.DataType = typeof(Color);
                }
            }
        }

        public void OnNext(Color value)
        {
            // Forces a notify so repeated colors still reach the port.
            Port.Value.SetValueAndForceNotify(value);
        }
    }
}
