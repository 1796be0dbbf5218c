using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Module = SymeVex.ModularSystemV2.Module;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Layout commands of the node editor's top bar. Tidy keeps the user's arrangement and only
    /// snaps nodes to the grid and pushes overlapping ones apart; Arrange lays the graph out from scratch,
    /// from the canvas origin, in columns by signal flow (sources left, each node right of everything
    /// feeding it). Nodes that
    /// opt out (ParticipatesInAutoLayout false, e.g. sticky notes) stay where they are.
    /// </summary>
    public static class NodeAutoLayout
    {
        private const float Grid = 20f;
        private const float ColumnGap = 80f;
        private const float RowGap = 40f;
        private const float DefaultHeight = 120f;

        public static void Tidy(NodeProject project)
        {
            var nodes = Participants(project);
            var placed = new List<Rect>();
            // Top-left first, so earlier nodes keep their place and later ones move down.
            foreach (var module in nodes.OrderBy(m => Position(m).y).ThenBy(m => Position(m).x))
            {
                var size = Size(module.GeneratedNode);
                var pos = new Vector2(Snap(Position(module).x), Snap(Position(module).y));
                var rect = new Rect(pos, size);
                bool moved = true;
                while (moved)
                {
                    moved = false;
                    foreach (var other in placed)
                    {
                        if (!Overlaps(rect, other)) continue;
                        rect.y = Snap(other.yMax + RowGap);
                        moved = true;
                    }
                }
                placed.Add(rect);
                module.GeneratedNode.SetPosition(rect.position);
            }
        }

        public static void Arrange(NodeProject project)
        {
            var nodes = Participants(project);
            if (nodes.Count == 0) return;
            var set = new HashSet<Module>(nodes);
            var upstream = nodes.ToDictionary(m => m, m => new List<Module>());
            foreach (var edge in project.connections)
            {
                var from = Owner(edge?.FromPort);
                var to = Owner(edge?.ToPort);
                if (from != null && to != null && from != to && set.Contains(from) && set.Contains(to)) upstream[to].Add(from);
            }

            // Column = longest chain of upstream nodes; a cycle stops growing after n rounds.
            var column = nodes.ToDictionary(m => m, m => 0);
            for (int round = 0; round < nodes.Count; round++)
            {
                bool changed = false;
                foreach (var m in nodes)
                {
                    int c = upstream[m].Count == 0 ? 0 : upstream[m].Max(u => column[u]) + 1;
                    c = Mathf.Min(c, nodes.Count - 1);
                    if (c != column[m]) { column[m] = c; changed = true; }
                }
                if (!changed) break;
            }

            var origin = Vector2.zero;
            var row = new Dictionary<Module, float>();
            float x = Snap(origin.x);
            foreach (var group in nodes.GroupBy(m => column[m]).OrderBy(g => g.Key))
            {
                // Within a column, nodes follow the average row of what feeds them, then their old height.
                var ordered = group
                    .OrderBy(m => upstream[m].Count == 0 ? Position(m).y : upstream[m].Average(u => row.TryGetValue(u, out var r) ? r : Position(u).y))
                    .ThenBy(m => Position(m).y)
                    .ToList();
                float y = Snap(origin.y);
                float width = 0f;
                foreach (var m in ordered)
                {
                    var size = Size(m.GeneratedNode);
                    m.GeneratedNode.SetPosition(new Vector2(x, y));
                    row[m] = y;
                    y = Snap(y + size.y + RowGap);
                    width = Mathf.Max(width, size.x);
                }
                x = Snap(x + width + ColumnGap);
            }
        }

        private static List<Module> Participants(NodeProject project)
        {
            if (project == null) return new List<Module>();
            return project.modules.Where(m => m != null && m.GeneratedNode != null && m.ParticipatesInAutoLayout).ToList();
        }

        private static Module Owner(Port port) => port?.GetFirstAncestorOfType<Node>()?.Behaviour as Module;

        private static Vector2 Position(Module module) => module.GeneratedNode.GetPosition();

        /// <summary>The laid-out size, or the node's minimum width and a default height before layout.</summary>
        private static Vector2 Size(Node node)
        {
            float w = node.layout.width, h = node.layout.height;
            return new Vector2(float.IsNaN(w) || w <= 0f ? Node.MinWidth : w, float.IsNaN(h) || h <= 0f ? DefaultHeight : h);
        }

        private static bool Overlaps(Rect a, Rect b) => a.xMin < b.xMax && b.xMin < a.xMax && a.yMin < b.yMax && b.yMin < a.yMax;

        private static float Snap(float v) => Mathf.Round(v / Grid) * Grid;
    }
}
