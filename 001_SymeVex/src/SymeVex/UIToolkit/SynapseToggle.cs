/*
 * Provides a 32x32 rounded square toggle element that shows an inner filled square when on and
 * hides it when off. A pointer press flips Value, which redraws the element and pushes the new
 * value to OnValueChanged subscribers. SetValueWithoutNotify only redraws. Colors can be changed
 * from code or through the UXML attributes on-color, border-color and value.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// シンプルな角丸四角のトグル。中が埋まれば「オン（true）」、空なら「オフ（false）」です。
    /// </summary>
    public class SynapseToggle : VisualElement
    {
        // --- 外部から色を変えられるプロパティ ---
        private Color onColor = new Color(0.8f, 0.2f, 0.5f, 1f);
        /// <summary>
        /// Setting the color redraws right away, so the inner square picks it up even while it is
        /// hidden.
        /// </summary>
        public Color OnColor
        {
            get => onColor;
            set
            {
                onColor = value;
                UpdateVisual();
            }
        }

        private Color borderColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        /// <summary>
        /// Only the four border colors are written; the inner square is not touched.
        /// </summary>
        public Color BorderColor
        {
            get => borderColor;
            set
            {
                borderColor = value;
                style.borderTopColor = value;
                style.borderBottomColor = value;
                style.borderLeftColor = value;
                style.borderRightColor = value;
            }
        }
        
        // --- 注釈：ここが「データの値」を持つのみ ---
        private bool _value;
        /// <summary>
        /// The subject is exposed only as IObservable, so outside code can subscribe but cannot
        /// push values.
        /// </summary>
        private readonly Subject<bool> onValueChanged = new Subject<bool>();
        public IObservable<bool> OnValueChanged => onValueChanged;

        // true: 中を埋める（オン）, false: 空（オフ）
        public bool Value
        {
            get => _value;
            set
            {
                // Assigning the current value does nothing, so subscribers are notified only on an
                // actual change and after the visual has been updated.
                if (_value != value)
                {
                    _value = value;
                    
                    // ★注釈：親からデータが来たら、まず自分の絵を更新する
                    UpdateVisual();
                    
                    // 変更があったことを外部に通知
                    onValueChanged.OnNext(value);
                }
            }
        }

        /// <summary>
        /// Used when the new value comes from bound data, so redrawing does not emit back into
        /// OnValueChanged.
        /// </summary>
        public void SetValueWithoutNotify(bool value)
        {
            if (_value == value)
            {
                return;
            }
            _value = value;
            UpdateVisual();
        }
        
        // --- 内部パーツ ---
        private VisualElement innerBox; // 中身の四角

        public SynapseToggle()
        {
            AddToClassList("synapse-toggle");
            // The fixed size, 2px border and centered alignment define the outer frame; the inner
            // square is 60 percent of it.
            style.width = 32;
            style.height = 32;

            // 外枠のスタイル
            style.borderTopWidth = 2;
            style.borderBottomWidth = 2;
            style.borderLeftWidth = 2;
            style.borderRightWidth = 2;
            style.borderTopColor = borderColor;
            style.borderBottomColor = borderColor;
            style.borderLeftColor = borderColor;
            style.borderRightColor = borderColor;
            style.borderTopLeftRadius = 4;
            style.borderTopRightRadius = 4;
            style.borderBottomLeftRadius = 4;
            style.borderBottomRightRadius = 4;
            style.alignItems = Align.Center;
            style.justifyContent = Justify.Center;
            
            style.backgroundColor = Color.clear;

            // --- 中身の四角を作る ---
            innerBox = new VisualElement();
            innerBox.style.width = Length.Percent(60);
            innerBox.style.height = Length.Percent(60);
            innerBox.style.borderBottomLeftRadius = 2;
            innerBox.style.borderBottomRightRadius = 2;
            innerBox.style.borderTopLeftRadius = 2;
            innerBox.style.borderTopRightRadius = 2;
            innerBox.style.backgroundColor = onColor;
            
            // ★注釈：中身の四角はクリックを無視させる（親のPointerDownに任せる）
            innerBox.pickingMode = PickingMode.Ignore; 
            
            // The inner square is created before UpdateVisual runs, because UpdateVisual reads it.
            Add(innerBox);

            // 初期状態の見た目を反映
            UpdateVisual();
            
            // クリック処理は自分で持つ
            this.RegisterCallback<PointerDownEvent>(evt =>
            {
                // ★注釈：中の四角に true: false を書かず、ここで反転させる
                Value = !Value;
                
                // ★注釈：クリックイベントが親に伝わらないように止める
                evt.StopPropagation();
            });
        }
        
        // 見た目を更新するだけの関数
        private void UpdateVisual()
        {
            // ★注釈：trueなら埋める。falseなら消す。
            innerBox.style.display = _value ? DisplayStyle.Flex : DisplayStyle.None;
            // Display alone decides on or off; the color is reapplied each time so OnColor changes
            // stay in sync.
            innerBox.style.backgroundColor = onColor;
        }

        /// <summary>
        /// These factories let the element be declared in UXML by its type name.
        /// </summary>
        public new class UxmlFactory : UxmlFactory<SynapseToggle, UxmlTraits> {}
        /// <summary>
        /// A UXML element with no on-color attribute gets the traits default of green, while one
        /// built in code keeps the field initializer's pink.
        /// </summary>
        public new class UxmlTraits : VisualElement.UxmlTraits
        {
            // 最初からONにしておきたいとき用
            UxmlBoolAttributeDescription m_InitialValue = new UxmlBoolAttributeDescription
            {
                name = "value",
                defaultValue = false
            };
            
            // ★注釈：on-color、border-colorという名前で渡す
            UxmlColorAttributeDescription m_OnColor = new UxmlColorAttributeDescription
            {
                name = "on-color",
                defaultValue = new Color(0.3f, 0.7f, 0.4f, 1f)
            };
            
            UxmlColorAttributeDescription m_BorderColor = new UxmlColorAttributeDescription
            {
                name = "border-color",
                defaultValue = new Color(0.5f, 0.5f, 0.5f, 1f)
            };

            public override void Init(VisualElement ve, IUxmlAttributes bag, CreationContext cc)
            {
                base.Init(ve, bag, cc);
                
                // ★注釈：適用する時も on-color だよ
                if (ve is SynapseToggle sc)
                {
                    // The colors are applied before the value, so the initial redraw already uses
                    // them; setting Value here goes through the notifying setter.
                    sc.OnColor = m_OnColor.GetValueFromBag(bag, cc);
                    sc.BorderColor = m_BorderColor.GetValueFromBag(bag, cc);
                    sc.Value = m_InitialValue.GetValueFromBag(bag, cc);
                }
            }
        }
    }
}
