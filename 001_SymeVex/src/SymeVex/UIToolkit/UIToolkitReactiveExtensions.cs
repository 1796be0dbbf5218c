/*
 * Adds extension methods that bind UI Toolkit controls and custom elements to UniRx reactive
 * properties, plus a button-click subject. Most methods use the same two-way pattern: a control
 * event writes into the property, and a subscription writes the property back to the control only
 * when the values differ. That check keeps the immediate emission on subscribe and each echo of a
 * control-driven change from writing the control again. The returned objects hold no unregister
 * handle, so the callbacks live as long as the controls.
 */
using UnityEngine.UIElements;
using UniRx;
using System;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// UIToolkitコンポーネントをReactivePropertyに変換します。
    /// </summary>
    public static class UIToolkitReactiveExtensions
    {
        /// <summary>
        /// SliderをReactivePropertyに変換します。
        /// </summary>
        public static ReactiveProperty<float> ToReactiveProperty(this SynapseSlider slider)
        {
            // The property starts from the slider's current value, so the first emission on
            // subscribe is skipped by the equality check below.
            var prop = new ReactiveProperty<float>(slider.Value);

            var internalSlider = slider.Q<Slider>();
            slider.RegisterCallback<ChangeEvent<float>>((evt) =>
            {
                // Float change events bubble, so only those whose target is the first inner Slider
                // found by Q are accepted; other float fields inside the element are ignored.
                if (evt.target == internalSlider)
                {
                    prop.Value = evt.newValue;
                }
            });

            prop.Subscribe((v) =>
            {
                if (slider.Value != v)
                {
                    slider.Value = v;
                }
            });

            return prop;
        }
        /// <summary>
        /// AspectRatioRenderTextureをReactivePropertyに変換します。
        /// </summary>
        public static ReactiveProperty<float> ToReactiveProperty(this AspectRatioRenderTexture aspectRatioRT)
        {
            // Unlike the slider binding, any float change event reaching this element updates the
            // property, whatever its target.
            var prop = new ReactiveProperty<float>(aspectRatioRT.AspectRatio);
            aspectRatioRT.RegisterCallback<ChangeEvent<float>>((evt) =>
            {
                prop.Value = evt.newValue;
            });
            prop.Subscribe((v) =>
            {
                if (aspectRatioRT.AspectRatio != v)
                {
                    aspectRatioRT.AspectRatio = v;
                }
            });
            return prop;
        }

        /// <summary>
        /// OpacitySliderをReactivePropertyに変換します。
        /// </summary>
        public static ReactiveProperty<float> ToReactiveProperty(this OpacitySlider slider)
        {
            var prop = new ReactiveProperty<float>(slider.Value);

            slider.RegisterCallback<ChangeEvent<float>>((evt) => { prop.Value = evt.newValue; });

            prop.Subscribe((v) =>
            {
                if (slider.Value != v)
                {
                    slider.Value = v;
                }
            });

            return prop;
        }
        
        /// <summary>
        /// ImageToggleをReactivePropertyに変換します。
        /// </summary>
        public static ReactiveProperty<bool> ToReactiveProperty(this ImageToggle toggle)
        {
            var prop = new ReactiveProperty<bool>(toggle.Value);

            // Only clicks update the property, reading the control's value at click time; value
            // changes made without a click are not pushed in.
            toggle.RegisterCallback<ClickEvent>((evt) => { prop.Value = toggle.Value; });

            prop.Subscribe((v) =>
            {
                if (toggle.Value != v)
                {
                    toggle.Value = v;
                }
            });

            return prop;
        }

        /// <summary>
        /// ToggleをReactivePropertyに変換します。
        /// </summary>
        public static ReactiveProperty<bool> ToReactiveProperty(this Toggle toggle)
        {
            var prop = new ReactiveProperty<bool>(toggle.value);

            // クリックで反映
            toggle.RegisterCallback<ClickEvent>(evt => { prop.Value = toggle.value; });

            // Writes from the property set value the normal way, so the control raises its own
            // change event; that does not loop, because only clicks feed the property.
            prop.Subscribe(v =>
            {
                if (toggle.value != v) toggle.value = v;
            });

            return prop;
        }

        /// <summary>
        /// TextFieldをReactivePropertyに変換します。
        /// </summary>
        public static ReactiveProperty<string> ToReactiveProperty(this TextField textField)
        {
            var prop = new ReactiveProperty<string>(textField.value);

            // 値が変更されたら反映
            textField.RegisterValueChangedCallback(evt => { prop.Value = evt.newValue; });

            prop.Subscribe(v =>
            {
                if (textField.value != v) textField.value = v;
            });

            return prop;
        }

        /// <summary>
        /// ボタンクリックをSubjectに変換します。
        /// </summary>
        public static Subject<Unit> ToSubject(this Button button)
        {
            var subject = new Subject<Unit>();

            // Each click emits one Unit; the subject is never completed here.
            button.RegisterCallback<ClickEvent>(evt => { subject.OnNext(Unit.Default); });

            return subject;
        }

        /// <summary>
        /// SynapseSliderのラベル文字列をReactivePropertyで受け取ります。
        /// </summary>
        public static ReactiveProperty<string> ToLabelTextReactiveProperty(this SynapseSlider slider)
        {
            var prop = new ReactiveProperty<string>(slider.LabelText);
            // This binding only goes from the property to the label: the label is written on
            // subscribe and on every change, and label edits made elsewhere are never read back.
            prop.Subscribe(v => slider.LabelText = v);
            return prop;
        }
        /// <summary>
        /// DropdownFieldをReactivePropertyに変換します。
        /// </summary>
        public static ReactiveProperty<string> ToReactiveProperty(this DropdownField dropdown)
        {
            var prop = new ReactiveProperty<string>(dropdown.value);

            dropdown.RegisterValueChangedCallback(evt => { prop.Value = evt.newValue; });

            prop.Subscribe(v =>
            {
                if (dropdown.value != v) dropdown.value = v;
            });

            return prop;
        }

        /// <summary>
        /// DropdownFieldの index を ReactiveProperty&lt;int&gt; に変換します。
        /// </summary>
        public static ReactiveProperty<int> ToIndexReactiveProperty(this DropdownField dropdown)
        {
            var prop = new ReactiveProperty<int>(dropdown.index);

            // The index is read from the dropdown when its value changes, so the property follows
            // the selected position rather than the text.
            dropdown.RegisterValueChangedCallback(evt => { prop.Value = dropdown.index; });

            prop.Subscribe(i =>
            {
                if (dropdown.index != i) dropdown.index = i;
            });

            return prop;
        }

        /// <summary>
        /// IntegerFieldをReactivePropertyに変換します。
        /// </summary>
        public static ReactiveProperty<int> ToReactiveProperty(this IntegerField integerField)
        {
            var prop = new ReactiveProperty<int>(integerField.value);

            integerField.RegisterValueChangedCallback(evt => { prop.Value = evt.newValue; });

            prop.Subscribe(v =>
            {
                if (integerField.value != v) integerField.value = v;
            });

            return prop;
        }

        /// <summary>
        /// SquareText の表示テキストを ReactiveProperty&lt;string&gt; に変換します。
        /// </summary>
        public static ReactiveProperty<string> ToReactiveProperty(this SquareText squareText)
        {
            var prop = new ReactiveProperty<string>(squareText.Text);

            squareText.OnTextChanged += (v) => prop.Value = v;

            prop.Subscribe(v =>
            {
                if (squareText.Text != v) squareText.Text = v;
            });

            return prop;
        }

        public static ReactiveProperty<TEnum> ToEnumReactiveProperty<TEnum>(this DropdownField dropdown)
            where TEnum : struct, Enum
        {
            // The dropdown's current text must be a TEnum member name when this is called, because
            // Enum.Parse throws otherwise.
            var prop = new ReactiveProperty<TEnum>(Enum.Parse<TEnum>(dropdown.value));

            dropdown.RegisterValueChangedCallback(evt =>
            {
                // Choices that do not parse as TEnum are ignored, leaving the property at its last
                // valid value.
                if (Enum.TryParse(evt.newValue, out TEnum parsed))
                    prop.Value = parsed;
            });

            // ■ 外部 → UI（反映）
            prop.Subscribe(v =>
            {
                // The enum is written back by its name, so the dropdown's choices must match
                // member names exactly, for example Mode.B becomes "B".
                var str = v.ToString();
                if (dropdown.value != str)
                    dropdown.value = str;
            });

            return prop;
        }
    }
}
