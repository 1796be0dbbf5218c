/*
 * Draws a cubic Bezier link between two points as a full-size overlay that ignores the pointer,
 * and restyles it by state. SetPoints and SetMuted store their values and request a repaint only
 * when something changes. PushEmphasis and PopEmphasis count nested emphasis requests. Only the
 * first push and the last pop toggle the "emphasized" class and move the element between
 * FrontLayer and RestLayer. DrawBezierCurve reads the muted flag, the "emphasized" class and a
 * "selected" class that this class never sets, and picks stroke color and width from them; muted
 * wins over selected.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class ConnectionLine : VisualElement
    {
        private Vector2 startPos;
        private Vector2 endPos;
        public VisualElement RestLayer { get; set; }
        public VisualElement FrontLayer { get; set; }

        public static readonly Color MutedColor = new Color(0.95f, 0.25f, 0.25f);
        private bool isMuted;
        public void SetMuted(bool muted)
        {
            if (isMuted == muted) return;
            isMuted = muted;
            MarkDirtyRepaint();
        }

        /// <summary>
        /// This is a reference count, so overlapping emphasis sources don't cancel each other. Only
        /// the 0→1 and 1→0 transitions change the class or the layer.
        /// </summary>
        private int emphasisCount;
        public void PushEmphasis()
        {
            emphasisCount++;
            if (emphasisCount == 1)
            {
                AddToClassList("emphasized");
                // Adding the element to FrontLayer reparents it, which draws it above lines left
                // in the other layer. The step is skipped when the layer is null or already the
                // parent.
                if (FrontLayer != null && parent != FrontLayer)
                    FrontLayer.Add(this);
                MarkDirtyRepaint();
            }
        }
        public void PopEmphasis()
        {
            // Unbalanced pops are ignored, so the count never goes below zero.
            if (emphasisCount <= 0) return;
            emphasisCount--;
            if (emphasisCount == 0)
            {
                RemoveFromClassList("emphasized");
                if (RestLayer != null && parent != RestLayer)
                    RestLayer.Add(this);
                MarkDirtyRepaint();
            }
        }

        public ConnectionLine()
        {
            generateVisualContent += DrawBezierCurve;
            // Picking is ignored so pointer events pass through the drawn line.
            pickingMode = PickingMode.Ignore;

            // Absolute position with all four edges at 0 stretches the element over its parent, so
            // the start and end points are in the parent's local coordinates.
            style.position = Position.Absolute;
            style.left = 0;
            style.top = 0;
            style.right = 0;
            style.bottom = 0;
        }

        public void SetPoints(Vector2 start, Vector2 end)
        {
            if (startPos == start && endPos == end) return;
            startPos = start;
            endPos = end;
            MarkDirtyRepaint();
        }

        private void DrawBezierCurve(MeshGenerationContext ctx)
        {
            var painter = ctx.painter2D;

            float distance = Vector2.Distance(startPos, endPos);
            // The control offset is half the endpoint distance, capped at 100. For endpoints 80
            // apart it is 40, and for endpoints 300 apart it is 100. The control points push out
            // horizontally, rightward from the start and leftward into the end.
            float controlOffset = Mathf.Min(distance * 0.5f, 100f);

            Vector2 start = startPos;
            Vector2 end = endPos;

            Vector2 cp1 = start + Vector2.right * controlOffset;
            Vector2 cp2 = end + Vector2.left * controlOffset;

            bool selected = ClassListContains("selected");
            // Being selected implies being emphasized, which affects the muted styling below.
            bool emphasized = selected || ClassListContains("emphasized");

            if (isMuted)
            {
                // A muted line is always red, with state only scaling its strength: selected gives
                // alpha 1 and width 4, emphasized gives 0.85 and 2.5, otherwise 0.55 and 2.
                float alpha = selected ? 1f : (emphasized ? 0.85f : 0.55f);
                painter.strokeColor = new Color(MutedColor.r, MutedColor.g, MutedColor.b, alpha);
                painter.lineWidth = selected ? 4f : (emphasized ? 2.5f : 2f);
                painter.BeginPath();
                painter.MoveTo(start);
                painter.BezierCurveTo(cp1, cp2, end);
                painter.Stroke();
            }
            else if (selected)
            {
                painter.strokeColor = new Color(0.4f, 0.6f, 1.0f, 1f);
                painter.lineWidth = 4f;
                painter.BeginPath();
                painter.MoveTo(start);
                painter.BezierCurveTo(cp1, cp2, end);
                painter.Stroke();
            }
            else if (emphasized)
            {
                painter.strokeColor = new Color(1f, 1f, 1f, 0.9f);
                painter.lineWidth = 3f;
                painter.BeginPath();
                painter.MoveTo(start);
                painter.BezierCurveTo(cp1, cp2, end);
                painter.Stroke();
            }
            else
            {
                painter.strokeColor = new Color(1f, 1f, 1f, 0.25f);
                painter.lineWidth = 2f;
                painter.BeginPath();
                painter.MoveTo(start);
                painter.BezierCurveTo(cp1, cp2, end);
                painter.Stroke();
            }
        }
    }
}
