using System.Collections.Generic;
using UnityEngine;

namespace RendaRo.LineRenderer
{
    /// <summary>
    /// One wire as UIC3_LineRenderer draws it: a polyline in the renderer's space with a width,
    /// colours, a cap at each end and an optional animation along it.
    /// </summary>
    [System.Serializable]
    public class UIC3_Line
    {
        public enum CapTypeEnum { Triangle, Circle }
        public enum CapIDEnum { Start, End }

        /// <summary>
        /// End decoration; a size of 0 draws nothing.
        /// </summary>
        [System.Serializable]
        public class Cap
        {
            public CapTypeEnum type;
            public float size;
            public Color color = Color.white;
            public float angleOffset;
        }

        public List<Vector2> points = new List<Vector2>();
        public float width = 2f;
        public Color color = Color.white;
        public Color defaultColor = Color.white;
        public Cap startCap = new Cap();
        public Cap endCap = new Cap();
        public UIC3_LineAnimation animation = new UIC3_LineAnimation();

        public void SetPoints(Vector2[] newPoints)
        {
            points.Clear();
            points.AddRange(newPoints);
        }

        public void SetCap(CapIDEnum capID, CapTypeEnum type, float size, Color capColor, float angleOffset)
        {
            Cap cap = capID == CapIDEnum.Start ? startCap : endCap;
            cap.type = type;
            cap.size = size;
            cap.color = capColor;
            cap.angleOffset = angleOffset;
        }
    }
}
