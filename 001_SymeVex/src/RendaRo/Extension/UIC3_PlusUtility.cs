/*
 * Hit-tests a connection's polyline or a RectTransform against a selection rectangle packed into a
 * Vector4 as left, top, right, bottom, where top has the larger y. Each test returns true as soon
 * as any point lies strictly inside. Otherwise it falls back to checking whether edges of the
 * shape cross edges of the selection.
 */
using UnityEngine;

namespace RendaRo.Extension 
{
    public class UIC3_PlusUtility
    {
        public static bool ConnectionIsInsideSelection(UIC3_Connection connection, Vector4 v4rect)
        {
            var points = connection.line.points;
            var isInside = false;

            foreach (var point in points)
            {
                isInside = PointIsInsideSelection(point, v4rect);
                if (isInside)
                {
                    return isInside;
                }
            }
            var c = points.Count;
            // Each consecutive point pair is one segment tested against the four selection edges.
            // With fewer than two points there are no segments, and the result stays false.
            for (int i = 1; i < c; i++)
            {
                // For example, with selection (0,10,10,0), the segment (-5,5) to (15,5) has no
                // endpoint inside but crosses the left edge from (0,0) to (0,10).
                isInside = UIC3_Utility.LinesDoIntersect(new Vector2(v4rect.x, v4rect.y), new Vector2(v4rect.z, v4rect.y), points[i-1], points[i])
                           || UIC3_Utility.LinesDoIntersect(new Vector2(v4rect.z, v4rect.y), new Vector2(v4rect.z, v4rect.w), points[i-1], points[i])
                           || UIC3_Utility.LinesDoIntersect(new Vector2(v4rect.z, v4rect.w), new Vector2(v4rect.x, v4rect.w), points[i-1], points[i])
                           || UIC3_Utility.LinesDoIntersect(new Vector2(v4rect.x, v4rect.w), new Vector2(v4rect.x, v4rect.y), points[i-1], points[i]);
                if (isInside)
                {
                    return isInside;
                }
            }
            
            return isInside;
        }

        public static bool RectIsInsideSelection(RectTransform rect, Vector4 v4rect)
        {
            Vector3[] rectCornerList = new Vector3[4];
            
            // The corners come back in world space in the order bottom-left, top-left, top-right,
            // bottom-right, so the selection rectangle must be given in world coordinates as well.
            rect.GetWorldCorners(rectCornerList);
            bool isInside = false;
            foreach (var corner in rectCornerList)
            {
                isInside = PointIsInsideSelection(corner, v4rect);
                if (isInside)
                {
                    return isInside;
                }
            }



            isInside = UIC3_Utility.LinesDoIntersect(rectCornerList[0], rectCornerList[1], new Vector2(v4rect.x, v4rect.y), new Vector2(v4rect.z, v4rect.y)) || 
                       UIC3_Utility.LinesDoIntersect(rectCornerList[2], rectCornerList[3], new Vector2(v4rect.x, v4rect.y), new Vector2(v4rect.z, v4rect.y)) || 
                       UIC3_Utility.LinesDoIntersect(rectCornerList[1], rectCornerList[2], new Vector2(v4rect.x, v4rect.y), new Vector2(v4rect.x, v4rect.w)) ||
                       UIC3_Utility.LinesDoIntersect(rectCornerList[3], rectCornerList[0], new Vector2(v4rect.x, v4rect.y), new Vector2(v4rect.x, v4rect.w));
            return isInside;
        }

        static bool PointIsInsideSelection(Vector2 point, Vector4 rect)
        {
            // The comparisons are strict, so a point exactly on an edge counts as outside. With
            // rect (0,10,10,0), point (5,5) is inside and (0,5) is not.
            if (point.x > rect.x && point.x<rect.z && point.y < rect.y && point.y >rect.w)
            {
                return true;
            }

            return false;
        }
    }
}
