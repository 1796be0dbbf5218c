/*
 * Renders a panel widget as an absolutely placed UI Toolkit element whose position and size come
 * from a PanelWidgetData record and are kept on a grid; subclasses draw their content into Body.
 * In edit mode it adds an interaction blocker and a lazily built overlay with a move bar, a
 * binding label and a resize corner. Drags change the style live and write snapped values back
 * into Data on pointer release through SyncLayoutToData. Selection, context menu, layout start and
 * assignment are only raised as events; the owner answers by calling SetSelected, SetBindingArmed
 * and SetEditMode, whose flags drive handle opacity, picking and the overlay border.
 */
using System;
using System.Linq;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    public abstract class PanelWidget : VisualElement
    {
        /// <summary>
        /// If the right-clicked element or any ancestor below this widget carries this class, the
        /// widget neither stops the event nor raises a context menu, so the child handles it.
        /// </summary>
        public const string ContextMenuPassthroughClass = "widget-context-passthrough";

        /// <summary>
        /// The overlay, its handles and the binding label stay null until edit mode is first
        /// enabled, so every method that touches them checks for null first.
        /// </summary>
        private VisualElement editOverlay;
        private VisualElement interactionBlocker;
        private VisualElement moveHandle;
        private VisualElement resizeHandle;
        private Label bindingLabel;
        private bool isSelected;
        private bool isBindingArmed;
        private bool isHovered;
        private bool isEditMode;
        /// <summary>
        /// Minimums are rounded up to a grid multiple by SnapSizeToGrid, so with a grid of 16 the
        /// real minimum width is 48.
        /// </summary>
        private const float MinWidth = 40f;
        private const float MinHeight = 24f;

        public PanelWidgetData Data { get; }
        public Module BoundModule { get; }

        public event Action<PanelWidget, Vector2> OnContextMenuRequested;
        public event Action<PanelWidget> OnSelectRequested;
        public event Action OnLayoutChangeStarted;
        public event Action<PanelWidget> OnAssignRequested;

        /// <summary>
        /// Disposed in Dispose; subclasses add their Rx subscriptions here so they end with the
        /// widget.
        /// </summary>
        protected readonly CompositeDisposable subscriptions = new();
        protected VisualElement Body { get; }

        protected abstract string DefaultLabel { get; }

        protected PanelWidget(PanelWidgetData data, Module module)
        {
            Data = data;
            BoundModule = module;
            // PanelWidgetData is mutated in place (SyncLayoutToData assigns its fields through the
            // Data property, so it is a class), so the caller's record is corrected before the
            // style reads it.
            SnapDataToGrid(data);

            style.position = Position.Absolute;
            style.left = data.x;
            style.top = data.y;
            style.width = data.width;
            style.height = data.height;
            style.backgroundColor = PanelTheme.Surface;
            SetBorderRadius(this, 6f);
            style.overflow = Overflow.Hidden;

            Body = new VisualElement();
            Body.style.position = Position.Absolute;
            // Body stretches over the whole widget and sits below the blocker and overlay added
            // later.
            Body.style.left = Body.style.top = Body.style.right = Body.style.bottom = 0f;
            Add(Body);

            RegisterCallback<PointerEnterEvent>(_ => { isHovered = true; UpdateChromeVisibility(); });
            RegisterCallback<PointerLeaveEvent>(_ => { isHovered = false; UpdateChromeVisibility(); });
            // Registered as trickle-down so it runs before any child handler: left button selects
            // and still lets the child react, right button may be swallowed here, other buttons
            // are ignored.
            RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button == 0)
                {
                    OnSelectRequested?.Invoke(this);
                    return;
                }
                if (evt.button != 1) return;
                if (WantsContextMenuPassthrough(evt.target as VisualElement)) return;
                // Stopping propagation keeps children from also acting on the right-click that
                // opens the widget menu.
                evt.StopPropagation();
                OnSelectRequested?.Invoke(this);
                OnContextMenuRequested?.Invoke(this, evt.position);
            }, TrickleDown.TrickleDown);
        }

        private bool WantsContextMenuPassthrough(VisualElement target)
        {
            // Walks from the hit element up the parent chain and stops at this widget, so classes
            // on the widget or its ancestors are not considered.
            for (VisualElement element = target; element != null && element != this; element = element.parent)
            {
                if (element.ClassListContains(ContextMenuPassthroughClass)) return true;
            }
            return false;
        }

        protected string DisplayLabel => string.IsNullOrEmpty(Data.label) ? DefaultLabel : Data.label;
        /// <summary>
        /// A zero or negative stored size means "unset" and gives 13.
        /// </summary>
        protected float LabelFontSize => Data.fontSize > 0f ? Data.fontSize : 13f;

        public string BindingDisplayName
        {
            get
            {
                // A bound module that cannot be resolved still shows its endpoint, for example
                // "Missing node / gain"; an empty endpoint ID shows "Missing parameter".
                if (string.IsNullOrEmpty(Data.moduleGUID)) return "Not assigned";
                var endpoint = BoundModule?.GetControlEndpoints().FirstOrDefault(candidate => candidate.Id == Data.endpointID);
                string moduleTitle = BoundModule != null ? BoundModule.DisplayTitle : "Missing node";
                string parameterTitle = endpoint?.DisplayName ?? (string.IsNullOrEmpty(Data.endpointID) ? "Missing parameter" : Data.endpointID);
                return moduleTitle + " / " + parameterTitle;
            }
        }

        public virtual void Dispose()
        {
            subscriptions.Dispose();
        }

        /// <summary>
        /// Called when a drag ends; it does nothing until layout has resolved, since resolvedStyle
        /// is NaN before the first layout pass.
        /// </summary>
        public void SyncLayoutToData()
        {
            if (float.IsNaN(resolvedStyle.width) || float.IsNaN(resolvedStyle.height) ||
                float.IsNaN(resolvedStyle.left) || float.IsNaN(resolvedStyle.top)) return;

            Data.x = SnapToGrid(Mathf.Max(0f, resolvedStyle.left));
            Data.y = SnapToGrid(Mathf.Max(0f, resolvedStyle.top));
            Data.width = SnapSizeToGrid(resolvedStyle.width, MinWidth);
            Data.height = SnapSizeToGrid(resolvedStyle.height, MinHeight);
            // Writing the snapped values back to the style keeps what is drawn equal to what is
            // stored.
            style.left = Data.x;
            style.top = Data.y;
            style.width = Data.width;
            style.height = Data.height;
        }

        public void SetEditMode(bool edit)
        {
            isEditMode = edit;
            if (edit)
            {
                // The blocker covers Body, so in edit mode clicks cannot reach the widget's own
                // controls.
                AddBlocker();
                if (editOverlay == null) BuildEditOverlay();
                editOverlay.style.display = DisplayStyle.Flex;
                // Brings the overlay above the blocker so its handles take the pointer; the
                // overlay itself ignores picking, so the remaining area falls through to the
                // blocker.
                editOverlay.BringToFront();
                UpdateBindingLabel();
                UpdateChromeVisibility();
            }
            else
            {
                if (editOverlay != null) editOverlay.style.display = DisplayStyle.None;
                // Outside edit mode, non-interactive widgets keep the blocker so their content
                // never takes input.
                if (Data.interactive) RemoveBlocker();
                else AddBlocker();
            }
        }

        public void SetSelected(bool selected)
        {
            isSelected = selected;
            UpdateChromeVisibility();
        }

        public void SetBindingArmed(bool armed)
        {
            isBindingArmed = armed;
            UpdateBindingLabel();
            UpdateChromeVisibility();
        }

        private void BuildEditOverlay()
        {
            editOverlay = new VisualElement();
            editOverlay.style.position = Position.Absolute;
            editOverlay.style.left = editOverlay.style.top = editOverlay.style.right = editOverlay.style.bottom = 0f;
            editOverlay.style.backgroundColor = Color.clear;
            // Only the move bar and resize corner are pickable; the border overlay passes pointer
            // events through.
            editOverlay.pickingMode = PickingMode.Ignore;
            ApplySelectionStyle();

            moveHandle = new VisualElement();
            moveHandle.style.position = Position.Absolute;
            moveHandle.style.left = moveHandle.style.right = moveHandle.style.top = 0f;
            moveHandle.style.height = 22f;
            moveHandle.style.flexDirection = FlexDirection.Row;
            moveHandle.style.alignItems = Align.Center;
            moveHandle.style.backgroundColor = new Color(0.035f, 0.04f, 0.05f, 0.88f);
            moveHandle.pickingMode = PickingMode.Position;
            moveHandle.tooltip = "Drag to move";

            var dragIcon = new Label("••");
            dragIcon.style.width = 24f;
            dragIcon.style.unityTextAlign = TextAnchor.MiddleCenter;
            dragIcon.style.fontSize = 10f;
            dragIcon.style.color = PanelTheme.TextMuted;
            dragIcon.pickingMode = PickingMode.Ignore;
            moveHandle.Add(dragIcon);

            bindingLabel = new Label();
            bindingLabel.style.flexGrow = 1f;
            bindingLabel.style.marginRight = 6f;
            bindingLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
            bindingLabel.style.fontSize = 10f;
            bindingLabel.style.color = PanelTheme.TextPrimary;
            bindingLabel.style.overflow = Overflow.Hidden;
            bindingLabel.pickingMode = PickingMode.Ignore;
            bindingLabel.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != 0) return;
                // Clicking the label starts assignment only for an unbound widget that is not
                // already armed, matching the picking mode UpdateBindingLabel sets.
                if (isBindingArmed || !string.IsNullOrEmpty(Data.moduleGUID)) return;
                evt.StopPropagation();
                OnAssignRequested?.Invoke(this);
            });
            moveHandle.Add(bindingLabel);
            UpdateBindingLabel();
            editOverlay.Add(moveHandle);

            resizeHandle = new VisualElement();
            resizeHandle.style.position = Position.Absolute;
            resizeHandle.style.bottom = 0f;
            resizeHandle.style.right = 0f;
            resizeHandle.style.width = 20f;
            resizeHandle.style.height = 20f;
            resizeHandle.style.backgroundColor = PanelTheme.Accent;
            resizeHandle.style.borderTopLeftRadius = 5f;
            resizeHandle.tooltip = "Drag to resize";
            editOverlay.Add(resizeHandle);

            SetupMove(moveHandle);
            SetupResize(resizeHandle);
            Add(editOverlay);
            UpdateChromeVisibility();
        }

        private void SetupMove(VisualElement handle)
        {
            // Drag state lives in the closures, one set per handle.
            bool dragging = false;
            Vector2 offset = Vector2.zero;

            handle.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != 0) return;
                dragging = true;
                var current = new Vector2(resolvedStyle.left, resolvedStyle.top);
                // The offset keeps the grab point under the pointer: widget at (100,50) grabbed at
                // (105,53) gives offset (5,3); moving to (137,71) with grid 10 puts it at left
                // 130, top 70.
                offset = parent.WorldToLocal(evt.position) - current;
                // Capturing the pointer keeps move and up events arriving when the pointer leaves
                // the thin bar.
                handle.CapturePointer(evt.pointerId);
                evt.StopPropagation();
                BringToFront();
                OnSelectRequested?.Invoke(this);
                OnLayoutChangeStarted?.Invoke();
            });
            handle.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (!dragging) return;
                dragging = false;
                handle.ReleasePointer(evt.pointerId);
                // Data changes only on release; during the drag only the style moves.
                SyncLayoutToData();
            });
            handle.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (!dragging) return;
                var local = parent.WorldToLocal(evt.position) - offset;
                style.left = Mathf.Max(0f, SnapToGrid(local.x));
                style.top = Mathf.Max(0f, SnapToGrid(local.y));
            });
        }

        private void SetupResize(VisualElement handle)
        {
            bool resizing = false;
            handle.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != 0) return;
                resizing = true;
                handle.CapturePointer(evt.pointerId);
                evt.StopPropagation();
                OnLayoutChangeStarted?.Invoke();
            });
            handle.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (!resizing) return;
                resizing = false;
                handle.ReleasePointer(evt.pointerId);
                SyncLayoutToData();
            });
            handle.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (!resizing) return;
                // The handle sits at the bottom-right, so the pointer's position in the widget's
                // own space is the new size: with grid 10, (57,18) becomes width 60 and height 30,
                // the latter raised from 20 to the rounded minimum.
                var local = this.WorldToLocal(evt.position);
                style.width = SnapSizeToGrid(local.x, MinWidth);
                style.height = SnapSizeToGrid(local.y, MinHeight);
            });
        }

        private void AddBlocker()
        {
            // Idempotent, so repeated SetEditMode(true) calls never stack blockers.
            if (interactionBlocker != null) return;
            interactionBlocker = new VisualElement();
            interactionBlocker.style.position = Position.Absolute;
            interactionBlocker.style.left = interactionBlocker.style.top =
                interactionBlocker.style.right = interactionBlocker.style.bottom = 0f;
            interactionBlocker.pickingMode = PickingMode.Position;
            Add(interactionBlocker);
            interactionBlocker.BringToFront();
        }

        private void RemoveBlocker()
        {
            interactionBlocker?.RemoveFromHierarchy();
            interactionBlocker = null;
        }

        private void ApplySelectionStyle()
        {
            if (editOverlay == null) return;
            // Border width goes by priority: armed 3, selected 2, edit mode 1, otherwise 0; only
            // the unselected accent border changes alpha on hover.
            float width = isBindingArmed ? 3f : (isSelected ? 2f : (isEditMode ? 1f : 0f));
            var color = isBindingArmed
                ? PanelTheme.AccentHover
                : (isSelected ? Color.white : new Color(PanelTheme.Accent.r, PanelTheme.Accent.g, PanelTheme.Accent.b, isHovered ? 0.8f : 0.38f));
            editOverlay.style.borderTopWidth = editOverlay.style.borderBottomWidth =
                editOverlay.style.borderLeftWidth = editOverlay.style.borderRightWidth = width;
            editOverlay.style.borderTopColor = editOverlay.style.borderBottomColor =
                editOverlay.style.borderLeftColor = editOverlay.style.borderRightColor = color;
        }

        private void UpdateChromeVisibility()
        {
            if (editOverlay == null) return;
            // Handles show in edit mode or while armed; hidden handles also stop taking the
            // pointer so they cannot intercept clicks meant for the content.
            bool chromeVisible = isEditMode || isBindingArmed;
            bool active = isHovered || isSelected || isBindingArmed;
            if (moveHandle != null)
            {
                moveHandle.style.opacity = chromeVisible ? (active ? 1f : 0.76f) : 0f;
                // Handles of an idle widget are dimmed rather than hidden, and become fully opaque
                // on hover, selection or arming.
                moveHandle.pickingMode = chromeVisible ? PickingMode.Position : PickingMode.Ignore;
            }
            if (resizeHandle != null)
            {
                resizeHandle.style.opacity = chromeVisible ? (active ? 1f : 0.68f) : 0f;
                resizeHandle.pickingMode = chromeVisible ? PickingMode.Position : PickingMode.Ignore;
            }
            ApplySelectionStyle();
        }

        private void UpdateBindingLabel()
        {
            if (bindingLabel == null) return;
            bool decoration = PanelWidgetFactory.IsDecoration(Data.widgetType);
            // Decoration widgets have no binding, so the bar just shows their label and takes no
            // clicks.
            if (decoration)
            {
                bindingLabel.text = DisplayLabel;
                bindingLabel.style.color = PanelTheme.TextMuted;
                bindingLabel.pickingMode = PickingMode.Ignore;
                bindingLabel.tooltip = "";
                if (moveHandle != null) moveHandle.tooltip = "Drag to move";
                return;
            }

            bool unbound = string.IsNullOrEmpty(Data.moduleGUID);
            bindingLabel.text = isBindingArmed ? "● Select a parameter…" : (unbound ? "Not assigned" : BindingDisplayName);
            bindingLabel.style.color = isBindingArmed ? PanelTheme.AccentHover : (unbound ? PanelTheme.Accent : PanelTheme.TextPrimary);
            bindingLabel.pickingMode = (!isBindingArmed && unbound) ? PickingMode.Position : PickingMode.Ignore;
            // A bound widget's tooltip adds the raw module GUID and endpoint ID after the readable
            // name; the move bar repeats it below its own hint.
            bindingLabel.tooltip = unbound ? "Click to assign" : BindingDisplayName + "\n" + Data.moduleGUID + ":" + Data.endpointID;
            if (moveHandle != null) moveHandle.tooltip = "Drag to move\n" + bindingLabel.tooltip;
        }

        internal static float SnapToGrid(float value)
        {
            // Clamping the grid to at least 1 avoids dividing by zero when GridSize is zero or
            // negative; with grid 8, 13 becomes round(1.625)·8 = 16.
            float grid = Mathf.Max(1f, Window.GridSize);
            return Mathf.Round(value / grid) * grid;
        }

        internal static float SnapSizeToGrid(float value, float minimum = 1f)
        {
            float grid = Mathf.Max(1f, Window.GridSize);
            // The minimum is rounded up to a grid multiple before comparing: grid 16, minimum 40
            // gives 48, so a value of 30 (snapped to 32) returns 48.
            return Mathf.Max(Mathf.Ceil(minimum / grid) * grid, SnapToGrid(value));
        }

        private static void SnapDataToGrid(PanelWidgetData data)
        {
            // NaN coordinates fall back to the origin, and a NaN width or height takes the
            // per-type default size; only the NaN field is replaced.
            if (float.IsNaN(data.x)) data.x = 0f;
            if (float.IsNaN(data.y)) data.y = 0f;
            if (float.IsNaN(data.width) || float.IsNaN(data.height))
            {
                var fallback = PanelWidgetFactory.DefaultSize(data.widgetType);
                if (float.IsNaN(data.width)) data.width = fallback.x;
                if (float.IsNaN(data.height)) data.height = fallback.y;
            }
            // Negative positions are clamped to zero before snapping, the same rule used by
            // dragging and SyncLayoutToData.
            data.x = SnapToGrid(Mathf.Max(0f, data.x));
            data.y = SnapToGrid(Mathf.Max(0f, data.y));
            data.width = SnapSizeToGrid(data.width, MinWidth);
            data.height = SnapSizeToGrid(data.height, MinHeight);
        }

        /// <summary>
        /// Widgets accept MIDI unless a subclass says otherwise; the default ApplyMidiValue ignores
        /// the value.
        /// </summary>
        public virtual bool AcceptsMidi => true;
        public virtual void ApplyMidiValue(float value) { }

        /// <summary>
        /// Treats a normalised value of 0.5 or more as on, so 0.5 itself counts as on.
        /// </summary>
        protected static bool IsMidiOn(float value) => value >= 0.5f;

        protected static void SetBorderRadius(VisualElement element, float radius)
        {
            element.style.borderTopLeftRadius = element.style.borderTopRightRadius =
                element.style.borderBottomLeftRadius = element.style.borderBottomRightRadius = radius;
        }

        protected static Color ReadableTextColor(Color background)
        {
            // Uses the Rec. 601 luma weights: white gives 1.0 and gets dark text, pure red gives
            // 0.299 and keeps the theme's primary text colour.
            float luminance = 0.299f * background.r + 0.587f * background.g + 0.114f * background.b;
            return luminance > 0.6f ? new Color(0.1f, 0.1f, 0.1f) : PanelTheme.TextPrimary;
        }
    }
}
