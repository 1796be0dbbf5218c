/*
 * Holds the serializable settings for one mapped quad: four output corners, the source
 * sub-rectangle, warp lines with a grid of offsets, opacity and blend mode. EnsureValid repairs
 * loaded data in place, and the mesh builder reads the result. It does not check the corner count
 * or the offset count, so consumers test those themselves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SymeVex.Layer;

namespace SymeVex.Mapper
{
    [Serializable]
    public class MapQuadData
    {
        public string guid;
        public string quadName;
        public string sourceGuid;
        public Vector4 srcRect = new Vector4(0f, 0f, 1f, 1f);
        public bool testPattern;
        public List<Vector2> corners = new List<Vector2>();
        public bool perspective = true;
        public List<float> warpLinesU = new List<float>();
        public List<float> warpLinesV = new List<float>();
        public List<Vector2> warpOffsets = new List<Vector2>();
        public float opacity = 1f;
        public BlendMode blendMode = BlendMode.AlphaBlend;

        public void EnsureValid()
        {
            if (string.IsNullOrEmpty(guid))
                guid = Guid.NewGuid().ToString("N");
            if (string.IsNullOrEmpty(sourceGuid))
                sourceGuid = "__master__";
            if (corners == null)
                corners = new List<Vector2>();
            if (warpLinesU == null)
                warpLinesU = new List<float>();
            if (warpLinesV == null)
                warpLinesV = new List<float>();
            if (warpOffsets == null)
                warpOffsets = new List<Vector2>();
            opacity = Mathf.Clamp01(opacity);
            srcRect = ClampSrcRect(srcRect);
            if (!Enum.IsDefined(typeof(BlendMode), blendMode))
                blendMode = BlendMode.AlphaBlend;
        }

        /// <summary>
        /// Width and height are clamped to [0.01, 1] first, so the origin can then be limited to
        /// keep the rectangle inside 0..1; e.g. (0.9, 0, 0.5, 1) becomes (0.5, 0, 0.5, 1).
        /// </summary>
        public static Vector4 ClampSrcRect(Vector4 value)
        {
            float width = Mathf.Clamp(value.z, 0.01f, 1f);
            float height = Mathf.Clamp(value.w, 0.01f, 1f);
            float x = Mathf.Clamp(value.x, 0f, 1f - width);
            float y = Mathf.Clamp(value.y, 0f, 1f - height);
            return new Vector4(x, y, width, height);
        }

        /// <summary>
        /// Build treats any count other than four as an empty mesh.
        /// </summary>
        public bool HasValidCorners => corners != null && corners.Count == 4;
    }
}
