using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RendaRo.LineRenderer
{
    /// <summary>
    /// Graphic that draws every registered UIC3_Line as a strip of quads and moves the line
    /// animations on. Each node project owns one; UIC3_Manager.uiLineRenderer is the one in use.
    /// </summary>
    public class UIC3_LineRenderer : MaskableGraphic
    {
        public List<UIC3_Line> lines = new List<UIC3_Line>();

        protected void Awake()
        {
            // Wires lie over the nodes, so they must not take the pointer from them.
            raycastTarget = false;
        }

        protected virtual void Update()
        {
            foreach (var line in lines)
            {
                var anim = line.animation;
                if (!anim.isActive) continue;
                // time is the animation's place along the line, 0..1, moved on by speed per second.
                anim.time = Mathf.Repeat(anim.time + anim.speed * Time.deltaTime, 1f);
            }
        }

        public void AddLine(UIC3_Line line)
        {
            if (!lines.Contains(line)) lines.Add(line);
        }

        public void RemoveLine(UIC3_Line line)
        {
            lines.Remove(line);
        }

        public void ClearLines()
        {
            lines.Clear();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            int vertexCount = 0;
            foreach (var line in lines)
            {
                float half = line.width / 2f;
                for (int i = 1; i < line.points.Count; i++)
                {
                    Vector2 a = line.points[i - 1];
                    Vector2 b = line.points[i];
                    Vector2 dir = b - a;
                    if (dir.sqrMagnitude < 1e-8f) continue;
                    Vector2 normal = new Vector2(-dir.y, dir.x).normalized * half;
                    vh.AddVert(a - normal, line.color, Vector4.zero);
                    vh.AddVert(a + normal, line.color, Vector4.zero);
                    vh.AddVert(b + normal, line.color, Vector4.zero);
                    vh.AddVert(b - normal, line.color, Vector4.zero);
                    vh.AddTriangle(vertexCount, vertexCount + 1, vertexCount + 2);
                    vh.AddTriangle(vertexCount + 2, vertexCount + 3, vertexCount);
                    vertexCount += 4;
                }
            }
        }
    }
}
