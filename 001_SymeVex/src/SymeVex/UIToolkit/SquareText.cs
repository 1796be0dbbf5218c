using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Custom Visual Element that mimics an AppUI "Square Text Button".
    /// Behaves like a SquareSpacer (enforces width = height).
    /// Clicks are stopped here and not passed on to the parent.
    /// </summary>
    public class SquareText : VisualElement
    {
        private Label label;
        
        public event System.Action<string> OnTextChanged;

        public string Text
        {
            get => label.text;
            // The font size and the event are updated on every assignment, even when the text does
            // not change.
            set
            {
                label.text = value;
                AdjustFontSize();
                OnTextChanged?.Invoke(value);
            }
        }

        public SquareText()
        {
            AddToClassList("square-text-button");
            style.height = Length.Percent(90); // Default height
            
            label = new Label();
            label.style.width = Length.Percent(100);
            label.style.height = Length.Percent(100);
            label.style.unityTextAlign = TextAnchor.MiddleCenter;
            label.style.color = Color.white;
            label.style.overflow = Overflow.Hidden;
            Add(label);

            // Enforce Width = Height logic on geometry change
            RegisterCallback<GeometryChangedEvent>(evt =>
            {
                float height = resolvedStyle.height;
                // Force width match
                style.width = height;
                
                // Trigger font update if needed
                AdjustFontSize();
            });
            
            RegisterCallback<ClickEvent>(evt => 
            {
                // Clicks are stopped here so parent handlers never see clicks on this cell.
                evt.StopPropagation();
            }); 
        }
        
        private void AdjustFontSize()
        {
             // Empty or null text leaves the previous font size unchanged.
             if (string.IsNullOrEmpty(label.text)) return;

             int count = label.text.Length;
             // Falls back to 30 when the element has no parent yet, for example when the text is
             // set from a layout file before the element is attached.
             float parentH = parent?.resolvedStyle.height ?? 30f;
             float targetSize = parentH * 0.9f;
             
             // Single char: larger size. Multiple chars: smaller size.
             float fontSize = (count == 1) ? targetSize * 0.5f : targetSize * 0.35f;

             label.style.fontSize = Mathf.Clamp(fontSize, 8f, 20f);
        }
        
        #region UXML Factory
        
        public new class UxmlFactory : UxmlFactory<SquareText, UxmlTraits> { }
        
        public new class UxmlTraits : VisualElement.UxmlTraits
        {
            UxmlStringAttributeDescription m_Text = new UxmlStringAttributeDescription { name = "text", defaultValue = "" };
                               
            public override void Init(VisualElement ve, IUxmlAttributes bag, CreationContext cc)
            {
                base.Init(ve, bag, cc);
                var squareText = ve as SquareText;
                var text = m_Text.GetValueFromBag(bag, cc);
                squareText.Text = text;
            }
        }
        #endregion
    }
}
