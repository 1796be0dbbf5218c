/*
 * A square text button that tracks its pressed state as a reactive property and raises a click
 * only when a left-button press is released on it. Pointer down sets the state. Pointer up emits
 * OnClick if the button was still pressed, then clears the state. Leaving the element clears the
 * state without clicking, which cancels the click. One subscription maps the pressed state to
 * scale and opacity, so the visuals follow every change, including changes made through
 * SetPressed.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;

namespace SymeVex.UIToolkit
{
    public class LayerButton : VisualElement
    {
        public new class UxmlFactory : UxmlFactory<LayerButton, UxmlTraits> { }

        public new class UxmlTraits : VisualElement.UxmlTraits
        {
            UxmlStringAttributeDescription m_Text = new UxmlStringAttributeDescription { name = "text", defaultValue = "" };

            public override void Init(VisualElement ve, IUxmlAttributes bag, CreationContext cc)
            {
                base.Init(ve, bag, cc);
                var layerButton = ve as LayerButton;
                layerButton.Text = m_Text.GetValueFromBag(bag, cc);
            }
        }

        private Label label;

        // Rx用Subject
        private readonly ReactiveProperty<bool> isPressed = new ReactiveProperty<bool>(false);
        private readonly Subject<Unit> onClick = new Subject<Unit>();

        public IReadOnlyReactiveProperty<bool> IsPressed => isPressed;
        /// <summary>
        /// Same source as IsPressed. Being a reactive property, it gives each subscriber the
        /// current value first and then each change.
        /// </summary>
        public IObservable<bool> OnPressChanged => isPressed;
        public IObservable<Unit> OnClick => onClick;

        public string Text
        {
            get => label.text;
            set => label.text = value;
        }

        public LayerButton()
        {
            AddToClassList("layer-button");
            style.height = Length.Percent(90);

            label = new Label();
            label.style.width = Length.Percent(100);
            label.style.height = Length.Percent(100);
            label.style.unityTextAlign = TextAnchor.MiddleCenter;
            Add(label);

            // 幅を高さと同じにして、ボタン全体を正方形に
            RegisterCallback<GeometryChangedEvent>(evt =>
            {
                float height = resolvedStyle.height;
                style.width = height;
            });

            // ボタンを押した時のイベント
            RegisterCallback<PointerDownEvent>(evt =>
            {
                // Any mouse button starts a press, but only the left button can complete a click
                // on release.
                isPressed.Value = true;
                evt.StopPropagation();
            });

            // ボタンを離した時のイベント
            RegisterCallback<PointerUpEvent>(evt =>
            {
                // Checking isPressed drops releases whose press started elsewhere or was cancelled
                // by leaving the element.
                if (isPressed.Value && evt.button == 0) // 左クリック
                {
                    // リリース時にOnClickを発行
                    onClick.OnNext(Unit.Default);
                }
                isPressed.Value = false;
                evt.StopPropagation();
            });

            // ボタンから離れた時のイベント
            RegisterCallback<PointerLeaveEvent>(evt =>
            {
                if (isPressed.Value)
                {
                    isPressed.Value = false;
                }
            });

            // isPressedの値に応じてスタイルを変更
            isPressed.Subscribe(pressed =>
            {
                // The subscription runs once right away with false, so the button starts at full
                // scale and opacity. Pressed shrinks it to 90% and dims it to 60%.
                style.scale = new StyleScale(new Scale(new Vector2(pressed ? 0.9f : 1f, pressed ? 0.9f : 1f)));
                style.opacity = pressed ? 0.6f : 1f;
            });
        }

        /// <summary>
        /// 外部からプレス状態を設定
        /// </summary>
        public void SetPressed(bool pressed)
        {
            // Only the visuals and IsPressed subscribers react; no click is emitted even if the
            // state goes from true to false.
            isPressed.Value = pressed;
        }

        /// <summary>
        /// プログラムからクリックイベントを発行
        /// </summary>
        public void Click()
        {
            // Emits without touching the pressed state, so the press visuals do not change.
            onClick.OnNext(Unit.Default);
        }
    }
}
