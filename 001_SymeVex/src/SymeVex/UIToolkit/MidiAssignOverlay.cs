/*
 * A translucent rectangle that covers its parent, stays hidden until Show is called, and turns a
 * click into selecting or clearing one mapping target through MidiMappingManager. The click's
 * choice depends on isSelected, which only SetSelected and Hide change.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class MidiAssignOverlay : VisualElement
    {
        private static readonly Color BlueColor = new Color(0.2f, 0.4f, 0.9f, 0.7f);
        private static readonly Color RedColor = new Color(0.9f, 0.2f, 0.2f, 0.7f);

        private string targetId;
        private bool isSelected;

        public string TargetId => targetId;

        public MidiAssignOverlay(string targetId)
        {
            this.targetId = targetId;

            style.position = Position.Absolute;
            // Zero offsets on all four sides stretch the overlay over the whole parent.
            style.top = style.right = style.bottom = style.left = 0;
            style.backgroundColor = BlueColor;
            style.borderTopLeftRadius = style.borderTopRightRadius =
                style.borderBottomLeftRadius = style.borderBottomRightRadius = 4;

            style.display = DisplayStyle.None;

            // Registered for the trickle-down phase, so the pointer-down and its default action
            // are stopped before further handlers along the path get it.
            RegisterCallback<PointerDownEvent>(evt =>
            {
                evt.StopPropagation();
                evt.PreventDefault();
            }, TrickleDown.TrickleDown);

            RegisterCallback<ClickEvent>(evt =>
            {
                // Clicking the selected overlay clears the selection; clicking any other one
                // selects this target.
                if (isSelected)
                {
                    MidiMappingManager.instance?.ClearSelection();
                }
                else
                {
                    MidiMappingManager.instance?.SelectTarget(targetId);
                }
                evt.StopPropagation();
            }, TrickleDown.NoTrickleDown);
        }

        public void SetSelected(bool selected)
        {
            isSelected = selected;
            style.backgroundColor = selected ? RedColor : BlueColor;
        }

        public void Show()
        {
            style.display = DisplayStyle.Flex;
            // Moving it last among its siblings keeps it drawn above them, so it receives the
            // pointer.
            BringToFront();
        }

        public void Hide()
        {
            style.display = DisplayStyle.None;
            // Resetting the flag makes the next click after reshowing select rather than clear.
            isSelected = false;
        }
    }
}
