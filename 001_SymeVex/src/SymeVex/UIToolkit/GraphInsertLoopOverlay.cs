/*
 * Draws dashed loop curves and labelled ghost lines over a node graph. Two scheduled polls feed
 * it. Every 120 ms, RecomputeStructure rebuilds outerPairs (chain-end node paired with the group's
 * outer FxIn port) and the dive boundary nodes. Every 16 ms, RecomputePositions turns those into
 * overlay-local endpoints in outerLoops and the ghost fields, and requests a repaint only when a
 * value moved. Draw reads only those cached endpoints.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.ModularSystemV2;
namespace SymeVex.UIToolkit
{
    // DaVinci Fusion Layer Fx 風のループ配線 Overlay。親 NodeGraphView の子として置き、
    // Fx 面つきグループの外部 FxOut チェーン末端から外部 FxIn への戻りを曲線で描く。
    //
    // 2系統:
    //   - 外部ループ: FxOut チェーン末端の LayerFx ノード → Group の外部 FxIn ポート
    //   - Dive 中ゴースト: 親から dive した先端グループの Fx boundary にラベル付きの線
    public class GraphInsertLoopOverlay : VisualElement
    {
        private const long StructurePollMs = 120L;
        private const long PositionPollMs = 16L;
        private const float DashLength = 8f;
        private const float GapLength = 6f;
        /// <summary>
        /// Each curve is flattened into 48 straight segments, which is 49 points.
        /// </summary>
        private const int BezierSamples = 48;

        private readonly NodeProject project;

        /// <summary>
        /// Set together by CollectDiveNodes; they are either both null or both non-null.
        /// </summary>
        private Node diveFxInNode;
        private Node diveFxOutNode;
        private readonly Label ghostIn;
        private readonly Label ghostOut;
        /// <summary>
        /// The last drawn ghost endpoints, kept so the position poll can skip restyling and
        /// repainting when nothing moved.
        /// </summary>
        private Vector2 ghostInFrom, ghostInTo;
        private Vector2 ghostOutFrom, ghostOutTo;
        /// <summary>
        /// True while the ghost labels are shown and the four ghost endpoint fields hold current
        /// values.
        /// </summary>
        private bool hasDiveGhosts;
        // 外部ループ配線の対: (チェーン末端 LayerFx Node, Group の外部 FxIn Port)
        private readonly System.Collections.Generic.List<(Node from, Port to)> outerPairs = new System.Collections.Generic.List<(Node, Port)>();
        /// <summary>
        /// Holds one entry per drawable pair, in outerPairs order. Pairs skipped for being detached
        /// take no slot, so indices need not match outerPairs.
        /// </summary>
        private readonly System.Collections.Generic.List<(Vector2 from, Vector2 to)> outerLoops = new System.Collections.Generic.List<(Vector2, Vector2)>();

        public GraphInsertLoopOverlay(NodeProject project)
        {
            this.project = project;
            // Ignoring picking lets pointer events reach the graph underneath. Absolute
            // positioning with zero insets stretches the overlay over its whole parent.
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.left = 0; style.top = 0; style.right = 0; style.bottom = 0;

            ghostIn  = MakeGhostLabel("LayerFx →");
            ghostOut = MakeGhostLabel("→ LayerFx");
            Add(ghostIn); Add(ghostOut);

            // Draw runs on each repaint; the polls request one through MarkDirtyRepaint.
            generateVisualContent += Draw;

            // 構造再計算（低頻度）: 外部ループの対と Dive 先端 boundary の取得
            schedule.Execute(RecomputeStructure).Every(StructurePollMs);
            // 位置再計算（高頻度）: worldBound から座標更新
            schedule.Execute(RecomputePositions).Every(PositionPollMs);
        }

        /// <summary>
        /// Labels start hidden; UpdateDiveGhostPositions switches them on and places them.
        /// </summary>
        private static Label MakeGhostLabel(string text) => new Label(text)
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                position = Position.Absolute,
                color = new StyleColor(LoopColor),
                fontSize = 11,
                display = DisplayStyle.None,
            },
        };

        // 構造再計算（低頻度 StructurePollMs）。
        private void RecomputeStructure()
        {
            // container 非表示時や親がパネルから外れた場合は描画も不要なのでクリア
            if (panel == null || project?.nodeContainer == null || project.nodeContainer.resolvedStyle.display == DisplayStyle.None)
            {
                // Clears only when something remains, so a hidden container does not trigger a
                // repaint on every poll.
                if (outerPairs.Count > 0 || diveFxInNode != null) ClearAll();
                return;
            }
            // Pairs are rebuilt from scratch on each poll, and the dive nodes are overwritten.
            outerPairs.Clear();
            CollectOuterPairs();
            CollectDiveNodes();
        }

        // 描画対象を消去する（container 非表示など）
        private void ClearAll()
        {
            outerPairs.Clear();
            diveFxInNode = null;
            diveFxOutNode = null;
            outerLoops.Clear();
            hasDiveGhosts = false;
            ghostIn.style.display = DisplayStyle.None;
            ghostOut.style.display = DisplayStyle.None;
            MarkDirtyRepaint();
        }

        // 位置更新（高頻度 PositionPollMs）。outerPairs が空で diveFxIn も null なら早期return。
        private void RecomputePositions()
        {
            if (outerPairs.Count == 0 && diveFxInNode == null)
            {
                // Clears once when there are no sources left; later polls find nothing to clear
                // and return immediately.
                if (outerLoops.Count > 0 || hasDiveGhosts) ClearDrawState();
                return;
            }

            bool changed = false;
            // 末端ノードの上辺中央を起点に、FxIn ポートを終点にした曲線を引く。
            int li = 0;
            foreach (var (matrix, fxIn) in outerPairs)
            {
                // A detached node or port is skipped until a later structure poll drops or
                // restores it.
                if (matrix == null || matrix.panel == null || fxIn == null || fxIn.panel == null) continue;
                var wb = matrix.worldBound;
                // The start point is the middle of the node's top edge, converted from world space
                // to this overlay's space.
                Vector2 from = this.WorldToLocal(new Vector2(wb.center.x, wb.yMin));
                Vector2 to = this.WorldToLocal(fxIn.GetWorldCenter());
                // Existing slots are reused; changed is set only when an endpoint actually
                // differs.
                if (li < outerLoops.Count)
                {
                    if (outerLoops[li].from != from || outerLoops[li].to != to)
                    {
                        outerLoops[li] = (from, to); changed = true;
                    }
                }
                else
                {
                    outerLoops.Add((from, to)); changed = true;
                }
                li++;
            }
            // Drops leftover entries when fewer pairs are drawable than on the previous poll.
            if (outerLoops.Count > li) { outerLoops.RemoveRange(li, outerLoops.Count - li); changed = true; }

            if (UpdateDiveGhostPositions()) changed = true;

            if (changed) MarkDirtyRepaint();
        }

        private void ClearDrawState()
        {
            outerLoops.Clear();
            hasDiveGhosts = false;
            ghostIn.style.display = DisplayStyle.None;
            ghostOut.style.display = DisplayStyle.None;
            MarkDirtyRepaint();
        }

        // 外部ループ配線の構築: プロジェクト内の FX面つきグループを集め、
        // その外部 FxOut チェーンの末端LayerFxを、外部 FxIn ポートへ曲線で結ぶ対として登録する。
        private void CollectOuterPairs()
        {
            if (project.modules == null) return;
            foreach (var m in project.modules)
            {
                if (!(m is GroupModule group) || !group.HasFxFace) continue;
                Port outOuter = group.OuterFxOutPort;  // 外部FxOut接続口
                Port inOuter = group.OuterFxInPort;   // 外部FxIn戻し受け取り口
                if (outOuter == null || inOuter == null) continue;
                // Groups whose chain has no LayerFx terminal, or whose terminal has no generated
                // node, get no loop.
                var terminal = FindChainTerminal(outOuter);
                var node = terminal != null ? terminal.GeneratedNode : null;
                if (node != null)
                    outerPairs.Add((node, inOuter));
            }
        }

        // start ポートから出ているチェーン（FxOut→次ブロック.FxIn→その子 FxOut→…）を辿り、
        // 末端の LayerFxModule を返す。
        private static LayerFxModule FindChainTerminal(Port start)
        {
            // visited stops the walk on a cycle: meeting a module a second time returns null.
            var visited = new System.Collections.Generic.HashSet<Module>();
            Port p = start;
            while (p != null)
            {
                // Only the first non-muted connection is followed, so any other branches are
                // ignored.
                var edge = System.Linq.Enumerable.FirstOrDefault(p.Connections, c => c != null && !c.Muted.Value);
                var downstreamModule = edge?.ToPort?.GetFirstAncestorOfType<Node>()?.Behaviour as Module;
                if (downstreamModule == null || !visited.Add(downstreamModule)) return null;
                if (downstreamModule is LayerFxModule layer) return layer; // 末端到達
                // The walk continues from the downstream node's FxOut port. If that port is
                // missing, the loop ends and null is returned.
                p = downstreamModule.GeneratedNode?.FindPort("FxOut", true);
            }
            return null;
        }

        // Dive 先端の FxIn/FxOut boundary ノードを解決する。
        private void CollectDiveNodes()
        {
            var owner = FindOwningFxGroup();
            // Both boundaries come from the same owning group; if there is no owner, both become
            // null.
            diveFxInNode = owner?.FxInBoundary != null ? owner.FxInBoundary.GeneratedNode : null;
            diveFxOutNode = owner?.FxOutBoundary != null ? owner.FxOutBoundary.GeneratedNode : null;
            // 不完全な片側は描画しない（孤線回避）
            if (diveFxInNode == null || diveFxOutNode == null)
            {
                diveFxInNode = null; diveFxOutNode = null;
            }
        }

        // Dive 中ゴーストの座標更新
        //   ghostIn ラベル付近 ──→ 先端 FxIn boundary
        //   先端 FxOut boundary ──→ ghostOut ラベル下
        private bool UpdateDiveGhostPositions()
        {
            // When either boundary is missing or detached, the ghosts are hidden once. The method
            // returns true only when the visible state actually changed.
            if (diveFxInNode == null || diveFxOutNode == null || diveFxInNode.panel == null || diveFxOutNode.panel == null)
            {
                if (!hasDiveGhosts) return false;
                hasDiveGhosts = false;
                ghostIn.style.display = DisplayStyle.None;
                ghostOut.style.display = DisplayStyle.None;
                return true;
            }
            var diveIn = diveFxInNode.worldBound;
            var diveOut = diveFxOutNode.worldBound;
            // dIn is the middle of the FxIn node's left edge; dOut is the middle of the FxOut
            // node's right edge.
            Vector2 dIn = this.WorldToLocal(new Vector2(diveIn.xMin, diveIn.center.y));
            Vector2 dOut = this.WorldToLocal(new Vector2(diveOut.xMax, diveOut.center.y));

            // Example with dIn = (500, 300): the label sits at (360, 292), and its line runs from
            // (450, 308) to (500, 300). With dOut = (700, 300): the label sits at (740, 292), and
            // the line runs from (700, 300) to (740, 308).
            Vector2 labelIn = dIn + new Vector2(-140f, -8f);
            Vector2 labOut = dOut + new Vector2(40f, -8f);
            Vector2 lineInFrom = labelIn + new Vector2(90f, 16f);
            Vector2 lineOutTo = labOut + new Vector2(0f, 16f);
            if (hasDiveGhosts && ghostInFrom == lineInFrom && ghostInTo == dIn
                && ghostOutFrom == dOut && ghostOutTo == lineOutTo) return false;

            ghostIn.style.left = labelIn.x; ghostIn.style.top = labelIn.y;
            ghostIn.style.display = DisplayStyle.Flex;
            ghostOut.style.left = labOut.x; ghostOut.style.top = labOut.y;
            ghostOut.style.display = DisplayStyle.Flex;
            ghostInFrom = lineInFrom; ghostInTo = dIn;
            ghostOutFrom = dOut; ghostOutTo = lineOutTo;
            hasDiveGhosts = true;
            return true;
        }

        // 自分が Dive 中のグループに属するなら、そのグループモジュールを返す
        private GroupModule FindOwningFxGroup()
        {
            // Scans every project and returns the first Fx-faced group whose child project is this
            // overlay's project.
            var npm = EdgeManager.instance?.ProjectManager;
            if (npm?.Projects == null) return null;

            foreach (var p in npm.Projects)
            {
                if (p?.modules != null)
                    foreach (var m in p.modules)
                        if (m is GroupModule g && g.HasFxFace && g.GetChildProject() == project)
                            return g;
            }
            return null;
        }

        private void Draw(MeshGenerationContext ctx)
        {
            // With nothing cached, no painter state is touched.
            if (outerLoops.Count == 0 && !hasDiveGhosts) return;
            var painter = ctx.painter2D;
            painter.strokeColor = LoopColor;
            painter.lineWidth = 2f;

            // 曲線: 末端ノード上辺 → 上に弧を描いて → FxIn port
            foreach (var (p0, p1) in outerLoops)
            {
                // The arc height scales with the span and is clamped. A distance of 100 gives 35,
                // raised to 60; 400 gives 140; 1000 gives 350, capped at 220. Subtracting dy moves
                // a point upward, since y grows downward.
                float dy = Mathf.Clamp(Vector2.Distance(p0, p1) * 0.35f, 60f, 220f);
                // c1: 起点から真上へ上がった点、c2: 終点の左上
                var c1 = p0 + new Vector2(0, -dy);
                var c2 = p1 + new Vector2(-40f, -dy);
                DrawDashedBezier(painter, p0, c1, c2, p1);
            }
            // ゴースト線
            if (hasDiveGhosts)
            {
                DrawDashedLine(painter, ghostInFrom, ghostInTo);
                DrawDashedLine(painter, ghostOutFrom, ghostOutTo);
            }
        }

        // p0 と p1 の間の3次ベジェを、点列に展開してダッシュ線で描く
        private static void DrawDashedBezier(Painter2D painter, Vector2 p0, Vector2 c1, Vector2 c2, Vector2 p1)
        {
            // Sampling from t = 0 to t = 1 inclusive makes the polyline start exactly at p0 and
            // end exactly at p1.
            var pts = new Vector2[BezierSamples + 1];
            for (int i = 0; i <= BezierSamples; i++)
                pts[i] = CubicBezier(p0, c1, c2, p1, i / (float)BezierSamples);
            DrawDashedPolyline(painter, pts);
        }

        // 単純な直線をダッシュで描く（ゴースト配線用）
        private static void DrawDashedLine(Painter2D painter, Vector2 from, Vector2 to) =>
            DrawDashedPolyline(painter, new[] { from, to });

        // 折れ線をダッシュパターンで描く（dash=8px, gap=6px）。dash/gap は累積式で、線セグメント終端でも保たれる。
        private static void DrawDashedPolyline(Painter2D painter, IReadOnlyList<Vector2> points)
        {
            // drawn says whether the current stretch is a dash or a gap, and remaining is the
            // length left in that stretch. Both carry across points, so the pattern stays
            // continuous along the whole polyline. Callers pass at least two points.
            bool drawn = true;
            float remaining = DashLength;
            Vector2 cur = points[0];
            painter.BeginPath();
            painter.MoveTo(cur);
            for (int i = 1; i < points.Count; i++)
            {
                Vector2 next = points[i];
                float seg = Vector2.Distance(cur, next);
                // The small threshold ends the inner loop on floating-point leftovers instead of
                // taking tiny steps.
                while (seg > 0.0001f)
                {
                    // Example: with 8 remaining on a segment of 5, all 5 is drawn and 3 stays. On
                    // a following segment of 10, 3 is drawn, a 6-long gap follows, and a new
                    // 8-long dash gets the last 1.
                    float step = Mathf.Min(remaining, seg);
                    Vector2 stop = Vector2.MoveTowards(cur, next, step);
                    // Gaps use MoveTo, so the single stroke at the end leaves them blank.
                    if (drawn) painter.LineTo(stop); else painter.MoveTo(stop);
                    cur = stop;
                    seg -= step;
                    remaining -= step;
                    if (remaining <= 0.0001f)
                    {
                        drawn = !drawn;
                        remaining = drawn ? DashLength : GapLength;
                    }
                }
            }
            painter.Stroke();
        }

        private static Vector2 CubicBezier(Vector2 p0, Vector2 c1, Vector2 c2, Vector2 p1, float t)
        {
            // This is the Bernstein form of a cubic Bézier curve: t = 0 yields p0, and t = 1
            // yields p1.
            float u = 1f - t;
            return u * u * u * p0 + 3f * u * u * t * c1 + 3f * u * t * t * c2 + t * t * t * p1;
        }

        /// <summary>
        /// Shared by the ghost labels and every stroke; its alpha is below 1, so the graph stays
        /// visible beneath the lines.
        /// </summary>
        private static readonly Color LoopColor = new Color(0.45f, 0.85f, 1f, 0.55f);
    }
}
