/*
 * Locks the node canvas into a read-only view while the active project belongs to a custom node
 * definition. A floating bar names the definition and offers a button back to its group, and
 * capture-phase handlers on the content area swallow presses, keys and focus aimed inside the node
 * container. Refresh finds the owning group again whenever the project or custom-node state
 * changes, and shows or hides the bar to match. IsReadOnlyTarget reads the active project on each
 * call, so blocking follows the current state without cached flags. Dispose detaches the
 * subscriptions and removes the bar.
 */
using System;
using SymeVex.Localization;
using SymeVex.ModularSystemV2;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>代码视图打开时把画布锁成只读：顶部显示提示栏与「返回分组」按钮，
    /// 在捕获阶段拦截节点容器内的指针、鼠标、键盘与聚焦事件；
    /// 带 <see cref="PassthroughClass"/> 的元素及其子元素放行。</summary>
    internal sealed class CustomNodeViewGuard
    {
        /// <summary>
        /// Elements with this class stay interactive in read-only view, and so does anything
        /// beneath them; IsReadOnlyTarget walks the parent chain from the target up to the node
        /// container looking for it.
        /// </summary>
        public const string PassthroughClass = "view-passthrough";

        /// <summary>
        /// Normal bar background, black at 60% opacity; Flash swaps in BarFlashColor and restores
        /// this colour 450 ms later.
        /// </summary>
        static readonly Color BarColor = new Color(0f, 0f, 0f, 0.6f);
        static readonly Color BarFlashColor = new Color(0.13f, 0.42f, 0.44f, 0.95f);

        readonly EdgeManager edgeManager;
        readonly VisualElement barRow;
        readonly VisualElement bar;
        readonly Label barLabel;
        /// <summary>
        /// Group whose custom node is being viewed, set on every Refresh; null means no read-only
        /// view is open and the bar is hidden.
        /// </summary>
        GroupModule owner;

        public CustomNodeViewGuard(EdgeManager edgeManager)
        {
            this.edgeManager = edgeManager;

            // Full-width row that only centres the bar; ignoring picking lets clicks on the empty
            // parts of the row reach the canvas below.
            barRow = new VisualElement { pickingMode = PickingMode.Ignore };
            barRow.style.position = Position.Absolute;
            barRow.style.left = 0;
            barRow.style.right = 0;
            barRow.style.top = 10;
            barRow.style.alignItems = Align.Center;

            bar = new VisualElement();
            bar.style.flexDirection = FlexDirection.Row;
            bar.style.alignItems = Align.Center;
            bar.style.paddingLeft = 10;
            bar.style.paddingRight = 6;
            bar.style.paddingTop = 4;
            bar.style.paddingBottom = 4;
            bar.style.borderTopLeftRadius = 6;
            bar.style.borderTopRightRadius = 6;
            bar.style.borderBottomLeftRadius = 6;
            bar.style.borderBottomRightRadius = 6;
            bar.style.backgroundColor = BarColor;

            bar.Add(CreateLinkIcon(Color.white));

            barLabel = new Label { pickingMode = PickingMode.Ignore };
            barLabel.style.marginLeft = 6;
            barLabel.style.marginRight = 10;
            barLabel.style.color = Color.white;
            bar.Add(barLabel);

            var backButton = new Button(OnBackToGroupClicked) { text = Loc.T("Back to Group") };
            bar.Add(backButton);

            barRow.Add(bar);

            // Without a content area nothing is attached, so the bar never shows and no input is
            // blocked, although Refresh still runs.
            var contentArea = edgeManager.NodeEditorContentArea;
            if (contentArea != null)
            {
                contentArea.Add(barRow);

                // 捕获阶段拦截，先于节点自身的处理器。
                contentArea.RegisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
                contentArea.RegisterCallback<MouseDownEvent>(OnMouseDown, TrickleDown.TrickleDown);

                // 键盘入口：拦下只读目标上的按键。
                contentArea.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
                // 焦点入口：只读目标获得焦点时随即放弃焦点。
                contentArea.RegisterCallback<FocusInEvent>(OnFocusIn, TrickleDown.TrickleDown);
            }

            if (edgeManager.ProjectManager != null)
            {
                edgeManager.ProjectManager.OnProjectChanged += OnProjectChanged;
            }

            CustomNodeSync.StateChanged += Refresh;
            // Sets the bar's visibility and text for whatever project is already active at
            // construction.
            Refresh();
        }

        /// <summary>
        /// Undoes the constructor's subscriptions; each UnregisterCallback names the same handler
        /// and TrickleDown phase, because a callback is only removed when both match its
        /// registration.
        /// </summary>
        public void Dispose()
        {
            if (edgeManager.ProjectManager != null)
            {
                edgeManager.ProjectManager.OnProjectChanged -= OnProjectChanged;
            }

            CustomNodeSync.StateChanged -= Refresh;

            var contentArea = edgeManager.NodeEditorContentArea;
            if (contentArea != null)
            {
                contentArea.UnregisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
                contentArea.UnregisterCallback<MouseDownEvent>(OnMouseDown, TrickleDown.TrickleDown);
                contentArea.UnregisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
                contentArea.UnregisterCallback<FocusInEvent>(OnFocusIn, TrickleDown.TrickleDown);
            }

            barRow.RemoveFromHierarchy();
        }

        void OnProjectChanged(NodeProject project)
        {
            Refresh();
        }

        void Refresh()
        {
            owner = CustomNodeSync.FindCustomNodeOwner(edgeManager.GetActiveProject());
            // The bar is hidden with display None rather than removed, so it stays in the
            // hierarchy for later refreshes.
            barRow.style.display = owner != null ? DisplayStyle.Flex : DisplayStyle.None;
            if (owner == null)
            {
                return;
            }
            barLabel.text = Loc.T("Viewing \"{0}\" (read-only)", owner.DefinitionName);
            // Keeps the bar drawn above any elements added to the content area after it.
            barRow.BringToFront();
        }

        void OnBackToGroupClicked()
        {
            if (owner != null)
            {
                owner.BackToGroup();
            }
        }

        void Flash()
        {
            bar.style.backgroundColor = BarFlashColor;
            // Each call schedules its own reset with no cancellation, so an earlier flash's reset
            // can end a later flash early.
            bar.schedule.Execute(() => bar.style.backgroundColor = BarColor).StartingIn(450);
        }

        void OnPointerDown(PointerDownEvent evt)
        {
            if (!ShouldBlock(evt.target as VisualElement, evt.button))
            {
                return;
            }
            // Stopping the event during trickle-down keeps the press from reaching the node's own
            // handlers and the other callbacks on this element. Only pointer presses flash the
            // bar, so the matching MouseDownEvent is blocked silently.
            evt.StopImmediatePropagation();
            Flash();
        }

        void OnMouseDown(MouseDownEvent evt)
        {
            if (ShouldBlock(evt.target as VisualElement, evt.button))
            {
                evt.StopImmediatePropagation();
            }
        }

        void OnFocusIn(FocusInEvent evt)
        {
            var target = evt.target as VisualElement;
            if (target == null || !IsReadOnlyTarget(target))
            {
                return;
            }
            // Blur runs through the scheduler, after this focus event has finished dispatching,
            // instead of inside the handler.
            target.schedule.Execute(() => target.Blur());
            Flash();
        }

        void OnKeyDown(KeyDownEvent evt)
        {
            if (evt.target is VisualElement target && IsReadOnlyTarget(target))
            {
                evt.StopImmediatePropagation();
            }
        }

        /// <summary>
        /// Middle-button presses (button 2) and events without an element target are never blocked.
        /// </summary>
        bool ShouldBlock(VisualElement target, int button)
        {
            if (target == null || button == 2)
            {
                return false;
            }
            return IsReadOnlyTarget(target);
        }

        /// <summary>
        /// Returns true only for targets strictly inside the active project's node container, only
        /// while CustomNodeSync reports that project read-only, and only if nothing from the target
        /// up to the container carries PassthroughClass. For example, a click on the container
        /// itself returns false, while a click on an element inside a node returns true unless that
        /// element or an ancestor below the container is marked passthrough.
        /// </summary>
        bool IsReadOnlyTarget(VisualElement target)
        {
            var project = edgeManager.GetActiveProject();
            if (project == null || project.nodeContainer == null)
            {
                return false;
            }
            if (target == project.nodeContainer || !project.nodeContainer.Contains(target))
            {
                return false;
            }
            if (!CustomNodeSync.IsReadOnly(project))
            {
                return false;
            }
            for (var element = target; element != null && element != project.nodeContainer; element = element.parent)
            {
                if (element.ClassListContains(PassthroughClass))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Two 10×8 rounded outlines side by side, the second pulled 4 px left so they overlap;
        /// picking is ignored so presses fall through to the bar.
        /// </summary>
        static VisualElement CreateLinkIcon(Color color)
        {
            var icon = new VisualElement
            {
                pickingMode = PickingMode.Ignore,
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center,
                    flexShrink = 0
                }
            };
            icon.Add(CreateLinkRing(color, 0f));
            icon.Add(CreateLinkRing(color, -4f));
            return icon;
        }

        static VisualElement CreateLinkRing(Color color, float marginLeft)
        {
            return new VisualElement
            {
                pickingMode = PickingMode.Ignore,
                style =
                {
                    width = 10,
                    height = 8,
                    marginLeft = marginLeft,
                    borderLeftWidth = 2,
                    borderRightWidth = 2,
                    borderTopWidth = 2,
                    borderBottomWidth = 2,
                    borderLeftColor = color,
                    borderRightColor = color,
                    borderTopColor = color,
                    borderBottomColor = color,
                    borderTopLeftRadius = 4,
                    borderTopRightRadius = 4,
                    borderBottomLeftRadius = 4,
                    borderBottomRightRadius = 4
                }
            };
        }
    }
}
