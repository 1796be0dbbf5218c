using System;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// A fixed-capacity list of screen-space lights passed along a chain of light nodes.
    /// </summary>
    public sealed class ScreenLightData
    {
        /// <summary>
        /// Fixed capacity, so a chain sizes nothing per frame and the light array is made once.
        /// </summary>
        public const int MaxLights = 8;

        public enum LightKind
        {
            Point = 0,
            Directional = 1
        }

        public struct Light
        {
            public LightKind kind;
            public Vector3 position;
            public Color color;
            public float intensity;
            public float range;
        }

        public static readonly Light DefaultLight = new Light
        {
            kind = LightKind.Point,
            position = new Vector3(0.4f, 0.4f, 1.3f),
            color = Color.white,
            intensity = 1f,
            range = 2.5f
        };

        /// <summary>
        /// The whole array is allocated; only the first Count entries are valid.
        /// </summary>
        public readonly Light[] Lights = new Light[MaxLights];
        public int Count;

        /// <summary>
        /// Copies the lights of <paramref name="source"/>; a missing source, or this
        /// list itself, leaves the list empty.
        /// </summary>
        public void CopyFrom(ScreenLightData source)
        {
            // Copying from itself would clear it, not keep it; a node fed its own output this way
            // ends up with only its own light.
            if (source == null || ReferenceEquals(source, this))
            {
                Count = 0;
                return;
            }

            // Clamped so a Count set outside TryAdd cannot overrun the fixed array.
            Count = Math.Min(source.Count, MaxLights);
            Array.Copy(source.Lights, Lights, Count);
        }

        /// <summary>
        /// Appends a light; returns false when the list is already full.
        /// </summary>
        public bool TryAdd(Light light)
        {
            // Only rejects; earlier lights are never replaced, so upstream lights win when the
            // list is full.
            if (Count >= MaxLights) return false;
            Lights[Count++] = light;
            return true;
        }
    }
}
