/*
 * Hosts user-placed control widgets on a grid-backed content area, binding each one to a module
 * endpoint, a whole module (node view) or nothing, and persisting them as PanelWidgetData. Every
 * edit path (add, paste, bind, delete, drag start) pushes a snapshot of all widget data as JSON
 * onto a capped undo stack before changing anything, and undo or redo rebuilds all widgets from
 * such a snapshot. Widget elements are created only through CreateWidgetElement and torn down only
 * through RemoveWidget, which wire and unwire module-destroyed handlers and MIDI targets. Freezing
 * the layout turns off editing and scales the content uniformly from the size captured when
 * freezing. MIDI mapping events from the shared manager are written back into the mapping lists of
 * the matching widget data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.Localization;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// The order of the widget list doubles as the stacking order: the last entry is drawn on top,
    /// and snapshots and saved state keep this order.
    /// </summary>
    public class WidgetPanel : VisualElement
    {
        /// <summary>
        /// Written to panelID by SerializeState; LoadState does not read it back, so after a load
        /// the panel keeps the id generated in the constructor unless a caller assigns this setter.
        /// </summary>
        public string PanelID { get; set; }

        /// <summary>
        /// Kept in step with contentArea's children. RaiseWidget moves an entry to the end when its
        /// element is brought to front, so list order and draw order match.
        /// </summary>
        private readonly List<PanelWidget> widgets = new List<PanelWidget>();
        /// <summary>
        /// Each entry is a full snapshot: one JSON string per widget, in stacking order. The newest
        /// entry is at the end, and PushHistory drops the oldest once MaxHistory is exceeded.
        /// </summary>
        private readonly List<List<string>> undoStack = new List<List<string>>();
        /// <summary>
        /// Filled only by Undo and emptied by each PushHistory, so any new edit discards the redo
        /// path.
        /// </summary>
        private readonly List<List<string>> redoStack = new List<List<string>>();

        // レイアウトのFreeze：ON中はウィジェットの編集（D&D・追加・削除）を止める
        private VisualElement contentArea;
        /// <summary>
        /// Shown only while the layout is editable; ApplyMode hides it when frozen.
        /// </summary>
        private GridBackground gridBackground;
        /// <summary>
        /// Visible only when the panel has no widgets and is not frozen (see UpdateEmptyHint).
        /// </summary>
        private Label emptyHint;
        /// <summary>
        /// Freeze flag. It is persisted in WidgetPanelData, and ApplyMode pushes it to each widget
        /// as edit mode.
        /// </summary>
        private bool isLocked;
        /// <summary>
        /// Stays 0 until the first freeze captures a resolved size; while either dimension is 0,
        /// UpdateFreezeScale leaves the content unscaled.
        /// </summary>
        private float designWidth;   // Freeze時点のサイズ＝デザイン寸法
        private float designHeight;
        /// <summary>
        /// At most one selected widget; cleared by RemoveWidget when that widget is removed.
        /// </summary>
        private PanelWidget selectedWidget;
        /// <summary>
        /// With 50, the 51st PushHistory removes the oldest snapshot, so at most 50 undo steps
        /// exist.
        /// </summary>
        private const int MaxHistory = 50;

        // マウスがパネル上にある時だけCtrl+Zなどのショートカットを取る
        private bool pointerIsOver;

        /// <summary>
        /// Static, so it is shared by all WidgetPanel instances: copying in one panel and pasting
        /// in another works. It holds the JSON of one PanelWidgetData.
        /// </summary>
        private static string widgetClipboard;

        /// <summary>
        /// MIDI target ids take the form "widget:{widgetID}" for a widget and
        /// "widget:{widgetID}:{subID}" for a nested sub-target; ResolveMappingList parses the same
        /// form.
        /// </summary>
        private const string MidiTargetPrefix = "widget:";

        /// <summary>
        /// BuildUI must run before ApplyMode, because ApplyMode reads gridBackground, emptyHint and
        /// contentArea.
        /// </summary>
        public WidgetPanel()
        {
            // The "N" format gives 32 hex digits without hyphens.
            PanelID = Guid.NewGuid().ToString("N");
            SymeVex.UIToolkit.GraphHistory.TrackEditSurface(this);
            style.flexGrow = 1;
            style.flexDirection = FlexDirection.Column;
            style.backgroundColor = PanelTheme.Background;

            BuildUI();
            ApplyMode();

            // Focus is needed for KeyDownEvent to reach OnKeyDown. The trickle-down handler
            // focuses the panel even when the click lands on a child widget that stops the event
            // later.
            focusable = true;
            RegisterCallback<PointerDownEvent>(_ => Focus(), TrickleDown.TrickleDown);
            // Together with the leave handler, this gates keyboard shortcuts to when the pointer
            // is over this panel, so several focused panels don't all react.
            RegisterCallback<PointerEnterEvent>(_ => pointerIsOver = true);
            RegisterCallback<PointerLeaveEvent>(_ => pointerIsOver = false);
            RegisterCallback<KeyDownEvent>(OnKeyDown);

            // MidiMappingManager経由での操作をウィジェット設定に反映させる
            RegisterCallback<AttachToPanelEvent>(_ => SubscribeMidiMappingEvents());
            RegisterCallback<DetachFromPanelEvent>(_ => UnsubscribeMidiMappingEvents());
        }

        /// <summary>
        /// Builds the fixed children of contentArea. The grid is added first and the hint second,
        /// so widgets added later are drawn above both.
        /// </summary>
        private void BuildUI()
        {
            contentArea = new VisualElement();
            contentArea.style.flexGrow = 1;
            contentArea.style.position = Position.Relative;
            contentArea.style.backgroundColor = PanelTheme.Background;
            // A top-left transform origin makes the freeze scale grow from the corner where widget
            // coordinates start, so positions stay anchored at (0,0).
            contentArea.style.transformOrigin = new TransformOrigin(0, 0);

            // サイズ変化のたびFreeze拡大率を補正
            contentArea.RegisterCallback<GeometryChangedEvent>(_ => UpdateFreezeScale());

            gridBackground = new GridBackground();
            contentArea.Add(gridBackground);

            emptyHint = new Label(Loc.T("Right-click to add widgets"));
            emptyHint.style.position = Position.Absolute;
            // Stretched over the whole content area. Ignoring picking lets clicks pass to
            // contentArea, so right-click still opens the add menu over the hint.
            emptyHint.style.left = emptyHint.style.right = emptyHint.style.top = emptyHint.style.bottom = 0;
            emptyHint.style.unityTextAlign = TextAnchor.MiddleCenter;
            emptyHint.style.fontSize = 13;
            emptyHint.style.color = PanelTheme.TextMuted;
            emptyHint.pickingMode = PickingMode.Ignore;
            contentArea.Add(emptyHint);

            contentArea.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only clicks on the empty background count; clicks on widgets or the popup have
                // other targets and are handled there.
                if (evt.target != contentArea) return;

                // A left click on empty space clears the selection.
                if (evt.button == 0)
                {
                    SelectWidget(null);
                    return;
                }

                // Buttons other than left and right (such as middle) are ignored.
                if (evt.button != 1) return;

                // Stops the right click here so ancestors do not also react to it while the add
                // popup opens.
                evt.StopPropagation();
                SelectWidget(null);
                ShowPanelContextMenu(evt.position);
            });

            Add(contentArea);
        }

        /// <summary>
        /// Turning freeze on records the current size as the design size. Turning it off keeps the
        /// old values, which are overwritten at the next freeze.
        /// </summary>
        private void ToggleLayoutFreeze()
        {
            isLocked = !isLocked;
            if (isLocked) CaptureDesignSize();
            ApplyMode();
        }

        /// <summary>
        /// Pushes the freeze state to every part that depends on it; called after toggling and at
        /// the end of LoadState.
        /// </summary>
        private void ApplyMode()
        {
            gridBackground.style.display = isLocked ? DisplayStyle.None : DisplayStyle.Flex;

            // A running endpoint pick session is cancelled when freezing, since binding edits
            // belong to edit mode.
            if (isLocked) EndpointPickSession.Cancel();

            foreach (PanelWidget widget in widgets)
            {
                widget.SetEditMode(!isLocked);
            }

            UpdateEmptyHint();
            UpdateFreezeScale();
        }

        /// <summary>
        /// Freeze（Lock）する瞬間のコンテンツサイズをデザイン寸法として記録する
        /// </summary>
        private void CaptureDesignSize()
        {
            // While layout is unresolved (NaN) or collapsed to zero, the previous design size is
            // kept instead of being overwritten with an unusable value.
            float w = contentArea.resolvedStyle.width;
            float h = contentArea.resolvedStyle.height;
            if (float.IsNaN(w) || w <= 0f || float.IsNaN(h) || h <= 0f) return;
            designWidth = w;
            designHeight = h;
        }

        /// <summary>
        /// Freeze ON中、コンテンツをデザイン寸法から現在のビューポートへ縦横比を保って拡縮する。
        /// スケールの起点は左上(0,0)
        /// </summary>
        private void UpdateFreezeScale()
        {
            // Unscaled when not frozen or when no design size was ever captured. Example: design
            // 800x600 and viewport 400x600 give s = min(0.5, 1.0) = 0.5, so the content shows at
            // 400x300 with empty space below and the aspect ratio kept.
            if (!isLocked || designWidth <= 0f || designHeight <= 0f)
            {
                contentArea.style.scale = new Scale(Vector2.one);
                return;
            }

            float w = contentArea.resolvedStyle.width;
            float h = contentArea.resolvedStyle.height;
            // With an unresolved size, the scale applied last is left in place rather than reset.
            if (float.IsNaN(w) || w <= 0f || float.IsNaN(h) || h <= 0f) return;

            float s = Mathf.Min(w / designWidth, h / designHeight);
            contentArea.style.scale = new Scale(new Vector2(s, s));
        }

        private void UpdateEmptyHint()
        {
            // Guard for calls made before BuildUI has created the label.
            if (emptyHint == null) return;

            emptyHint.style.display = widgets.Count == 0 && !isLocked
                ? DisplayStyle.Flex
                : DisplayStyle.None;
        }

        /// <summary>
        /// The popup is added to the topmost ancestor so it overlays the whole UI and is not
        /// clipped by contentArea. The click is converted into contentArea coordinates, the space
        /// widget x/y data uses.
        /// </summary>
        private void ShowPanelContextMenu(Vector2 worldPosition)
        {
            VisualElement root = GetRootVisualElement();
            if (root == null) return;

            Vector2 spawnLocal = contentArea.WorldToLocal(worldPosition);
            root.Add(new WidgetPalettePopup(this, worldPosition, spawnLocal));
        }

        /// <summary>
        /// Builds the per-widget menu. The widget is selected first, so it is raised and
        /// highlighted while the menu is open.
        /// </summary>
        private void ShowWidgetContextMenu(PanelWidget widget, Vector2 worldPosition)
        {
            if (widget == null) return;

            SelectWidget(widget);

            var menu = new GenericDropdownMenu();
            bool isNodeView = widget.Data.widgetType == "NodeView";
            bool isDecoration = PanelWidgetFactory.IsDecoration(widget.Data.widgetType);

            // Decorations have no binding, so the assign, slot, reveal and clear items are omitted
            // for them.
            if (!isDecoration)
            {
                menu.AddItem(PanelWidgetFactory.PrimaryAssignLabel(widget.Data.widgetType), false, () => StartBindPick(widget));
                foreach ((string slotID, string label) in PanelWidgetFactory.ExtraSlots(widget.Data.widgetType))
                {
                    string capturedSlot = slotID;
                    menu.AddItem(label, false, () => StartBindPickForSlot(widget, capturedSlot));
                }
                // Reveal Source needs a resolved module, but Clear Assignment is offered whenever
                // a GUID is stored, so a binding to a missing module can still be cleared.
                if (!string.IsNullOrEmpty(widget.Data.moduleGUID))
                {
                    if (widget.BoundModule != null)
                    {
                        menu.AddItem("Reveal Source", false, () => RevealSource(widget));
                    }
                    menu.AddItem("Clear Assignment", false, () => ClearBinding(widget.Data));
                }
            }
            // NodeViewには外見設定項目を出さない
            if (!isNodeView)
            {
                menu.AddItem("Appearance…", false, () => ShowStyleDialog(widget));
            }
            menu.AddSeparator("");
            // While frozen, duplicate and delete are shown disabled with the reason instead of
            // being hidden.
            if (isLocked)
            {
                menu.AddDisabledItem("Duplicate (layout frozen)", false);
                menu.AddDisabledItem("Delete (layout frozen)", false);
            }
            else
            {
                // A NodeView cannot be duplicated because only one view may exist per node;
                // PasteFromJson enforces the same rule for copy and paste.
                if (isNodeView)
                {
                    menu.AddDisabledItem("Duplicate (one view per node)", false);
                }
                else
                {
                    menu.AddItem("Duplicate", false, () =>
                    {
                        // DuplicateSelected works on selectedWidget, so the widget whose menu was
                        // opened is selected first.
                        SelectWidget(widget);
                        DuplicateSelected();
                    });
                }
                menu.AddItem("Delete", false, () => RemoveWidgetByUser(widget));
            }
            menu.AddSeparator("");
            // Freezing can be toggled from any widget's menu, frozen or not.
            menu.AddItem(isLocked ? "Unfreeze Layout" : "Freeze Layout", false, ToggleLayoutFreeze);

            // A zero-size rect at the click position anchors the dropdown at the pointer.
            menu.DropDown(new Rect(worldPosition, Vector2.zero), contentArea, false);
        }

        /// <summary>
        /// CreateControlUIをオーバーライドしているModuleか
        /// </summary>
        internal static bool ModuleHasControlUI(Module module)
        {
            // GetMethod with only a name searches public members. The returned method's
            // DeclaringType differs from Module only when a subclass declares its own
            // CreateControlUI.
            var method = module.GetType().GetMethod("CreateControlUI");
            return method != null && method.DeclaringType != typeof(Module);
        }

        /// <summary>
        /// Finds the first free cell, scanning rows top to bottom and cells left to right, for the
        /// widget's snapped default size. Rect.Overlaps uses strict comparisons, so a widget may
        /// touch a neighbour's edge. Example: grid 20, content 300 wide, default width 100: maxX =
        /// 200, so x runs 0, 20, … 200 on each row.
        /// </summary>
        private Vector2 NextSpawnPosition(string widgetType)
        {
            // Clamped to at least 1 so a zero or negative grid size cannot make the loops below
            // step by nothing.
            float grid = Mathf.Max(1f, Window.GridSize);
            var defSize = PanelWidgetFactory.DefaultSize(widgetType);
            float snappedW = PanelWidget.SnapSizeToGrid(defSize.x, 1f);
            float snappedH = PanelWidget.SnapSizeToGrid(defSize.y, 1f);
            float availableW = contentArea.resolvedStyle.width;
            // If layout is unresolved or narrower than the widget, a width of 640 is assumed so
            // the scan still has columns to try.
            if (float.IsNaN(availableW) || availableW < snappedW) availableW = 640f;
            float maxX = Mathf.Max(0f, PanelWidget.SnapToGrid(availableW - snappedW));

            // The scan stops after 200 grid rows.
            for (float y = 0f; y <= grid * 200f; y += grid)
            {
                for (float x = 0f; x <= maxX; x += grid)
                {
                    var candidate = new Rect(x, y, snappedW, snappedH);
                    bool occupied = widgets.Any(widget =>
                        candidate.Overlaps(new Rect(
                            widget.Data.x,
                            widget.Data.y,
                            widget.Data.width,
                            widget.Data.height)));
                    if (!occupied) return new Vector2(x, y);
                }
            }

            // If every scanned cell overlaps something, the widget is placed at the left edge, one
            // grid row further down per existing widget.
            return new Vector2(0f, widgets.Count * grid);
        }

        /// <summary>
        /// Adds a widget already bound to the given endpoint at the next free cell. History is
        /// pushed first, so one undo removes it.
        /// </summary>
        public void AddWidget(Module module, ControlEndpoint endpoint, string widgetType)
        {
            PushHistory();
            var data = PanelWidgetFactory.CreateDefaultData(module, endpoint, widgetType, NextSpawnPosition(widgetType));
            CreateWidgetElement(data);
        }

        /// <summary>
        /// このPanel内に指定ModuleのNode Viewが既にあるか
        /// </summary>
        public bool HasNodeView(string moduleGUID)
        {
            // Checks only this panel; FindNodeViewOwner applies the check across all panels.
            return widgets.Any(w => w.Data.widgetType == "NodeView" && w.Data.moduleGUID == moduleGUID);
        }

        /// <summary>
        /// 指定ModuleのNode Viewが既にあるPanel（なければnull）を探す（自身も含む）
        /// </summary>
        public static WidgetPanel FindNodeViewOwner(string moduleGUID)
        {
            // Searches every panel known to the panel manager, this one included. With no manager,
            // null is returned and the one-view rule cannot block anything.
            var pm = EdgeManager.instance?.WidgetPanelManager;
            if (pm == null) return null;
            return pm.widgetPanels.FirstOrDefault(p => p != null && p.HasNodeView(moduleGUID));
        }

        /// <summary>
        /// Adds an unbound widget at the next free cell; used by the selector dialog's palette.
        /// </summary>
        public void AddUnboundWidget(string widgetType)
        {
            PushHistory();
            var data = PanelWidgetFactory.CreateUnboundData(widgetType, NextSpawnPosition(widgetType));
            CreateWidgetElement(data);
        }

        /// <summary>
        /// Adds an unbound widget where the user right-clicked and selects it. CreateWidgetElement
        /// appends to the list, so the last entry is the new widget.
        /// </summary>
        private void AddUnboundWidgetAt(string widgetType, Vector2 localPosition)
        {
            PushHistory();
            var data = PanelWidgetFactory.CreateUnboundData(widgetType, ClampSpawnPosition(widgetType, localPosition));
            CreateWidgetElement(data);
            SelectWidget(widgets.LastOrDefault());
        }

        /// <summary>
        /// Keeps a widget of the default size inside the content area. Example: content 400x300,
        /// size 100x60, grid 20: maxX = 300 and maxY = 240, so a click at (390, 10) yields x = 300
        /// before snapping. With an unresolved size, the limit is the requested coordinate itself,
        /// so only the lower bound of 0 applies.
        /// </summary>
        private Vector2 ClampSpawnPosition(string widgetType, Vector2 localPosition)
        {
            var size = PanelWidgetFactory.DefaultSize(widgetType);
            float snappedW = PanelWidget.SnapSizeToGrid(size.x, 1f);
            float snappedH = PanelWidget.SnapSizeToGrid(size.y, 1f);
            float w = contentArea.resolvedStyle.width;
            float h = contentArea.resolvedStyle.height;
            float maxX = float.IsNaN(w) ? localPosition.x : Mathf.Max(0f, w - snappedW);
            float maxY = float.IsNaN(h) ? localPosition.y : Mathf.Max(0f, h - snappedH);
            float grid = Mathf.Max(1f, Window.GridSize);
            // Flooring the limits to whole grid steps keeps the largest allowed position itself on
            // the grid.
            maxX = Mathf.Floor(maxX / grid) * grid;
            maxY = Mathf.Floor(maxY / grid) * grid;

            return new Vector2(
                PanelWidget.SnapToGrid(Mathf.Clamp(localPosition.x, 0f, maxX)),
                PanelWidget.SnapToGrid(Mathf.Clamp(localPosition.y, 0f, maxY)));
        }

        /// <summary>
        /// The only place widget elements are created. The concrete type is chosen from the data:
        /// decorations come from the factory, data without a module GUID becomes a placeholder,
        /// NodeView data becomes a node view of its module, and other data resolves its endpoint by
        /// id. A module or endpoint that cannot be found gives a placeholder marked missing. No
        /// history is pushed here; callers do that.
        /// </summary>
        private void CreateWidgetElement(PanelWidgetData data)
        {
            PanelWidget widget;

            if (PanelWidgetFactory.IsDecoration(data.widgetType))
            {
                widget = PanelWidgetFactory.CreateDecoration(data);
                // If the factory returns no decoration, nothing is added or wired.
                if (widget == null) return;
            }
            else if (string.IsNullOrEmpty(data.moduleGUID))
            {
                widget = new PlaceholderWidget(data, null);
            }
            else if (data.widgetType == "NodeView")
            {
                var module = FindModuleByGUID(data.moduleGUID);
                widget = module != null
                    ? (PanelWidget)new NodeViewWidget(data, module)
                    : new PlaceholderWidget(data, null, isMissing: true);
            }
            else
            {
                var module = FindModuleByGUID(data.moduleGUID);
                // If the module is missing, the conditional access yields a null endpoint, so the
                // missing-placeholder branch also covers a missing module.
                var endpoint = module?.GetControlEndpoints().FirstOrDefault(e => e.Id == data.endpointID);
                if (endpoint == null)
                {
                    widget = new PlaceholderWidget(data, module, isMissing: true);
                }
                else
                {
                    widget = PanelWidgetFactory.Create(data, module, endpoint);
                    if (widget == null) return;
                }
            }

            // Routes the widget's requests back to this panel's menu, selection, history and
            // binding logic.
            widget.OnContextMenuRequested += ShowWidgetContextMenu;
            widget.OnSelectRequested += SelectWidget;
            widget.OnLayoutChangeStarted += PushHistory; // ドラッグ/リサイズ開始時にスナップショットを取る
            widget.OnAssignRequested += StartBindPick;
            // The destroy subscriptions here mirror the unsubscriptions in RemoveWidget. Extra
            // bindings are looked up by GUID both times, and slots whose module no longer resolves
            // are skipped.
            if (widget.BoundModule != null)
            {
                widget.BoundModule.OnModuleDestroyed += HandleModuleDestroyed;
            }
            foreach (var slot in data.extraBindings)
            {
                Module extra = FindModuleByGUID(slot.moduleGUID);
                if (extra != null) extra.OnModuleDestroyed += HandleModuleDestroyed;
            }

            // Appended after the grid, the hint and all earlier widgets, so a newly created widget
            // is on top, matching its position at the end of the list.
            contentArea.Add(widget);
            widgets.Add(widget);
            // A widget created while frozen starts in non-edit mode.
            widget.SetEditMode(!isLocked);

            RegisterWidgetMidi(widget);
            UpdateEmptyHint();
        }

        /// <summary>
        /// Rebuilds one widget from its own data object. Layout is written into the data before
        /// RemoveWidget disposes the element. The same data instance is reused, so its id, bindings
        /// and MIDI mappings carry over. The new element is appended, so a refreshed widget ends up
        /// on top and is no longer selected. An unknown id does nothing.
        /// </summary>
        public void RefreshWidget(string widgetID)
        {
            PanelWidget widget = widgets.FirstOrDefault(w => w.Data.widgetID == widgetID);
            if (widget == null) return;

            PanelWidgetData data = widget.Data;
            widget.SyncLayoutToData();
            RemoveWidget(widget);
            CreateWidgetElement(data);
        }

        /// <summary>
        /// ResolveForBinding gives the widget type to use for this endpoint kind, which may differ
        /// from the current type, or null if the widget cannot bind to it. The check runs before
        /// PushHistory, so a rejected binding leaves no undo entry.
        /// </summary>
        public void ApplyBinding(PanelWidgetData data, Module module, ControlEndpoint endpoint)
        {
            string compatible = PanelWidgetFactory.ResolveForBinding(data.widgetType, endpoint.Kind);
            if (compatible == null)
            {
                Debug.LogError($"[WidgetPanel:{PanelID}] '{data.widgetType}' は {endpoint.Kind} にバインドできません");
                return;
            }
            PushHistory();
            // Only a TriggerButton or ValueButton that becomes a Toggle has momentary forced to
            // true; other widgets keep their value.
            if (compatible == "Toggle")
            {
                if (data.widgetType == "TriggerButton" || data.widgetType == "ValueButton")
                {
                    // button系 -> Toggleへ切り替える場合にmomentaryを補完
                    data.momentary = true;
                }
            }
            data.widgetType = compatible;
            // Only the module GUID and endpoint id are stored; CreateWidgetElement resolves them
            // again through FindModuleByGUID during the refresh.
            data.moduleGUID = module.moduleData.guidStr;
            data.endpointID = endpoint.Id;
            RefreshWidget(data.widgetID);
        }

        /// <summary>
        /// Node ViewウィジェットにModule本体をバインドする（1ノードにつき1ビュー）
        /// </summary>
        public void ApplyNodeViewBinding(PanelWidgetData data, Module module)
        {
            string moduleGUID = module.moduleData.guidStr;
            // One node view per module across all panels, this one included; checked before
            // PushHistory so a refusal leaves no history.
            if (FindNodeViewOwner(moduleGUID) != null)
            {
                Debug.LogWarning($"[WidgetPanel] '{module.DisplayTitle}' のNode Viewは既に存在します（1ノードにつき1ビュー）");
                return;
            }
            PushHistory();
            data.moduleGUID = moduleGUID;
            // A node view binds the whole module, so no endpoint id is kept.
            data.endpointID = "";
            RefreshWidget(data.widgetID);
        }

        /// <summary>
        /// Removes the primary binding and all slot bindings. With an empty GUID, the refresh
        /// builds a PlaceholderWidget unless the type is a decoration.
        /// </summary>
        public void ClearBinding(PanelWidgetData data)
        {
            PushHistory();
            data.moduleGUID = "";
            data.endpointID = "";
            data.extraBindings.Clear();
            RefreshWidget(data.widgetID);
        }

        /// <summary>
        /// A slot is checked against the widget's own type, but unlike ApplyBinding the widget type
        /// is never changed. A slot entry is created on first use and updated in place afterwards,
        /// so each slot id appears at most once.
        /// </summary>
        public void ApplySlotBinding(PanelWidgetData data, string slotID, Module module, ControlEndpoint endpoint)
        {
            if (PanelWidgetFactory.ResolveForBinding(data.widgetType, endpoint.Kind) == null)
            {
                Debug.LogError($"[WidgetPanel:{PanelID}] '{data.widgetType}' の {slotID} スロットは {endpoint.Kind} にバインドできません");
                return;
            }
            PushHistory();
            var slot = data.extraBindings.FirstOrDefault(s => s.slotID == slotID);
            if (slot == null)
            {
                slot = new WidgetBindingSlot { slotID = slotID };
                data.extraBindings.Add(slot);
            }
            slot.moduleGUID = module.moduleData.guidStr;
            slot.endpointID = endpoint.Id;
            RefreshWidget(data.widgetID);
        }

        /// <summary>
        /// Opens the selector dialog in bind mode for the given widget data.
        /// </summary>
        public void ShowBindingPicker(PanelWidgetData data)
        {
            VisualElement root = GetRootVisualElement();
            if (root != null)
            {
                root.Add(new WidgetSelectorDialog(this, data));
            }
        }

        /// <summary>
        /// Starts picking an endpoint elsewhere in the UI. The widget shows its armed state until
        /// the session calls the second callback. Only Module providers can be bound; others are
        /// logged and ignored.
        /// </summary>
        private void StartBindPick(PanelWidget widget)
        {
            VisualElement root = GetRootVisualElement();
            if (root == null) return;

            PanelWidgetData data = widget.Data;
            widget.SetBindingArmed(true);
            EndpointPickSession.Start(
                root,
                data.widgetType,
                (provider, endpoint) =>
                {
                    if (provider is Module picked)
                    {
                        // NodeViewはModule本体をバインドする
                        if (data.widgetType == "NodeView")
                        {
                            ApplyNodeViewBinding(data, picked);
                            return;
                        }
                        ApplyBinding(data, picked, endpoint);
                    }
                    else
                    {
                        Debug.LogWarning($"[WidgetPanel] Module以外のProviderへのバインドは未対応です");
                    }
                },
                () => widget.SetBindingArmed(false),
                data.widgetType);
        }

        /// <summary>
        /// Same flow as StartBindPick, but the pick updates one extra slot, and the slot id is
        /// added in upper case to the string passed last.
        /// </summary>
        private void StartBindPickForSlot(PanelWidget widget, string slotID)
        {
            VisualElement root = GetRootVisualElement();
            if (root == null) return;

            PanelWidgetData data = widget.Data;
            widget.SetBindingArmed(true);
            EndpointPickSession.Start(
                root,
                data.widgetType,
                (provider, endpoint) =>
                {
                    if (provider is Module picked)
                    {
                        ApplySlotBinding(data, slotID, picked, endpoint);
                    }
                    else
                    {
                        Debug.LogWarning($"[WidgetPanel] Module以外のProviderへのバインドは未対応です");
                    }
                },
                () => widget.SetBindingArmed(false),
                $"{data.widgetType} {slotID.ToUpper()}");
        }

        /// <summary>
        /// Asks EdgeManager to show the bound module and endpoint. A missing manager is treated as
        /// failure by the ?? false and logged the same way as a refused reveal.
        /// </summary>
        private void RevealSource(PanelWidget widget)
        {
            if (widget?.BoundModule == null)
            {
                Debug.LogWarning($"[WidgetPanel:{PanelID}] Cannot reveal missing assignment '{widget?.Data?.moduleGUID}:{widget?.Data?.endpointID}'.");
                return;
            }

            if (!(EdgeManager.instance?.RevealModule(widget.BoundModule, widget.Data.endpointID) ?? false))
            {
                Debug.LogWarning($"[WidgetPanel:{PanelID}] Could not reveal '{widget.BindingDisplayName}'.");
            }
        }

        /// <summary>
        /// The snapshot is taken before the dialog opens, so the state before any appearance change
        /// is on the undo stack.
        /// </summary>
        private void ShowStyleDialog(PanelWidget widget)
        {
            PushHistory();
            VisualElement root = GetRootVisualElement();
            if (root != null)
            {
                root.Add(new WidgetStyleDialog(this, widget));
            }
        }

        /// <summary>
        /// The only teardown path. It returns at once if the widget is not in the list, so removing
        /// twice has no effect. It unregisters the widget's main MIDI target, drops the selection
        /// if needed, unhooks the destroy handlers set in CreateWidgetElement, then disposes the
        /// widget and detaches it. No history is pushed; RemoveWidgetByUser does that.
        /// </summary>
        private void RemoveWidget(PanelWidget widget)
        {
            if (!widgets.Remove(widget)) return;

            MidiMappingManager.instance?.Unregister($"{MidiTargetPrefix}{widget.Data.widgetID}");
            if (selectedWidget == widget)
            {
                selectedWidget = null;
            }
            if (widget.BoundModule != null)
            {
                widget.BoundModule.OnModuleDestroyed -= HandleModuleDestroyed;
            }
            foreach (var slot in widget.Data.extraBindings)
            {
                Module extra = FindModuleByGUID(slot.moduleGUID);
                if (extra != null) extra.OnModuleDestroyed -= HandleModuleDestroyed;
            }
            widget.Dispose();
            widget.RemoveFromHierarchy();

            UpdateEmptyHint();
        }

        /// <summary>
        /// バインド先Moduleの破棄時、該当ウィジェットを次の更新で再構築する
        /// </summary>
        private void HandleModuleDestroyed(Module module)
        {
            // The primary binding is matched by module reference and slot bindings by GUID.
            // Rebuilding is deferred to a scheduled callback keyed by widget id rather than done
            // inside the destroy event, so a widget that is removed in the meantime is skipped by
            // RefreshWidget's lookup.
            string destroyedGUID = module.moduleData.guidStr;
            foreach (PanelWidget widget in widgets.ToList().Where(w =>
                         w.BoundModule == module ||
                         w.Data.extraBindings.Any(s => s.moduleGUID == destroyedGUID)))
            {
                string widgetID = widget.Data.widgetID;
                schedule.Execute(() => RefreshWidget(widgetID));
            }
        }

        /// <summary>
        /// Iterates over a copy because RemoveWidget changes the list. No history is pushed;
        /// RestoreSnapshot and LoadState rely on that.
        /// </summary>
        internal void ClearWidgets()
        {
            foreach (PanelWidget widget in widgets.ToList())
            {
                RemoveWidget(widget);
            }
        }

        /// <summary>
        /// The widget is raised even when it is already selected, so clicking a selected widget
        /// still brings it to front. Null clears the selection without raising anything.
        /// </summary>
        private void SelectWidget(PanelWidget widget)
        {
            RaiseWidget(widget);
            if (selectedWidget == widget) return;

            selectedWidget?.SetSelected(false);
            selectedWidget = widget;
            selectedWidget?.SetSelected(true);
        }

        /// <summary>
        /// Moves a widget to the top of both the list and the visual tree. It does nothing for
        /// null, for the widget already on top, or for a widget not in this panel.
        /// </summary>
        private void RaiseWidget(PanelWidget widget)
        {
            if (widget == null) return;
            if (widgets.Count > 0 && widgets[widgets.Count - 1] == widget) return;
            if (!widgets.Remove(widget)) return;

            widgets.Add(widget);
            widget.BringToFront();
        }

        /// <summary>
        /// User-initiated delete: snapshot first, then remove, so undo restores the widget.
        /// </summary>
        private void RemoveWidgetByUser(PanelWidget widget)
        {
            PushHistory();
            RemoveWidget(widget);
        }

        /// <summary>
        /// Ctrl and Cmd are treated alike. Ctrl+Shift+Z is tested before plain Ctrl+Z, because the
        /// Ctrl+Z test would also match it. Only handled keys stop propagation; any other key
        /// returns early and keeps travelling.
        /// </summary>
        private void OnKeyDown(KeyDownEvent evt)
        {
            // マウスがパネル上にある間だけショートカットを取る（Freeze中は取らない）
            if (isLocked || !pointerIsOver) return;

            bool ctrl = evt.ctrlKey || evt.commandKey;
            if (ctrl && evt.shiftKey && evt.keyCode == KeyCode.Z)
            {
                Redo();
            }
            else if (ctrl && evt.keyCode == KeyCode.Z)
            {
                Undo();
            }
            else if (ctrl && evt.keyCode == KeyCode.Y)
            {
                Redo();
            }
            else if (ctrl && evt.keyCode == KeyCode.C)
            {
                CopySelected();
            }
            else if (ctrl && evt.keyCode == KeyCode.V)
            {
                Paste();
            }
            else if (ctrl && evt.keyCode == KeyCode.D)
            {
                DuplicateSelected();
            }
            else if (evt.keyCode == KeyCode.Delete && selectedWidget != null)
            {
                RemoveWidgetByUser(selectedWidget);
            }
            else
            {
                return;
            }

            evt.StopPropagation();
        }

        /// <summary>
        /// Layout is written to the data first so the copy carries the current position and size.
        /// The JSON includes bindings and MIDI mappings; PasteFromJson drops the mappings.
        /// </summary>
        private void CopySelected()
        {
            if (selectedWidget == null) return;
            selectedWidget.SyncLayoutToData();
            widgetClipboard = JsonUtility.ToJson(selectedWidget.Data);
        }

        /// <summary>
        /// Does nothing until something has been copied. The clipboard is not changed by pasting,
        /// so repeated pastes come from the same source data.
        /// </summary>
        private void Paste()
        {
            if (string.IsNullOrEmpty(widgetClipboard)) return;
            PasteFromJson(widgetClipboard);
        }

        /// <summary>
        /// Goes through the same paste path but does not touch the shared clipboard.
        /// </summary>
        private void DuplicateSelected()
        {
            if (selectedWidget == null) return;
            selectedWidget.SyncLayoutToData();
            PasteFromJson(JsonUtility.ToJson(selectedWidget.Data));
        }

        /// <summary>
        /// Creates a new widget from serialized data. It gets a new id and is offset by 16 px on
        /// each axis: a copy at (40, 60) lands at (56, 76). Pasting the same clipboard again lands
        /// at (56, 76) again. MIDI mappings are emptied because MIDI targets are keyed by widget
        /// id; slot bindings are kept. The new widget is selected.
        /// </summary>
        private void PasteFromJson(string json)
        {
            var data = JsonUtility.FromJson<PanelWidgetData>(json);
            if (data.widgetType == "NodeView" && FindNodeViewOwner(data.moduleGUID) != null)
            {
                Debug.LogWarning("[WidgetPanel] このノードのNode Viewは既に存在します（1ノードにつき1ビュー）");
                return;
            }
            PushHistory();
            data.widgetID = Guid.NewGuid().ToString("N");
            data.x += 16f;
            data.y += 16f;
            data.midiMappings = new List<MidiMapping>();
            data.subMidiMappings = new List<WidgetSubMidiMappings>();
            CreateWidgetElement(data);
            SelectWidget(widgets[widgets.Count - 1]);
        }

        /// <summary>
        /// 編集（追加・移動・サイズ変更・削除・フィールド編集）前にこれを呼んで現在状態を保存する（ドラッグ開始時にも使われる）
        /// </summary>
        public void PushHistory()
        {
            // Each snapshot is serialized JSON, so later changes to live widget data do not alter
            // it.
            undoStack.Add(CaptureSnapshot());
            if (undoStack.Count > MaxHistory) undoStack.RemoveAt(0);
            // Any new edit makes the redo history invalid.
            redoStack.Clear();
        }

        private List<string> CaptureSnapshot()
        {
            // ドラッグ中の値はまだDataに反映されていないので保存前に吸い上げる
            foreach (PanelWidget widget in widgets)
            {
                widget.SyncLayoutToData();
            }
            // Taken in list order, so restoring also restores the stacking order.
            return widgets.Select(w => JsonUtility.ToJson(w.Data)).ToList();
        }

        /// <summary>
        /// Throws away every current widget element and rebuilds from JSON into new data objects.
        /// The selection is lost, MIDI targets are registered again through CreateWidgetElement,
        /// and no history is pushed.
        /// </summary>
        private void RestoreSnapshot(List<string> snapshot)
        {
            ClearWidgets();
            foreach (string json in snapshot)
            {
                CreateWidgetElement(JsonUtility.FromJson<PanelWidgetData>(json));
            }
        }

        /// <summary>
        /// Saves the current state to redo before restoring the newest undo snapshot; with an empty
        /// undo stack nothing happens.
        /// </summary>
        private void Undo()
        {
            if (undoStack.Count == 0) return;
            redoStack.Add(CaptureSnapshot());
            var snapshot = undoStack[undoStack.Count - 1];
            undoStack.RemoveAt(undoStack.Count - 1);
            RestoreSnapshot(snapshot);
        }

        /// <summary>
        /// Mirrors Undo. The current state is added to the undo stack directly instead of through
        /// PushHistory, so the remaining redo entries survive.
        /// </summary>
        private void Redo()
        {
            if (redoStack.Count == 0) return;
            undoStack.Add(CaptureSnapshot());
            var snapshot = redoStack[redoStack.Count - 1];
            redoStack.RemoveAt(redoStack.Count - 1);
            RestoreSnapshot(snapshot);
        }

        /// <summary>
        /// Builds "widget:{id}", the same string RemoveWidget unregisters.
        /// </summary>
        private static string MidiTargetId(PanelWidgetData data)
        {
            return MidiTargetPrefix + data.widgetID;
        }

        /// <summary>
        /// ResolveMappingList splits at the first ':' after the prefix, so a sub-id may contain ':'
        /// but a widget id must not.
        /// </summary>
        internal static string MidiSubTargetId(PanelWidgetData data, string subID)
        {
            return MidiTargetPrefix + data.widgetID + ":" + subID;
        }

        /// <summary>
        /// Skipped when no manager exists or the widget does not take MIDI. The getter closes over
        /// this data object and returns its current mapping list, or a fresh empty one if it is
        /// null. Stored mappings are then added again, one per entry, so saved assignments come
        /// back after a load or refresh.
        /// </summary>
        private void RegisterWidgetMidi(PanelWidget widget)
        {
            MidiMappingManager manager = MidiMappingManager.instance;
            if (manager == null || !widget.AcceptsMidi) return;

            PanelWidgetData data = widget.Data;
            string targetId = MidiTargetId(data);
            manager.Register(
                targetId,
                widget.ApplyMidiValue,
                widget,
                () => data.midiMappings ?? new List<MidiMapping>());

            foreach (MidiMapping mapping in data.midiMappings ?? new List<MidiMapping>())
            {
                manager.AddMapping(targetId, mapping);
            }
        }

        // MidiMappingManager経由のMIDI操作をウィジェット永続データへ反映させる
        private void SubscribeMidiMappingEvents()
        {
            MidiMappingManager manager = MidiMappingManager.instance;
            if (manager == null) return;
            manager.OnMappingCreated += OnMidiMappingCreated;
            manager.OnMappingDeleted += OnMidiMappingDeleted;
        }

        private void UnsubscribeMidiMappingEvents()
        {
            MidiMappingManager manager = MidiMappingManager.instance;
            if (manager == null) return;
            manager.OnMappingCreated -= OnMidiMappingCreated;
            manager.OnMappingDeleted -= OnMidiMappingDeleted;
        }

        /// <summary>
        /// Each panel gets events for every target. ResolveMappingList returns null for ids that
        /// are not widgets of this panel, so each panel records only its own. A mapping is added
        /// only if no stored mapping has the same signal key.
        /// </summary>
        private void OnMidiMappingCreated(string targetId, MidiMapping mapping)
        {
            List<MidiMapping> list = ResolveMappingList(targetId, createIfMissing: true);
            if (list == null) return;
            string key = MidiMappingManager.GetSignalKey(mapping);
            if (list.All(m => MidiMappingManager.GetSignalKey(m) != key)) list.Add(mapping);
        }

        /// <summary>
        /// Removes every stored mapping with the same signal key. It never creates a missing
        /// sub-entry.
        /// </summary>
        private void OnMidiMappingDeleted(string targetId, MidiMapping mapping)
        {
            List<MidiMapping> list = ResolveMappingList(targetId, createIfMissing: false);
            if (list == null) return;
            string key = MidiMappingManager.GetSignalKey(mapping);
            list.RemoveAll(m => MidiMappingManager.GetSignalKey(m) == key);
        }

        /// <summary>
        /// widget:{widgetID} または widget:{widgetID}:{subID} 形式のtargetIdから
        /// 永続化先のMidiMapping一覧（ウィジェット本体 or 入れ子サブウィジェット）を解決する
        /// </summary>
        private List<MidiMapping> ResolveMappingList(string targetId, bool createIfMissing)
        {
            // Example: "widget:abc:knob1" gives rest "abc:knob1", sep 3, widget id "abc" and
            // sub-id "knob1". "widget:abc" gives no sub-id and resolves to the widget's own list,
            // as does an empty sub-id after a trailing ':'.
            if (!targetId.StartsWith(MidiTargetPrefix)) return null;
            string rest = targetId.Substring(MidiTargetPrefix.Length);
            int sep = rest.IndexOf(':');
            string widgetID = sep < 0 ? rest : rest.Substring(0, sep);
            string subID = sep < 0 ? null : rest.Substring(sep + 1);

            PanelWidgetData target = widgets.FirstOrDefault(w => w.Data.widgetID == widgetID)?.Data;
            if (target == null) return null;
            if (string.IsNullOrEmpty(subID)) return target.midiMappings;

            WidgetSubMidiMappings sub = target.subMidiMappings.FirstOrDefault(s => s.subID == subID);
            if (sub == null && createIfMissing)
            {
                sub = new WidgetSubMidiMappings { subID = subID };
                target.subMidiMappings.Add(sub);
            }
            // Without a matching sub-entry and with creation off, the result is null and the
            // caller does nothing.
            return sub?.mappings;
        }

        /// <summary>
        /// ウィジェットパネル全体をシリアライズ
        /// </summary>
        public WidgetPanelData SerializeState()
        {
            // windowData comes from the nearest enclosing Window and is null when the panel is not
            // inside one.
            var data = new WidgetPanelData
            {
                panelID = PanelID,
                windowData = GetWindow()?.GetWindowData(),
                isLocked = isLocked,
                designWidth = designWidth,
                designHeight = designHeight,
            };
            // Layout is written into each data object first. The live widgets' data instances are
            // added as they are, in stacking order.
            foreach (PanelWidget widget in widgets)
            {
                widget.SyncLayoutToData();
                data.widgets.Add(widget.Data);
            }
            return data;
        }

        /// <summary>
        /// シリアライズされたデータからパネルを復元（各Widgetは対象Module／Endpointで再バインドし、失敗時はPlaceholderWidgetへフォールバック）
        /// </summary>
        public void LoadState(WidgetPanelData data)
        {
            // A null argument is ignored. The freeze flag and design size are set before widgets
            // are created, so each widget gets the right edit mode in CreateWidgetElement.
            // ApplyMode then updates the grid, the hint and the scale. No history is pushed.
            if (data == null) return;

            ClearWidgets();
            isLocked = data.isLocked;
            designWidth = data.designWidth;
            designHeight = data.designHeight;

            Window window = GetWindow();
            // Window data is applied only if the panel already sits inside a Window.
            window?.SetWindowData(data.windowData);

            foreach (PanelWidgetData widgetData in data.widgets)
            {
                CreateWidgetElement(widgetData);
            }

            ApplyMode();
        }

        /// <summary>
        /// Searches every project's modules in order and returns the first module whose GUID
        /// matches. Null entries are skipped, and with no project manager the result is null.
        /// </summary>
        internal static Module FindModuleByGUID(string guid)
        {
            NodeProjectManager pm = EdgeManager.instance?.ProjectManager;
            if (pm == null) return null;

            foreach (NodeProject proj in pm.Projects)
            {
                var module = proj.modules.FirstOrDefault(m => m != null && m.moduleData.guidStr == guid);
                if (module != null) return module;
            }
            return null;
        }

        private Window GetWindow()
        {
            // Walks up to the nearest ancestor Window; null if there is none.
            VisualElement parent = this.parent;
            while (parent != null)
            {
                if (parent is Window w) return w;
                parent = parent.parent;
            }
            return null;
        }

        // Panelのrootまで登る（右クリックメニュー・セレクタの追加先）
        private VisualElement GetRootVisualElement()
        {
            // Returns the topmost ancestor, or null while the panel is detached. Popups and
            // dialogs are added there so they cover the whole UI.
            VisualElement current = parent;
            while (current != null && current.parent != null)
            {
                current = current.parent;
            }
            return current;
        }

        /// <summary>
        /// Opens the selector dialog in add mode, starting on the palette.
        /// </summary>
        private void ShowWidgetSelector()
        {
            VisualElement root = GetRootVisualElement();
            if (root != null)
            {
                root.Add(new WidgetSelectorDialog(this));
            }
        }

        /// <summary>
        /// 右クリックした位置に出すウィジェット追加メニュー（カテゴリはフライアウトで開く）
        /// </summary>
        private sealed class WidgetPalettePopup : VisualElement
        {
            /// <summary>
            /// Fixed widths for the main column and the category flyout, and the gap between them.
            /// </summary>
            private const float MenuWidth = 150f;
            private const float FlyoutWidth = 200f;
            private const float FlyoutGap = 3f;

            private readonly WidgetPanel panel;
            /// <summary>
            /// Position in contentArea coordinates captured at the right-click; all items in this
            /// popup add their widget there.
            /// </summary>
            private readonly Vector2 spawnLocalPosition;
            private readonly VisualElement menuContainer;
            private VisualElement flyout;
            /// <summary>
            /// Category of the open flyout, or null. Hovering the same category again does not
            /// rebuild it.
            /// </summary>
            private string flyoutCategory;

            public WidgetPalettePopup(WidgetPanel targetPanel, Vector2 worldPosition, Vector2 spawnLocal)
            {
                panel = targetPanel;
                spawnLocalPosition = spawnLocal;

                // The popup itself is a transparent full-size layer. A press whose target is that
                // layer, outside both columns, closes the popup.
                style.position = Position.Absolute;
                style.left = style.right = style.top = style.bottom = 0;
                focusable = true;

                RegisterCallback<PointerDownEvent>(evt =>
                {
                    if (evt.target == this) Close();
                }, TrickleDown.TrickleDown);

                // Escape closes the popup; this works because the popup takes focus when attached.
                RegisterCallback<KeyDownEvent>(evt =>
                {
                    if (evt.keyCode != KeyCode.Escape) return;
                    evt.StopPropagation();
                    Close();
                });

                RegisterCallback<AttachToPanelEvent>(_ => Focus());

                menuContainer = CreateColumn(MenuWidth);
                Add(menuContainer);

                BuildMenu();

                // 高さは中身の行数で決まるので、描画後に画面内へ収めて置く
                menuContainer.RegisterCallback<GeometryChangedEvent>(_ =>
                {
                    // Example: root 800 wide, menu 150 wide, click at x = 700: left = clamp(700,
                    // 0, 650) = 650, so the menu stays on screen.
                    Vector2 local = WorldToLocal(worldPosition);
                    menuContainer.style.left = Mathf.Clamp(local.x, 0f, Mathf.Max(0f, resolvedStyle.width - menuContainer.resolvedStyle.width));
                    menuContainer.style.top = Mathf.Clamp(local.y, 0f, Mathf.Max(0f, resolvedStyle.height - menuContainer.resolvedStyle.height));
                });
            }

            private void BuildMenu()
            {
                // While frozen, only a greyed, inactive "Add Widget" row and an unfreeze action
                // are offered.
                if (panel.isLocked)
                {
                    AddActionRow("Add Widget (layout frozen)", null);
                    AddSeparator();
                    AddActionRow("Unfreeze Layout", () => panel.ToggleLayoutFreeze());
                    return;
                }

                // Categories appear once each, in palette order; palette items without a category
                // follow as direct rows.
                foreach (string category in PanelWidgetFactory.Palette
                    .Select(item => item.Category).Where(c => !string.IsNullOrEmpty(c)).Distinct())
                {
                    AddCategoryRow(category);
                }

                // Palette entries are four-part tuples; only the type and label are used for
                // direct rows.
                foreach ((string widgetType, string label, _, _) in PanelWidgetFactory.Palette
                    .Where(i => string.IsNullOrEmpty(i.Category)))
                {
                    string capturedType = widgetType;
                    AddActionRow(label, () => panel.AddUnboundWidgetAt(capturedType, spawnLocalPosition));
                }

                AddSeparator();
                AddActionRow("Browse all…", () => panel.ShowWidgetSelector());
                AddSeparator();
                AddActionRow("Freeze Layout", () => panel.ToggleLayoutFreeze());
            }

            /// <summary>
            /// A category row opens its flyout on hover or on press.
            /// </summary>
            private void AddCategoryRow(string category)
            {
                VisualElement row = CreateRow(menuContainer, category, interactive: true);
                row.style.justifyContent = Justify.SpaceBetween;

                var arrow = new Label("▸");
                arrow.style.fontSize = 10;
                arrow.style.color = PanelTheme.TextMuted;
                arrow.pickingMode = PickingMode.Ignore;
                row.Add(arrow);

                // ホバー／クリックでフライアウトを開く
                row.RegisterCallback<MouseEnterEvent>(_ => ShowFlyout(category, row));
                row.RegisterCallback<PointerDownEvent>(evt =>
                {
                    // Stops the press here; the flyout stays open until another row is hovered or
                    // the popup closes.
                    evt.StopPropagation();
                    ShowFlyout(category, row);
                });
            }

            /// <summary>
            /// A null action gives a greyed row with no handlers. Hovering an active row closes any
            /// flyout. Only the left button triggers it, and the action runs before the popup
            /// closes.
            /// </summary>
            private void AddActionRow(string text, Action onClick)
            {
                VisualElement row = CreateRow(menuContainer, text, interactive: onClick != null);
                if (onClick == null) return;

                row.RegisterCallback<MouseEnterEvent>(_ => HideFlyout());
                row.RegisterCallback<PointerDownEvent>(evt =>
                {
                    if (evt.button != 0) return;
                    evt.StopPropagation();
                    onClick();
                    Close();
                });
            }

            /// <summary>
            /// Replaces any open flyout with one listing the palette items of the given category;
            /// each left-click adds that widget at the spawn position and closes the popup.
            /// </summary>
            private void ShowFlyout(string category, VisualElement anchorRow)
            {
                if (flyoutCategory == category) return;

                HideFlyout();
                flyoutCategory = category;
                flyout = CreateColumn(FlyoutWidth);

                foreach ((string widgetType, string label, string hint, _) in PanelWidgetFactory.Palette
                    .Where(i => i.Category == category))
                {
                    string capturedType = widgetType;
                    VisualElement row = CreateRow(flyout, label, interactive: true);
                    row.style.justifyContent = Justify.SpaceBetween;

                    var hintLabel = new Label(hint);
                    hintLabel.style.fontSize = 9;
                    hintLabel.style.color = PanelTheme.TextMuted;
                    hintLabel.style.marginLeft = 8;
                    hintLabel.pickingMode = PickingMode.Ignore;
                    row.Add(hintLabel);

                    row.RegisterCallback<PointerDownEvent>(evt =>
                    {
                        if (evt.button != 0) return;
                        evt.StopPropagation();
                        panel.AddUnboundWidgetAt(capturedType, spawnLocalPosition);
                        Close();
                    });
                }

                Add(flyout);

                flyout.RegisterCallback<GeometryChangedEvent>(_ =>
                {
                    // The flyout opens to the right of the menu and flips to the left if it would
                    // overflow. Example: menu left 650, width 150, flyout 200, root 800: x = 803
                    // overflows (1003 > 800), so x = max(0, 650 - 200 - 3) = 447. Vertically it
                    // aligns with the anchor row, clamped to the root.
                    float x = menuContainer.resolvedStyle.left + menuContainer.resolvedStyle.width + FlyoutGap;
                    if (x + flyout.resolvedStyle.width > resolvedStyle.width)
                    {
                        x = Mathf.Max(0f, menuContainer.resolvedStyle.left - flyout.resolvedStyle.width - FlyoutGap);
                    }
                    float y = WorldToLocal(anchorRow.worldBound.position).y;
                    flyout.style.left = x;
                    flyout.style.top = Mathf.Clamp(y, 0f, Mathf.Max(0f, resolvedStyle.height - flyout.resolvedStyle.height));
                });
            }

            /// <summary>
            /// Removes the flyout and clears the category, so the next ShowFlyout for any category
            /// builds a new one.
            /// </summary>
            private void HideFlyout()
            {
                flyout?.RemoveFromHierarchy();
                flyout = null;
                flyoutCategory = null;
            }

            /// <summary>
            /// Creates an absolutely positioned column; callers set its left and top once its size
            /// is known.
            /// </summary>
            private static VisualElement CreateColumn(float width)
            {
                var container = new VisualElement();
                container.style.position = Position.Absolute;
                container.style.width = width;
                container.style.backgroundColor = PanelTheme.Surface;
                container.style.borderTopWidth = container.style.borderBottomWidth =
                    container.style.borderLeftWidth = container.style.borderRightWidth = 1;
                container.style.borderTopColor = container.style.borderBottomColor =
                    container.style.borderLeftColor = container.style.borderRightColor = PanelTheme.Border;
                container.style.borderTopLeftRadius = container.style.borderTopRightRadius =
                    container.style.borderBottomLeftRadius = container.style.borderBottomRightRadius = 6;
                container.style.paddingTop = container.style.paddingBottom = 4;
                return container;
            }

            /// <summary>
            /// Non-interactive rows get muted text and no hover highlight.
            /// </summary>
            private static VisualElement CreateRow(VisualElement container, string text, bool interactive)
            {
                var row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = Align.Center;
                row.style.paddingTop = row.style.paddingBottom = 5;
                row.style.paddingLeft = row.style.paddingRight = 10;

                var label = new Label(text);
                label.style.fontSize = 12;
                label.style.color = interactive ? PanelTheme.TextPrimary : PanelTheme.TextMuted;
                label.pickingMode = PickingMode.Ignore;
                row.Add(label);

                if (interactive)
                {
                    row.RegisterCallback<MouseEnterEvent>(_ => row.style.backgroundColor = PanelTheme.SurfaceLight);
                    row.RegisterCallback<MouseLeaveEvent>(_ => row.style.backgroundColor = Color.clear);
                }

                container.Add(row);
                return row;
            }

            private void AddSeparator()
            {
                var line = new VisualElement();
                line.style.height = 1;
                line.style.marginTop = line.style.marginBottom = 4;
                line.style.backgroundColor = PanelTheme.Border;
                menuContainer.Add(line);
            }

            /// <summary>
            /// Removing the popup also removes its flyout, which is a child of it.
            /// </summary>
            private void Close()
            {
                RemoveFromHierarchy();
            }
        }

        // 編集中に表示するグリッド線
        private sealed class GridBackground : VisualElement
        {
            /// <summary>
            /// Ignores picking and fills its parent, so it never takes clicks meant for
            /// contentArea.
            /// </summary>
            public GridBackground()
            {
                pickingMode = PickingMode.Ignore;
                style.position = Position.Absolute;
                style.left = style.right = style.top = style.bottom = 0;
                generateVisualContent += DrawGrid;
            }

            /// <summary>
            /// Draws vertical and horizontal lines every grid step, starting one step in from the
            /// edges, as one path with one stroke. Nothing is drawn before layout resolves. The
            /// stroke is white at 5.5% opacity.
            /// </summary>
            private void DrawGrid(MeshGenerationContext context)
            {
                float grid = Mathf.Max(1f, Window.GridSize);
                float w = resolvedStyle.width;
                float h = resolvedStyle.height;
                if (float.IsNaN(w) || float.IsNaN(h))
                    return;

                Painter2D painter = context.painter2D;
                painter.strokeColor = new Color(1f, 1f, 1f, 0.055f);
                painter.lineWidth = 1f;
                painter.BeginPath();
                for (float x = grid; x < w; x += grid)
                {
                    painter.MoveTo(new Vector2(x, 0f));
                    painter.LineTo(new Vector2(x, h));
                }
                for (float y = grid; y < h; y += grid)
                {
                    painter.MoveTo(new Vector2(0f, y));
                    painter.LineTo(new Vector2(w, y));
                }
                painter.Stroke();
            }
        }

        /// <summary>
        /// Modal dialog with two modes. In bind mode, bindTarget is set and picking an endpoint
        /// binds that widget. In add mode, bindTarget is null and the user adds unbound widgets
        /// from the palette or bound widgets from a node's endpoints.
        /// </summary>
        private class WidgetSelectorDialog : VisualElement
        {
            private readonly WidgetPanel targetPanel;
            private readonly PanelWidgetData bindTarget;
            private readonly Label titleLabel;
            private readonly TextField searchField;
            private readonly ScrollView listView;
            private readonly Button backButton;

            public WidgetSelectorDialog(WidgetPanel panel, PanelWidgetData target) : this(panel, target, isBindMode: true)
            {
            }

            /// <summary>
            /// 未バインドのウィジェット追加用
            /// </summary>
            public WidgetSelectorDialog(WidgetPanel panel) : this(panel, null, isBindMode: false)
            {
            }

            /// <summary>
            /// Dims the whole root and centres a dialog of 90% width (at most 460) and 80% height
            /// (at most 560).
            /// </summary>
            private WidgetSelectorDialog(WidgetPanel panel, PanelWidgetData target, bool isBindMode)
            {
                targetPanel = panel;
                bindTarget = target;

                style.position = Position.Absolute;
                style.left = style.right = style.top = style.bottom = 0;
                style.backgroundColor = PanelTheme.Overlay;
                style.justifyContent = Justify.Center;
                style.alignItems = Align.Center;

                var dialog = new VisualElement();
                dialog.style.width = Length.Percent(90);
                dialog.style.maxWidth = 460;
                dialog.style.height = Length.Percent(80);
                dialog.style.maxHeight = 560;
                dialog.style.backgroundColor = PanelTheme.Surface;
                dialog.style.borderTopLeftRadius = dialog.style.borderTopRightRadius =
                    dialog.style.borderBottomLeftRadius = dialog.style.borderBottomRightRadius = 6;
                dialog.style.flexDirection = FlexDirection.Column;
                dialog.style.overflow = Overflow.Hidden;

                var header = new VisualElement();
                header.style.flexDirection = FlexDirection.Row;
                header.style.alignItems = Align.Center;
                header.style.paddingTop = header.style.paddingBottom = 8;
                header.style.paddingLeft = header.style.paddingRight = 16;
                header.style.backgroundColor = PanelTheme.SurfaceLight;
                header.style.borderBottomWidth = 1;
                header.style.borderBottomColor = PanelTheme.Border;

                // The back button's click handler is replaced by each view, so it always returns
                // one level up from the view being shown.
                backButton = new Button(ShowModuleList);
                backButton.text = "←";
                backButton.style.width = 28;
                backButton.style.height = 24;
                backButton.style.marginRight = 8;
                backButton.style.display = DisplayStyle.None;
                header.Add(backButton);

                titleLabel = new Label("Select Node");
                titleLabel.style.fontSize = 15;
                titleLabel.style.color = PanelTheme.TextPrimary;
                titleLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
                header.Add(titleLabel);

                dialog.Add(header);

                searchField = new TextField();
                searchField.style.height = 28;
                searchField.style.marginTop = searchField.style.marginBottom = 8;
                searchField.style.marginLeft = searchField.style.marginRight = 16;
                PanelTheme.StyleTextInput(searchField);
                // Each change to the search text rebuilds the module list; the other views hide
                // the field.
                searchField.RegisterValueChangedCallback(evt => ShowModuleList());
                dialog.Add(searchField);

                listView = new ScrollView();
                listView.style.flexGrow = 1;
                listView.style.backgroundColor = PanelTheme.Background;
                listView.style.marginLeft = listView.style.marginRight = 12;
                listView.style.marginBottom = 8;
                dialog.Add(listView);

                Add(dialog);

                // Bind mode opens directly on the module list; add mode opens on the palette.
                if (bindTarget != null)
                {
                    ShowModuleList();
                }
                else
                {
                    ShowPalette();
                }

                // A press on the dim overlay, outside the dialog, closes the dialog.
                RegisterCallback<PointerDownEvent>(evt =>
                {
                    if (evt.target == this)
                    {
                        RemoveFromHierarchy();
                    }
                }, TrickleDown.TrickleDown);
            }

            /// <summary>
            /// Add-mode start view. Each palette row adds an unbound widget at the next free cell
            /// and closes the dialog; the final row switches to the module list.
            /// </summary>
            private void ShowPalette()
            {
                backButton.style.display = DisplayStyle.None;
                titleLabel.text = "Add Widget";
                searchField.style.display = DisplayStyle.None;
                listView.Clear();

                foreach ((string widgetType, string label, string hint, _) in PanelWidgetFactory.Palette)
                {
                    string capturedType = widgetType;
                    VisualElement row = CreateRow(label);
                    row.style.justifyContent = Justify.SpaceBetween;
                    var hintLabel = new Label(hint);
                    hintLabel.style.fontSize = 10;
                    hintLabel.style.color = PanelTheme.TextMuted;
                    row.Add(hintLabel);
                    row.RegisterCallback<PointerDownEvent>(_ =>
                    {
                        targetPanel.AddUnboundWidget(capturedType);
                        RemoveFromHierarchy();
                    });
                    listView.Add(row);
                }

                var divider = CreateRow("From Node...");
                divider.style.backgroundColor = PanelTheme.SurfaceLight;
                divider.RegisterCallback<PointerDownEvent>(_ => ShowModuleList());
                listView.Add(divider);
            }

            /// <summary>
            /// The back button is shown only in add mode, where it leads to the palette. Only
            /// modules of the active project are listed, filtered by a lower-cased substring match
            /// on their title. In bind mode a module needs at least one endpoint the widget can
            /// bind to; in add mode any endpoint is enough.
            /// </summary>
            private void ShowModuleList()
            {
                backButton.style.display = bindTarget == null ? DisplayStyle.Flex : DisplayStyle.None;
                backButton.clickable = new Clickable(ShowPalette);
                titleLabel.text = bindTarget != null ? $"Bind: {bindTarget.widgetType}" : "Select Node";
                searchField.style.display = DisplayStyle.Flex;
                listView.Clear();

                NodeProject activeProject = EdgeManager.instance?.GetActiveProject();
                if (activeProject == null) return;

                string filterText = searchField.value?.ToLower() ?? "";

                foreach (Module module in activeProject.modules)
                {
                    if (module == null) continue;
                    if (!string.IsNullOrEmpty(filterText) && !module.DisplayTitle.ToLower().Contains(filterText)) continue;

                    bool hasCompatibleEndpoint = bindTarget != null
                        ? module.GetControlEndpoints().Any(e =>
                            PanelWidgetFactory.ResolveForBinding(bindTarget.widgetType, e.Kind) != null)
                        : module.GetControlEndpoints().Any();
                    if (!hasCompatibleEndpoint) continue;

                    Module captured = module;
                    VisualElement row = CreateRow(module.DisplayTitle);
                    row.RegisterCallback<PointerDownEvent>(_ => ShowEndpointList(captured));
                    listView.Add(row);
                }
            }

            /// <summary>
            /// The search value is hidden but kept, so going back to the module list applies the
            /// same filter again. In bind mode only compatible endpoints are listed and a click
            /// binds and closes. In add mode each endpoint row has one button per available widget
            /// type, and each button adds a widget bound to that endpoint.
            /// </summary>
            private void ShowEndpointList(Module module)
            {
                backButton.style.display = DisplayStyle.Flex;
                backButton.clickable = new Clickable(ShowModuleList);
                titleLabel.text = $"{module.DisplayTitle}";
                searchField.style.display = DisplayStyle.None;
                listView.Clear();

                foreach (ControlEndpoint endpoint in module.GetControlEndpoints())
                {
                    ControlEndpoint capturedEndpoint = endpoint;
                    if (bindTarget != null)
                    {
                        if (PanelWidgetFactory.ResolveForBinding(bindTarget.widgetType, endpoint.Kind) != null)
                        {
                            VisualElement row = CreateRow(
                                $"{endpoint.DisplayName}" +
                                $"  ({endpoint.Kind})");

                            row.RegisterCallback<PointerDownEvent>(_ =>
                            {
                                targetPanel.ApplyBinding(bindTarget, module, capturedEndpoint);
                                RemoveFromHierarchy();
                            });
                            listView.Add(row);
                        }
                    }
                    else
                    {
                        VisualElement row = CreateRow(
                            $"{endpoint.DisplayName}" +
                            $"  ({endpoint.Kind})");
                        row.style.justifyContent = Justify.SpaceBetween;

                        var widgetList = new VisualElement();
                        widgetList.style.flexDirection = FlexDirection.Row;

                        foreach (string widgetType in PanelWidgetFactory.AvailableTypes(endpoint))
                        {
                            string capturedType = widgetType;
                            var btn = new Button(() =>
                            {
                                targetPanel.AddWidget(module, capturedEndpoint, capturedType);
                                RemoveFromHierarchy();
                            });
                            btn.text = widgetType;
                            btn.style.height = 22;
                            btn.style.fontSize = 10;
                            btn.style.marginLeft = 4;
                            btn.style.backgroundColor = PanelTheme.Accent;
                            btn.style.color = PanelTheme.TextPrimary;
                            btn.style.borderLeftWidth = btn.style.borderRightWidth = 0;
                            btn.style.borderTopWidth = btn.style.borderBottomWidth = 0;
                            widgetList.Add(btn);
                        }

                        row.Add(widgetList);
                        listView.Add(row);
                    }
                }
            }

            /// <summary>
            /// Plain list row with a hover highlight; callers attach their own click handling.
            /// </summary>
            private VisualElement CreateRow(string text)
            {
                var row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = Align.Center;
                row.style.paddingTop = row.style.paddingBottom = 8;
                row.style.paddingLeft = row.style.paddingRight = 12;
                row.style.borderBottomWidth = 1;
                row.style.borderBottomColor = PanelTheme.Border;

                row.RegisterCallback<MouseEnterEvent>(_ => row.style.backgroundColor = PanelTheme.SurfaceLight);
                row.RegisterCallback<MouseLeaveEvent>(_ => row.style.backgroundColor = Color.clear);

                var label = new Label(text);
                label.style.fontSize = 13;
                label.style.color = PanelTheme.TextPrimary;
                row.Add(label);

                return row;
            }
        }
    }
}
