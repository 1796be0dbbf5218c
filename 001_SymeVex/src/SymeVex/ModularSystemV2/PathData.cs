/*
 * Holds polylines in normalized coordinates with a parallel list of closed flags; Add and Clear
 * keep both lists the same length, and Add stores the given array itself rather than a copy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>正規化座標のポリライン群と、それぞれが閉じているかどうか。</summary>
    public sealed class PathData
    {
        public List<Vector2[]> polylines = new List<Vector2[]>();
        public List<bool> closed = new List<bool>();

        public int Count => polylines.Count;

        public void Clear()
        {
            polylines.Clear();
            closed.Clear();
        }

        // 2 点未満のポリラインは捨てる
        public void Add(Vector2[] points, bool isClosed)
        {
            if (points == null || points.Length < 2)
            {
                return;
            }

            polylines.Add(points);
            closed.Add(isClosed);
        }
    }
}
