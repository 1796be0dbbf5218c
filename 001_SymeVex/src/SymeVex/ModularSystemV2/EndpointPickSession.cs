/*
 * Runs one interactive pick at a time: the static slot `current` holds the active session, and
 * Start cancels any previous one before building a new one. The constructor lays tinted overlay
 * elements over candidate targets and records each in overlayMap. It also hooks trickle-down
 * pointer and key handlers on root so the user can cancel. A left click on an overlay goes through
 * Finish, which ends the session via Cancel before invoking the pick callback. End removes the
 * mapped overlays, the hint label and the root handlers, then fires onEnded once, guarded by the
 * ended flag.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    // Interactive endpoint assignment. While a session runs, every pick target
    // (a node, an anchored widget or a node body) gets a semi-transparent overlay.
    // Clicking an overlay assigns to that target's endpoint; when a node body offers
    // several endpoints, a menu picks one. Right-click or Esc cancels.
    public sealed class EndpointPickSession
    {
        // Overlay colors for pick targets and the hovered target.
        private static readonly Color HighlightColor = new Color(0.80f, 0.20f, 0.50f, 0.35f);
        /// <summary>
        /// SetHovered swaps an overlay's background between these two colors; the hover alpha of
        /// 0.68 is almost twice the resting 0.35, so the target under the pointer stands out.
        /// </summary>
        private static readonly Color HighlightHoverColor = new Color(0.90f, 0.30f, 0.60f, 0.68f);

        /// <summary>
        /// Null whenever no pick is running; a session is stored here only after Start confirms it
        /// has at least one overlay.
        /// </summary>
        private static EndpointPickSession current;

        // Starts an endpoint-pick session on root (the card hosting the assignment
        // surface). The next click on a highlighted node endpoint invokes onPicked
        // with the chosen provider + endpoint; right-click or Esc calls onEnded.
        public static void Start(
            VisualElement root,
            string widgetType,
            System.Action<IControlEndpointProvider, ControlEndpoint> onPicked,
            System.Action onEnded = null,
            string sourceLabel = null)
        {
            // Ending the previous session first means its onEnded fires before the new session's
            // overlays are built, so two sessions never decorate the surface at once.
            Cancel();
            var session = new EndpointPickSession(root, widgetType, onPicked, onEnded, sourceLabel);
            // An empty map means no target qualified; the session is ended at once, which still
            // runs onEnded and unregisters the root handlers, and it is never stored in current.
            if (session.overlayMap.Count == 0)
            {
                Debug.LogWarning("[EndpointPick] No visible parameter is compatible with '" + widgetType + "'.");
                session.End();
                return;
            }
            current = session;
            // Focusing root keeps key events inside its subtree, where the trickle-down key
            // handler can catch Esc.
            root.Focus();
        }

        // Cancels the active session, if any.
        public static void Cancel()
        {
            // Clearing current before End means that a Start issued from inside onEnded is not
            // cancelled by this same call.
            var session = current;
            current = null;
            session?.End();
        }

        /// <summary>
        /// Keys are the overlays End must remove, and the count decides in Start whether any target
        /// exists. In NodeView mode the endpoint is null; for a body overlay it holds only the
        /// first endpoint, because the menu makes the real choice.
        /// </summary>
        private readonly Dictionary<VisualElement, (IControlEndpointProvider provider, ControlEndpoint endpoint)> overlayMap
            = new Dictionary<VisualElement, (IControlEndpointProvider, ControlEndpoint)>();

        private readonly VisualElement root;
        private readonly System.Action<IControlEndpointProvider, ControlEndpoint> onPicked;
        private readonly System.Action onEnded;
        /// <summary>
        /// Kept as fields so End can unregister the exact delegate instances that were registered.
        /// </summary>
        private readonly EventCallback<PointerDownEvent> rootPointerHandler;
        private readonly EventCallback<KeyDownEvent> rootKeyHandler;
        private Label hintLabel;
        private VisualElement hoveredOverlay;
        /// <summary>
        /// Set by the first End so later calls do nothing and onEnded fires only once.
        /// </summary>
        private bool ended;

        private EndpointPickSession(
            VisualElement root,
            string widgetType,
            System.Action<IControlEndpointProvider, ControlEndpoint> onPicked,
            System.Action onEnded,
            string sourceLabel)
        {
            this.root = root;
            this.onPicked = onPicked;
            this.onEnded = onEnded;
            // The literal "NodeView" switches to whole-node picking, where overlays carry a null
            // endpoint.
            bool nodeView = widgetType == "NodeView";

            if (nodeView)
                BuildNodeOverlays();
            else
                BuildEndpointOverlays(widgetType);

            rootPointerHandler = evt =>
            {
                // Button 1 is the right mouse button. Because the handler is registered
                // trickle-down on root, it runs before the overlays' own handlers, so a right
                // click cancels even over an overlay, while left clicks pass on to the overlays.
                if (evt.button != 1) return;
                evt.StopPropagation();
                Cancel();
            };
            rootKeyHandler = evt =>
            {
                if (evt.keyCode != KeyCode.Escape) return;
                evt.StopPropagation();
                Cancel();
            };
            root.RegisterCallback(rootPointerHandler, TrickleDown.TrickleDown);
            root.RegisterCallback(rootKeyHandler, TrickleDown.TrickleDown);

            // Persistent hint banner at the top of the host card.
            string subject = string.IsNullOrEmpty(sourceLabel) ? widgetType : sourceLabel;
            string hint = nodeView ? "node" : "parameter";
            // Example: with sourceLabel null and widgetType "Slider", the banner reads "Assigning
            // Slider: click a highlighted parameter ...".
            hintLabel = new Label("Assigning " + subject + ": click a highlighted " + hint + "   (Esc / right-click to cancel)");
            hintLabel.style.position = Position.Absolute;
            hintLabel.style.top = 8;
            hintLabel.style.left = Length.Percent(20);
            hintLabel.style.right = Length.Percent(20);
            hintLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            hintLabel.style.paddingTop = hintLabel.style.paddingBottom = 6;
            hintLabel.style.backgroundColor = new Color(0f, 0f, 0f, 0.84f);
            hintLabel.style.color = PanelTheme.TextPrimary;
            hintLabel.style.fontSize = 12;
            // Ignoring picks keeps the banner from swallowing clicks meant for overlays underneath
            // it.
            hintLabel.pickingMode = PickingMode.Ignore;
            root.Add(hintLabel);
            hintLabel.BringToFront();
        }

        // Highlights only the parameters the widget type can bind — those whose
        // widget resolves under the binding rules.
        private void BuildEndpointOverlays(string widgetType)
        {
            // Stores each (provider, endpoint id) pair that received an anchored overlay, so the
            // node-body pass below can skip modules already covered.
            var anchored = new HashSet<(IControlEndpointProvider provider, string endpointId)>();

            // Anchored widgets: highlight their own element.
            foreach (var entry in ControlEndpointAnchors.Live().ToList())
            {
                // Resolves the anchor's endpoint id against the provider's current endpoint list;
                // an anchor whose id matches nothing is skipped.
                ControlEndpoint endpoint = entry.Provider.GetControlEndpoints()
                    .FirstOrDefault(candidate => candidate.Id == entry.EndpointId);
                if (endpoint == null) continue;
                // A null result means this widget type cannot bind that endpoint kind.
                if (PanelWidgetFactory.ResolveForBinding(widgetType, endpoint.Kind) == null) continue;
                anchored.Add((entry.Provider, endpoint.Id));
                AddPickOverlay(entry.Element, entry.Provider, endpoint);
            }

            // Nodes without anchored endpoints: highlight the whole body.
            NodeProjectManager nodeProjectManager = EdgeManager.instance?.ProjectManager;
            // Without a project manager, only the anchored overlays built above exist.
            if (nodeProjectManager == null) return;
            foreach (var nodeProject in nodeProjectManager.Projects)
            {
                foreach (var module in nodeProject.modules)
                {
                    // A generated node whose panel is null is not in a live UI tree, so an overlay
                    // on it would not be seen.
                    if (module == null
                        || module.GeneratedNode == null
                        || module.GeneratedNode.panel == null)
                        continue;
                    var endpoints = module.GetControlEndpoints()
                        .Where(e => PanelWidgetFactory.ResolveForBinding(widgetType, e.Kind) != null)
                        .ToList();
                    if (endpoints.Count == 0) continue;
                    // One anchored compatible endpoint is enough to skip the whole body. Example:
                    // if compatible endpoints A and B exist and only A is anchored, no body
                    // overlay is added, so B cannot be picked in this session.
                    bool anyAnchored = endpoints.Any(e => anchored.Contains((module, e.Id)));
                    if (anyAnchored) continue;
                    AddBodyPickOverlay(module.GeneratedNode, module, endpoints);
                }
            }
        }

        // Covers a whole node body; with several endpoints a click opens a menu
        // to choose one.
        private void AddBodyPickOverlay(VisualElement target, IControlEndpointProvider provider, List<ControlEndpoint> endpoints)
        {
            var overlay = CreateOverlay();
            overlay.RegisterCallback<MouseEnterEvent>(_ => SetHovered(overlay), TrickleDown.NoTrickleDown);
            overlay.RegisterCallback<MouseLeaveEvent>(_ => SetHovered(null), TrickleDown.NoTrickleDown);
            overlay.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only the left button (0) picks; right clicks have already been handled by root's
                // trickle-down handler.
                if (evt.button != 0) return;
                evt.StopPropagation();
                // A single compatible endpoint is picked directly; otherwise each menu item calls
                // Finish with its own endpoint.
                if (endpoints.Count == 1)
                {
                    Finish(provider, endpoints[0]);
                    return;
                }
                var menu = new GenericDropdownMenu();
                foreach (var endpoint in endpoints)
                {
                    var captured = endpoint;
                    menu.AddItem(endpoint.DisplayName, false, () => Finish(provider, captured));
                }
                // Opens at the pointer position; the session stays active until an item calls
                // Finish.
                menu.DropDown(new Rect(evt.position, Vector2.zero), root, false);
            }, TrickleDown.NoTrickleDown);

            target.Add(overlay);
            overlay.BringToFront();
            // Only the first endpoint is recorded here; the click handler uses the captured list,
            // not this map value.
            overlayMap[overlay] = (provider, endpoints[0]);
        }

        // Highlights every visible node that has a control UI and no NodeView yet.
        private void BuildNodeOverlays()
        {
            NodeProjectManager nodeProjectManager = EdgeManager.instance?.ProjectManager;
            if (nodeProjectManager == null) return;

            foreach (var nodeProject in nodeProjectManager.Projects)
            {
                foreach (var module in nodeProject.modules)
                {
                    if (module == null
                        || module.GeneratedNode == null
                        || module.GeneratedNode.panel == null
                        || !WidgetPanel.ModuleHasControlUI(module))
                        continue;

                    // Skip nodes that already have a NodeView owner.
                    if (WidgetPanel.FindNodeViewOwner(module.moduleData.guidStr) != null)
                        continue;

                    // A null endpoint reaches onPicked in this mode, so the callback gets only the
                    // module as provider.
                    AddPickOverlay(module.GeneratedNode, module, null);
                }
            }
        }

        // A transparent overlay covering the target's full layout box, wired to a
        // pick of the given endpoint.
        private void AddPickOverlay(VisualElement target, IControlEndpointProvider provider, ControlEndpoint endpoint)
        {
            var overlay = CreateOverlay();
            overlay.RegisterCallback<MouseEnterEvent>(_ => SetHovered(overlay), TrickleDown.NoTrickleDown);
            overlay.RegisterCallback<MouseLeaveEvent>(_ => SetHovered(null), TrickleDown.NoTrickleDown);
            overlay.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != 0) return;
                evt.StopPropagation();
                Finish(provider, endpoint);
            }, TrickleDown.NoTrickleDown);
            target.Add(overlay);
            overlay.BringToFront();
            overlayMap[overlay] = (provider, endpoint);
        }

        private static VisualElement CreateOverlay()
        {
            var overlay = new VisualElement();
            overlay.style.position = Position.Absolute;
            // Absolute positioning with all four insets at zero stretches the overlay over the
            // target's whole box.
            overlay.style.left = overlay.style.top = overlay.style.right = overlay.style.bottom = 0;
            overlay.style.backgroundColor = HighlightColor;
            overlay.style.borderTopLeftRadius = overlay.style.borderTopRightRadius =
                overlay.style.borderBottomLeftRadius = overlay.style.borderBottomRightRadius = 3;
            // Position picking lets the overlay receive pointer events and intercept clicks that
            // would otherwise reach the target's own controls.
            overlay.pickingMode = PickingMode.Position;
            return overlay;
        }

        private void SetHovered(VisualElement overlay)
        {
            // MouseLeave passes null, which restores the previously hovered overlay to the base
            // color and leaves none highlighted.
            if (hoveredOverlay == overlay) return;
            if (hoveredOverlay != null)
                hoveredOverlay.style.backgroundColor = HighlightColor;
            hoveredOverlay = overlay;
            if (hoveredOverlay != null)
                hoveredOverlay.style.backgroundColor = HighlightHoverColor;
        }

        private void Finish(IControlEndpointProvider provider, ControlEndpoint endpoint)
        {
            // Cancel runs before the callback, so overlays and handlers are gone and onEnded has
            // already fired when onPicked executes. A Start called from onPicked therefore
            // survives.
            var callback = onPicked;
            Cancel();
            callback?.Invoke(provider, endpoint);
        }

        private void End()
        {
            if (ended) return;
            ended = true;
            foreach (var overlay in overlayMap.Keys)
                overlay.RemoveFromHierarchy();
            overlayMap.Clear();
            hintLabel?.RemoveFromHierarchy();
            hintLabel = null;
            root?.UnregisterCallback(rootPointerHandler, TrickleDown.TrickleDown);
            root?.UnregisterCallback(rootKeyHandler, TrickleDown.TrickleDown);
            // Runs after all cleanup, both on cancel and after a successful pick.
            onEnded?.Invoke();
        }
    }
}
