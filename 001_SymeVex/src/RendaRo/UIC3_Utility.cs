using UnityEngine;

namespace RendaRo
{
    /// <summary>
    /// Geometry shared by the node canvas: segment tests and the move from world positions to the
    /// space the wires are drawn in, which depends on the canvas render mode.
    /// </summary>
    public static class UIC3_Utility
    {
        /// <summary>
        /// True when segment a1-a2 meets segment b1-b2, touching ends and overlapping collinear
        /// segments included.
        /// </summary>
        public static bool LinesDoIntersect(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2)
        {
            float d1 = Cross(b2 - b1, a1 - b1);
            float d2 = Cross(b2 - b1, a2 - b1);
            float d3 = Cross(a2 - a1, b1 - a1);
            float d4 = Cross(a2 - a1, b2 - a1);
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
            {
                return true;
            }
            return (d1 == 0 && OnSegment(b1, b2, a1)) || (d2 == 0 && OnSegment(b1, b2, a2))
                || (d3 == 0 && OnSegment(a1, a2, b1)) || (d4 == 0 && OnSegment(a1, a2, b2));
        }

        static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        // p is known to be on the line through a and b; checks it lies between them.
        static bool OnSegment(Vector2 a, Vector2 b, Vector2 p)
        {
            return p.x >= Mathf.Min(a.x, b.x) && p.x <= Mathf.Max(a.x, b.x)
                && p.y >= Mathf.Min(a.y, b.y) && p.y <= Mathf.Max(a.y, b.y);
        }

        /// <summary>
        /// Screen position of a world position as the canvas camera sees it. An overlay canvas has
        /// no camera and its world positions already are screen positions.
        /// </summary>
        public static Vector3 WorldToScreenPoint(Vector3 worldPosition, UIC3_Manager manager)
        {
            Camera cam = manager.CanvasCamera;
            return cam != null ? cam.WorldToScreenPoint(worldPosition) : worldPosition;
        }

        /// <summary>
        /// Screen position in canvas units (screen pixels divided by the canvas scale factor).
        /// </summary>
        public static Vector3 WorldToScreenPointInCanvas(Vector3 worldPosition, UIC3_Manager manager)
        {
            return WorldToScreenPoint(worldPosition, manager) / manager.CanvasScaleFactor;
        }

        /// <summary>
        /// A world position in the space the wires are drawn in, per render mode, as a connection
        /// point places its preview line.
        /// </summary>
        public static Vector2 ToLineSpace(Vector3 worldPosition, UIC3_Manager manager)
        {
            switch (manager.CanvasRenderMode)
            {
                case RenderMode.WorldSpace:
                    return WorldToScreenPoint(worldPosition, manager);
                case RenderMode.ScreenSpaceOverlay:
                    return WorldToScreenPointInCanvas(worldPosition, manager);
                default:
                    return worldPosition;
            }
        }
    }
}
