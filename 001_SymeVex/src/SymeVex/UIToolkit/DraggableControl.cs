/*
 * Builds an absolutely positioned panel, starting at (10,10), that puts a title header with a
 * close button above a content element the caller supplies, and lets the user move it by dragging
 * the header. The constructor hands the header to SetupDrag, whose three pointer callbacks share
 * closure state (a dragging flag and the grab offset) and read isLocked, which SetLocked sets
 * along with the panel background.
 */
using SymeVex.ModularSystemV2;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit {
    public class DraggableControl : VisualElement {
        private VisualElement content;
        private string title;
        private bool isLocked;

        public DraggableControl(VisualElement content, string title) {
            this.content = content;
            this.title = title;
            style.position = Position.Absolute;
            style.left = 10;
            style.top = 10;

            var header = new VisualElement();
            header.style.flexDirection = FlexDirection.Row;
            header.style.backgroundColor = new Color(0.15f, 0.15f, 0.16f);
            header.style.paddingLeft = 4;
            header.style.paddingRight = 4;
            header.style.height = 20;

            var label = new Label(title);
            label.style.fontSize = 10;
            label.style.flexGrow = 1;
            header.Add(label);

            var closeButton = new Button(() => RemoveFromHierarchy());
            closeButton.text = "×";
            closeButton.style.width=16;
            closeButton.style.height=16;
            header.Add(closeButton);

            Add(header);
            Add(this.content);

            SetupDrag(header);
        }


        /// <summary>
        /// ロック状態を設定します。ロック中はドラッグできず、背景色が変わります。
        /// </summary>
        public void SetLocked(bool locked) {
            isLocked = locked;

            if(locked) {
                style.backgroundColor = new Color(0.2f, 0.2f, 0.22f, 0.5f);
                
            } else {
                style.backgroundColor = new Color(0.25f, 0.25f, 0.27f);
                
            }

        }

        private void SetupDrag(VisualElement dragHandle) {
            // These locals are captured by the callbacks below, so each SetupDrag call keeps its
            // own drag state instead of sharing fields.
            bool dragging = false;
            Vector2 offset = Vector2.zero;
            

            dragHandle.RegisterCallback<PointerDownEvent>(evt => {
                if(isLocked) {
                    return;
                }
                dragging = true;
                // This holds the panel's resolved left/top, not a pointer position. Offset is
                // where the pointer grabbed inside the panel: a panel at (10,10) and a pointer at
                // (25,14) in parent space give (15,4), so the panel does not jump on the first
                // move.
                Vector2 localMouse = new Vector2(resolvedStyle.left, resolvedStyle.top);
                Vector2 worldMouse = parent.WorldToLocal(evt.position);
                offset = worldMouse - localMouse;
                // Capture keeps move and up events coming to the header even after the pointer
                // leaves it mid-drag.
                dragHandle.CapturePointer(evt.pointerId);
                evt.StopPropagation();
            });

            dragHandle.RegisterCallback<PointerUpEvent>(evt => {
                dragging = false;
                dragHandle.ReleasePointer(evt.pointerId);
            });

            dragHandle.RegisterCallback<PointerMoveEvent>(evt => {
                if(!dragging) return;
                // For example, a pointer at (40,30) in parent space with offset (15,4) puts the
                // panel's left/top at (25,26).
                Vector2 newPos = parent.WorldToLocal(evt.position) - offset;
                style.left = newPos.x;
                style.top = newPos.y;
                
            });
        }
    }
}
