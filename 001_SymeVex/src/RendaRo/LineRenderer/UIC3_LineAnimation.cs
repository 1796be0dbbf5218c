/*
 * Serializable inspector settings for markers animated along a line: their mode, count, size,
 * color, cap shape and speed.
 */
using RendaRo.Extension;
using UnityEngine;

namespace RendaRo.LineRenderer
{
    [System.Serializable]
    public class UIC3_LineAnimation
    {
        public enum AnimationTypeEnum {lerp, constantSpeed };
        public AnimationTypeEnum Type;
        public bool isActive;
        [HideInInspector]
        public float time;
        /// <summary>
        /// The inspector limits the marker count to between 1 and 10.
        /// </summary>
        [Range(1, 10)]
        public int pointCount = 1;
        public float size = 10f;
        public Color color=Color.white;
        public UIC3_Line.CapTypeEnum DrawType = UIC3_Line.CapTypeEnum.Triangle;
        public float speed = 0.5f;

    }
}
