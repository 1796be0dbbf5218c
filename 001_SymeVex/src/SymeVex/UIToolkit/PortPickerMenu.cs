/*
 * Builds an overlay that covers its parent, holding a transparent backdrop and, above it, a
 * clamped box with a header and one flat button per candidate port. A button click raises
 * OnPortChosen with its port, and a pointer-down on the backdrop or an ESC press raises
 * OnDismissed. Nothing here removes the menu, so closing it is up to whoever handles these events.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.Localization;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Pops up a small menu listing candidate ports so the user can pick which one to
    /// wire explicitly. Dismisses on outside-click or ESC without connecting anything.
    /// </summary>
    public class PortPickerMenu : VisualElement
    {
        /// <summary>
        /// The buttons stay live until a subscriber removes the menu, so repeated clicks can raise
        /// this more than once.
        /// </summary>
        public event Action<Port> OnPortChosen;
        public event Action OnDismissed;

        public PortPickerMenu(Vector2 position, List<Port> ports)
        {
            // Focusable so ESC works while it's open; a transparent backdrop below
            // catches outside-clicks.
            focusable = true;
            AddToClassList("node-editor-popup");

            // Anchoring all four edges at zero stretches the overlay over its parent, which is
            // what lets the backdrop catch clicks anywhere.
            style.position = Position.Absolute;
            style.left = 0;
            style.top = 0;
            style.right = 0;
            style.bottom = 0;

            VisualElement dismissLayer = new VisualElement();
            dismissLayer.style.position = Position.Absolute;
            dismissLayer.style.left = 0; dismissLayer.style.top = 0;
            dismissLayer.style.right = 0; dismissLayer.style.bottom = 0;
            dismissLayer.style.backgroundColor = new Color(0f, 0f, 0f, 0f);
            // The backdrop is fully transparent but still receives pointer events, because picking
            // depends on pickingMode and not on colour.
            dismissLayer.pickingMode = PickingMode.Position;
            dismissLayer.RegisterCallback<PointerDownEvent>(evt =>
            {
                OnDismissed?.Invoke();
                evt.StopPropagation();
            }, TrickleDown.TrickleDown);
            // The backdrop is added first so the box, added later, draws above it and receives
            // picks over its own area.
            Add(dismissLayer);

            VisualElement box = new VisualElement();
            box.style.position = Position.Absolute;
            box.style.left = position.x;
            box.style.top = position.y;
            box.style.minWidth = 150f;
            box.style.backgroundColor = new Color(0.12f, 0.12f, 0.13f);
            box.style.borderTopLeftRadius = 5f;
            box.style.borderTopRightRadius = 5f;
            box.style.borderBottomLeftRadius = 5f;
            box.style.borderBottomRightRadius = 5f;
            box.style.borderTopWidth = 1f;
            box.style.borderBottomWidth = 1f;
            box.style.borderLeftWidth = 1f;
            box.style.borderRightWidth = 1f;
            Color border = new Color(0.25f, 0.25f, 0.28f);
            box.style.borderTopColor = border;
            box.style.borderBottomColor = border;
            box.style.borderLeftColor = border;
            box.style.borderRightColor = border;
            box.style.paddingTop = 4f;
            box.style.paddingBottom = 4f;

            // Don't let a click inside the box bubble to the backdrop.
            box.RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation());

            Add(box);

            // The clamp uses the same position as left and top above, with the default margin of
            // 6. It runs again whenever the box's size changes, for example after the port buttons
            // below are added.
            PopupClamp.KeepInside(box, position);

            Label header = new Label(Loc.T("Target port"));
            header.style.fontSize = 11f;
            header.style.color = new Color(0.6f, 0.6f, 0.65f);
            header.style.paddingLeft = 8f;
            header.style.paddingTop = 2f;
            header.style.paddingBottom = 4f;
            box.Add(header);

            foreach (Port port in ports)
            {
                // Each button's closure holds its own port, so every click reports the port that
                // its row shows.
                Port capturedPort = port;
                Button btn = new Button(() => OnPortChosen?.Invoke(capturedPort));
                btn.text = Label(port);
                btn.style.unityTextAlign = TextAnchor.MiddleLeft;
                btn.style.height = 26f;
                btn.style.fontSize = 12f;
                // Reset the Button's default margins so rows sit flush.
                btn.style.marginTop = 0f;
                btn.style.marginBottom = 0f;
                btn.style.marginLeft = 0f;
                btn.style.marginRight = 0f;
                btn.style.paddingLeft = 10f;
                btn.style.paddingRight = 10f;
                btn.style.backgroundColor = new Color(0f, 0f, 0f, 0f);
                btn.style.borderTopWidth = 0f;
                btn.style.borderBottomWidth = 0f;
                btn.style.borderLeftWidth = 0f;
                btn.style.borderRightWidth = 0f;
                btn.style.color = new Color(0.88f, 0.88f, 0.9f);
                // The hover colour is set by hand because the inline transparent background would
                // override a stylesheet hover rule.
                btn.RegisterCallback<MouseEnterEvent>(_ => btn.style.backgroundColor = new Color(0.25f, 0.25f, 0.27f));
                btn.RegisterCallback<MouseLeaveEvent>(_ => btn.style.backgroundColor = new Color(0f, 0f, 0f, 0f));
                box.Add(btn);
            }

            // ESC dismisses without connecting anything.
            RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Escape)
                {
                    OnDismissed?.Invoke();
                    evt.StopPropagation();
                }
            });
        }

        /// <summary>
        /// Falls back to PortID when the port has no name, and appends the type name after two
        /// spaces. For example, an empty name, PortID "p1" and a type named "Color" give "p1
        /// (Color)".
        /// </summary>
        private static string Label(Port port)
        {
            string name = port.GetPortName();
            if (string.IsNullOrEmpty(name))
            {
                name = port.PortID;
            }
            string type = port.DataType != null ? port.DataType.Name : "";
            if (!string.IsNullOrEmpty(type))
            {
                return name + "  (" + type + ")";
            }
            return name;
        }
    }
}
