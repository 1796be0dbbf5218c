using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Invisible spacer that forces its width (and height) to match its height.
    /// Used to create square buttons in AppUI flex layouts where 'aspect-ratio' is insufficient.
    /// </summary>
    public class SquareSpacer : VisualElement
    {
        /// <summary>
        /// Height as percentage of parent (e.g. 90 for 90%).
        /// </summary>
        public float SizePercent
        {
            get => sizePercent;
            set
            {
                sizePercent = value;
                // The height is a percentage of the parent, so the parent needs a definite height
                // for the spacer to get any size.
                style.height = Length.Percent(value);
            }
        }
        
        private float sizePercent = 90f;

        public SquareSpacer()
        {
            AddToClassList("square-spacer");
            style.height = Length.Percent(sizePercent);
            style.backgroundColor = Color.clear; // Invisible
            // The spacer ignores picking so that it never catches pointer input meant for other
            // elements.
            pickingMode = PickingMode.Ignore; // Let clicks pass through to elements on top
            
            // Enforce Width = Height logic on geometry change
            RegisterCallback<GeometryChangedEvent>(evt =>
            {
                float height = resolvedStyle.height;
                // Force width match
                style.width = height;
            });
        }

        #region UXML Factory

        public new class UxmlFactory : UxmlFactory<SquareSpacer, UxmlTraits> { }

        public new class UxmlTraits : VisualElement.UxmlTraits
        {
            UxmlFloatAttributeDescription m_SizePercent = new UxmlFloatAttributeDescription { name = "size-percent", defaultValue = 90f };

            public override void Init(VisualElement ve, IUxmlAttributes bag, CreationContext cc)
            {
                base.Init(ve, bag, cc);
                var spacer = ve as SquareSpacer;
                // Goes through SizePercent so that both the stored value and the height style are
                // updated.
                spacer.SizePercent = m_SizePercent.GetValueFromBag(bag, cc);
            }
        }

        #endregion
    }
}
