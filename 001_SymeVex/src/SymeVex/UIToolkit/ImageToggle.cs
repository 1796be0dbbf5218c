/*
 * A square UI Toolkit button that flips a boolean on each click and shows one of two textures for
 * it. The value lives in one field. The Value setter and both image setters all call UpdateImage,
 * which picks the texture that matches the current value. The setter also pushes each real change
 * to OnValueChanged subscribers. When the button is built from UXML, the optional image attributes
 * and the initial value are applied through the same public members.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// 画像で切替を行うボタン
    /// ON画像とOFF画像を設定し、押す度に切り替える
    /// </summary>
    public class ImageToggle : VisualElement
    {
        public new class UxmlFactory : UxmlFactory<ImageToggle, UxmlTraits> { }

        public new class UxmlTraits : VisualElement.UxmlTraits
        {
            UxmlAssetAttributeDescription<Texture2D> m_ImageOff = new UxmlAssetAttributeDescription<Texture2D> { name = "image-off" };
            UxmlAssetAttributeDescription<Texture2D> m_ImageOn = new UxmlAssetAttributeDescription<Texture2D> { name = "image-on" };
            UxmlBoolAttributeDescription m_InitialValue = new UxmlBoolAttributeDescription { name = "value", defaultValue = false };

            public override void Init(VisualElement ve, IUxmlAttributes bag, CreationContext cc)
            {
                base.Init(ve, bag, cc);
                var toggle = ve as ImageToggle;

                var imageOff = m_ImageOff.GetValueFromBag(bag, cc);
                var imageOn = m_ImageOn.GetValueFromBag(bag, cc);
                var initialValue = m_InitialValue.GetValueFromBag(bag, cc);

                // Null textures are skipped, so an attribute left out of the UXML does not clear
                // an image that was set earlier.
                if (imageOff != null) toggle.SetImageOff(imageOff);
                if (imageOn != null) toggle.SetImageOn(imageOn);
                // Because the setter ignores equal values, the default false neither redraws nor
                // emits, while true produces one OnValueChanged emission during loading.
                toggle.Value = initialValue;
            }
        }

        private VisualElement imageElement;
        private Texture2D imageOff;
        private Texture2D imageOn;
        private bool _value;

        // Rx用Subject
        private readonly Subject<bool> onValueChanged = new();
        public IObservable<bool> OnValueChanged => onValueChanged;

        public bool Value
        {
            get => _value;
            set
            {
                // Equal assignments are dropped, so subscribers see only real transitions and
                // setting the same value again does nothing.
                if (_value != value)
                {
                    _value = value;
                    UpdateImage();
                    onValueChanged.OnNext(value);
                }
            }
        }

        public ImageToggle()
        {
            AddToClassList("image-toggle");
            style.height = Length.Percent(90);

            imageElement = new VisualElement();
            imageElement.style.width = Length.Percent(100);
            imageElement.style.height = Length.Percent(100);
            imageElement.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            // The image is scaled to 80% inside the square, which leaves a margin around the
            // texture.
            imageElement.style.scale = new StyleScale(new Scale(new Vector2(0.8f, 0.8f)));

            Add(imageElement);

            // 幅を高さと同じにして、ボタン全体を正方形に
            RegisterCallback<GeometryChangedEvent>(evt =>
            {
                // Width follows the resolved height, and the height is 90% of the parent's height.
                // For example, a 40px-high row gives a 36px by 36px button.
                float height = resolvedStyle.height;
                style.width = height;
            });

            RegisterCallback<ClickEvent>(evt =>
            {
                // StopPropagation keeps the click from reaching ancestors, but other handlers
                // registered on this same element still run after this one and see the already
                // flipped value.
                Value = !Value;
                evt.StopPropagation();
            });
        }

        /// <summary>
        /// OFF時の画像を設定
        /// </summary>
        public void SetImageOff(Texture2D texture)
        {
            imageOff = texture;
            UpdateImage();
        }

        /// <summary>
        /// ON時の画像を設定
        /// </summary>
        public void SetImageOn(Texture2D texture)
        {
            imageOn = texture;
            UpdateImage();
        }

        /// <summary>
        /// 現在の値に応じて画像を更新
        /// </summary>
        private void UpdateImage()
        {
            // If the texture for the current state has not been assigned, the previous background
            // stays. A toggle with only an OFF image keeps showing that image when ON.
            Texture2D currentImage = _value ? imageOn : imageOff;
            if (currentImage != null)
            {
                imageElement.style.backgroundImage = new StyleBackground(currentImage);
            }
        }
    }
}
