// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): MeshGenerationContext and Painter2D. Nothing is drawn:
// the painter keeps the path commands it was given since its last Clear, for reading.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement ve) { visualElement = ve; }
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new Painter2D();
    }

    public class Painter2D
    {
        /// <summary>Path commands recorded since the last Clear ("MoveTo x y", "Stroke", ...).</summary>
        public readonly List<string> commands = new List<string>();

        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public LineJoin lineJoin { get; set; } = LineJoin.Miter;
        public LineCap lineCap { get; set; } = LineCap.Butt;

        void Add(string c) => commands.Add(c);
        public void Clear() => commands.Clear();
        public void BeginPath() => Add("BeginPath");
        public void ClosePath() => Add("ClosePath");
        public void MoveTo(Vector2 pos) => Add($"MoveTo {pos.x} {pos.y}");
        public void LineTo(Vector2 pos) => Add($"LineTo {pos.x} {pos.y}");
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) =>
            Add($"Arc {center.x} {center.y} {radius} {startAngle.ToDegrees()} {endAngle.ToDegrees()} {direction}");
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) => Add($"BezierCurveTo {p1.x} {p1.y} {p2.x} {p2.y} {p3.x} {p3.y}");
        public void Stroke() => Add("Stroke");
        public void Fill() => Add("Fill");
    }
}
