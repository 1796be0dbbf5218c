/*
 * Turns zoom reports into project navigation: zooming in far enough enters the Group under the
 * view center, and holding the zoom at its floor climbs to the parent project. The constructor
 * hooks the handler, and all state changes happen inside it. exitOverscroll counts matching low
 * reports and lastZoom holds the previous report for the equality test.
 */
using UnityEngine;
using SymeVex.ModularSystemV2;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Zooms the canvas INTO Groups and back OUT to parent projects. Reaching
    /// <see cref="EnterZoom"/> enters the Group under the viewport center; staying at or
    /// below <see cref="ExitZoom"/> for <see cref="ExitScrollCount"/> consecutive unchanged
    /// zoom reports exits to the parent project. Every entry and exit ends in
    /// ResetTransform.
    /// </summary>
    public class NodeZoomNavigator
    {
        private const float EnterZoom = 2.95f;
        private const float ExitZoom = 0.065f;
        private const int ExitScrollCount = 3;

        private readonly PanZoomManipulator panZoom;
        private readonly NodeProjectManager projectManager;
        /// <summary>
        /// A changed report at or below ExitZoom neither counts nor resets; only a report above
        /// ExitZoom, an entry attempt or an exit resets it.
        /// </summary>
        private int exitOverscroll;
        /// <summary>
        /// Set to -1 again after an exit, so the first report afterwards cannot match a pre-exit
        /// value.
        /// </summary>
        private float lastZoom = -1f;

        public NodeZoomNavigator(PanZoomManipulator panZoom, NodeProjectManager projectManager)
        {
            this.panZoom = panZoom;
            this.projectManager = projectManager;
            panZoom.OnZoomChanged += OnZoomChanged;
        }

        private void OnZoomChanged(float zoom)
        {
            NodeProject project = projectManager.ActiveProject;
            // With no active project the zoom is only recorded, so counting restarts cleanly once
            // a project is active.
            if (project == null)
            {
                lastZoom = zoom;
                return;
            }

            // For example, a report of 3.0 over a group's node enters that group and resets the
            // view; over empty space nothing happens.
            if (zoom >= EnterZoom)
            {
                exitOverscroll = 0;
                Vector2 center = panZoom.GetViewCenter();
                GroupModule group = FindGroupAt(project, center);
                if (group != null)
                {
                    group.EnterGroup();
                    panZoom.ResetTransform();
                }
                lastZoom = zoom;
                return;
            }

            // Trace for a child project, with a previous zoom of 0.1 and reports of 0.05 four
            // times: the first only stores lastZoom, the next three count 1, 2 and 3, and the
            // third count exits. Root projects never count.
            if (zoom <= ExitZoom && Mathf.Approximately(zoom, lastZoom)
                && project.parentProject != null)
            {
                exitOverscroll++;
                if (exitOverscroll >= ExitScrollCount)
                {
                    exitOverscroll = 0;
                    projectManager.SetActiveProject(project.parentProject);
                    panZoom.ResetTransform();
                    lastZoom = -1f;
                    return;
                }
            }
            else if (zoom > ExitZoom)
            {
                exitOverscroll = 0;
            }

            lastZoom = zoom;
        }

        private GroupModule FindGroupAt(NodeProject project, Vector2 point)
        {
            foreach (Module module in project.modules)
            {
                if (module is not GroupModule group || group.GeneratedNode == null)
                    continue;

                Node node = group.GeneratedNode;
                Vector2 position = node.GetPosition();
                float width = node.resolvedStyle.width;
                float height = node.resolvedStyle.height;
                // Nodes that have not been laid out report zero size and are skipped.
                if (width <= 0f || height <= 0f)
                    continue;

                // The edges are inclusive, and overlapping groups resolve to whichever comes first
                // in project.modules.
                if (point.x >= position.x && point.x <= position.x + width
                    && point.y >= position.y && point.y <= position.y + height)
                {
                    return group;
                }
            }
            return null;
        }
    }
}
